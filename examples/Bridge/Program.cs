// Does a C program's part for the bridge: calls Module's flat functions as such a program would.
//   Bridge <assembly> <type> <member> [string argument]: loads, creates, invokes, prints the result
//   Bridge --generate <assembly path> <target .c path>: writes the C wrapper of an assembly
using System;
using System.Runtime.InteropServices;

unsafe static class Program
{
	static sbyte* S(string str)
	{
		return (sbyte*)Marshal.StringToHGlobalAnsi(str);
	}

	static int Main(string[] args)
	{
		sbyte* message = null, error = null;
		if (args.Length == 3 && args[0] == "--generate")
		{
			sbyte** references, modules;
			int count, status = Module.CDotNetGenerateCode(null, S(args[1]), S(args[2]), 0, null, null, 0, &references, &modules, &count, &message, &error);
			Console.WriteLine(Module.ToCSharpString(status < 0 ? error : message));
			return status < 0 ? 1 : 0;
		}
		if (args.Length < 3)
		{
			Console.WriteLine("usage: Bridge <assembly> <type> <member> [argument] | Bridge --generate <assembly path> <target.c>");
			return 2;
		}

		int assembly, result = Module.CDotNetLoadAssembly(S(args[0]), &assembly);
		void* instance = null, exception = null;
		if (result >= 0)
			result = Module.CDotNetCreateInstance(assembly, S(args[1]), &instance, 0, null, null, &exception);
		sbyte* argument = args.Length > 3 ? S(args[3]) : null, value = null;
		uint type = 13;
		void* parameter = &argument;
		if (result >= 0)
			result = Module.CDotNetInvokeMember(assembly, S(args[1]), instance, 0, S(args[2]), args.Length > 3 ? 1u : 0u, &type, &parameter, 13, &value, &exception);

		if (exception != null)
		{
			Module.CDotNetGetExceptionInfo(exception, null, &message, null, null, null, null);
			Console.WriteLine("exception: " + Module.ToCSharpString(message));
			Module.CDotNetDiscardHandle(exception);
		}
		else
		{
			Console.WriteLine(result < 0 ? "error " + result : Module.ToCSharpString(value));
		}
		Module.CDotNetFreeMemory(value);
		Module.CDotNetFreeMemory(message);
		if (instance != null)
			Module.CDotNetDiscardHandle(instance);
		Module.CDotNetDiscardAssemblyHandle(assembly);
		return result < 0 ? 1 : 0;
	}
}
