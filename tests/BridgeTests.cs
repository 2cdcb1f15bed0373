using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.CSharp;
using NationalInstruments.CVI;
using Xunit;

// Drives the bridge through Module's flat functions, as a C program does.
public unsafe class BridgeTests
{
	const uint Int16 = (uint)TypeId.Int16, Int32 = (uint)TypeId.Int32, Double = (uint)TypeId.Double, String = (uint)TypeId.String, Object = (uint)TypeId.Object;

	static sbyte* S(string str)
	{
		return (sbyte*)Marshal.StringToHGlobalAnsi(str);
	}

	static string Text(sbyte* str)
	{
		string text = Marshal.PtrToStringAnsi((IntPtr)str);
		Module.CDotNetFreeMemory(str);
		return text;
	}

	static int Load(string name)
	{
		int assembly;
		Assert.Equal(0, Module.CDotNetLoadAssembly(S(name), &assembly));
		return assembly;
	}

	static void* Create(int assembly, string type, uint typeId, void* value)
	{
		void* instance, exception;
		Assert.Equal(0, Module.CDotNetCreateInstance(assembly, S(type), &instance, value == null ? 0u : 1u, &typeId, &value, &exception));
		return instance;
	}

	static int Get(int assembly, void* instance, int kind, string member)
	{
		int value;
		void* exception;
		Assert.Equal(0, Module.CDotNetInvokeMember(assembly, S("Samples.Sample"), instance, kind, S(member), 0, null, null, Int32, &value, &exception));
		return value;
	}

	static string Compile(string directory, string name)
	{
		CompilerParameters options = new CompilerParameters {OutputAssembly = Path.Combine(directory, name + ".dll")};
		Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(options, "namespace Probe { public class Thing {} }").Errors.HasErrors);
		return options.OutputAssembly;
	}

	[Fact]
	public void LoadsAssembliesFromRegisteredPathsAndDiscardsTheirHandles()
	{
		string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		foreach (string name in new[] {"ProbeA", "ProbeB", "ProbeC"})
			Assert.Equal(0, Module.CDotNetRegisterAssemblyPath(S(name), S(Compile(directory, name))));
		int assembly = Load("ProbeA");
		Assert.Equal(Path.Combine(directory, "ProbeA.dll"), AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "ProbeA").Location);
		Assert.NotNull(Type.GetType("Probe.Thing, ProbeB"));

		int missing;
		Assert.Equal(Reflector.AssemblyNotFound, Module.CDotNetLoadAssembly(S("NoSuchAssembly"), &missing));
		Assert.Equal(0, missing);
		Assert.Equal(-6576, Module.CDotNetLoadAssembly(S("ProbeA"), null));

		Assert.Equal(0, Module.CDotNetDiscardAssemblyHandle(assembly));
		void* instance;
		Assert.Equal(-6577, Module.CDotNetCreateInstance(assembly, S("Probe.Thing"), &instance, 0, null, null, null));
		Assert.Equal(-6595, Module.CDotNetInvokeMember(assembly, null, null, 0, S("ToString"), 0, null, null, 0, null, null));
		Assert.Equal(-6577, Module.CDotNetDiscardAssemblyHandle(assembly));

		Module.UnloadAppDomain();
		Assert.Equal(Reflector.AssemblyNotFound, Module.CDotNetLoadAssembly(S("ProbeC"), &missing));
	}
}
