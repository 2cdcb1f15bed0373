using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using NationalInstruments.CVI;

/// <summary>
/// The wrapper generator: writes C functions that call this bridge's own functions, so that a C
/// program can use the types of a .NET assembly by name.
/// </summary>
internal partial class Module
{
	private static readonly string[] s_cTypes = {"void", "int", "unsigned short", "signed char", "unsigned char", "short", "unsigned short", "int", "unsigned int", "long long", "unsigned long long", "float", "double", "char *", "void *"};
	private const string CReserved = " auto break case char const continue default do double else enum extern float for goto if inline int long register restrict return short signed sizeof static struct switch typedef union unsigned void volatile while instance returnValue exception ";
	private const string BridgeDeclarations =
		"int CDotNetRegisterAssemblyPath(const char *name, const char *path);\n" +
		"int CDotNetLoadAssembly(const char *name, int *assembly);\n" +
		"int CDotNetDiscardAssemblyHandle(int assembly);\n" +
		"int CDotNetCreateInstance(int assembly, const char *name, void *instance, unsigned int numParameters, unsigned int *parameterTypes, void **parameters, void **exception);\n" +
		"int CDotNetInvokeMember(int assembly, const char *typeName, void *instance, int invokeKind, const char *name, unsigned int numParameters, unsigned int *parameterTypes, void **parameters, unsigned int returnType, void *returnValue, void **exception);\n" +
		"int CDotNetInvokeStaticMember(int assembly, const char *typeName, int invokeKind, const char *name, unsigned int numParameters, unsigned int *parameterTypes, void **parameters, unsigned int returnType, void *returnValue, void **exception);\n";

	/// <summary>
	/// A C identifier of the wrapper and what it stands for: the assembly, a type, or a member of
	/// that type with its invoke kind (-1 for a constructor).
	/// </summary>
	private class Identifier
	{
		public string Name;
		public Type Type;
		public string Member;
		public MethodBase Method;
		public FieldInfo Field;
		public int Kind;
		public List<Identifier> Children = new List<Identifier>();
	}

	private static string CName(string name)
	{
		name = Regex.Replace(name, @"\W", "_");
		return CReserved.Contains(" " + name + " ") ? name + "_" : name;
	}

	private static string Quote(string str)
	{
		return "\"" + str.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
	}

	/// <summary>
	/// Adds a member under its type; an overload gets the next free name.
	/// </summary>
	private static void AddMember(Identifier type, string name, string member, MethodBase method, FieldInfo field, int kind)
	{
		string id = type.Name + "_" + CName(name), unique = id;
		for (int i = 1; type.Children.Exists(c => c.Name == unique); i++)
		{
			unique = id + "_" + i;
		}
		type.Children.Add(new Identifier {Name = unique, Type = type.Type, Member = member, Method = method, Field = field, Kind = kind});
	}

	/// <summary>
	/// The identifier tree: the assembly's prefix, its public types (the ones named, where names
	/// are given), and their public constructors, methods, property accessors and fields.
	/// </summary>
	private static Identifier Identifiers(Assembly assembly, ICollection<string> typeNames)
	{
		Identifier root = new Identifier {Name = CName(assembly.GetName().Name)};
		BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
		foreach (Type type in assembly.GetExportedTypes())
		{
			if (type.IsGenericTypeDefinition || (typeNames != null && !typeNames.Contains(type.FullName)))
				continue;
			Identifier t = new Identifier {Name = root.Name + "_" + CName(type.Name), Type = type};
			root.Children.Add(t);
			foreach (ConstructorInfo constructor in type.IsAbstract ? new ConstructorInfo[0] : type.GetConstructors())
				AddMember(t, "Create", null, constructor, null, -1);
			foreach (MethodInfo method in type.GetMethods(flags))
				if (!method.IsSpecialName && !method.IsGenericMethodDefinition)
					AddMember(t, method.Name, method.Name, method, null, (int)InvokeKind.Method);
			foreach (PropertyInfo property in type.GetProperties(flags))
			{
				if (property.GetGetMethod() != null)
					AddMember(t, "Get" + property.Name, property.Name, property.GetGetMethod(), null, (int)InvokeKind.PropertyGet);
				if (property.GetSetMethod() != null)
					AddMember(t, "Set" + property.Name, property.Name, property.GetSetMethod(), null, (int)InvokeKind.PropertySet);
			}
			foreach (FieldInfo field in type.GetFields(flags))
			{
				if (field.IsSpecialName)
					continue;
				AddMember(t, "Get" + field.Name, field.Name, null, field, (int)InvokeKind.FieldGet);
				if (!field.IsInitOnly && !field.IsLiteral)
					AddMember(t, "Set" + field.Name, field.Name, null, field, (int)InvokeKind.FieldSet);
			}
		}
		return root;
	}

	/// <summary>
	/// Writes a member's C function: its declaration to the header and its body, which calls the
	/// bridge with the type ids of its parameters, to the source.
	/// </summary>
	private static void WriteMember(Identifier member, string name, Dictionary<Type, string> handleTypes, StringBuilder header, StringBuilder source)
	{
		Func<Type, string> cType = t => Reflector.IdOf(t) == (uint)TypeId.Object && handleTypes.ContainsKey(t) ? handleTypes[t] : s_cTypes[Reflector.IdOf(t)];
		bool isStatic = member.Method != null ? member.Method.IsStatic : member.Field.IsStatic;
		List<string> declarations = new List<string>(), typeIds = new List<string>(), values = new List<string>();
		if (member.Kind < 0 || !isStatic)
			declarations.Add(handleTypes[member.Type] + (member.Kind < 0 ? " *instance" : " instance"));
		ParameterInfo[] parameters = member.Method != null ? member.Method.GetParameters() : new ParameterInfo[0];
		foreach (ParameterInfo parameter in parameters)
		{
			Type type = parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;
			string parameterName = CName(parameter.Name);
			declarations.Add(cType(type) + (parameter.ParameterType.IsByRef ? " *" : " ") + parameterName);
			typeIds.Add((Reflector.IdOf(type) | (parameter.ParameterType.IsByRef ? (uint)TypeId.ByRef : 0)) + "u");
			values.Add(parameter.ParameterType.IsByRef ? parameterName : "&" + parameterName);
		}
		if (member.Kind == (int)InvokeKind.FieldSet)
		{
			declarations.Add(cType(member.Field.FieldType) + " value");
			typeIds.Add(Reflector.IdOf(member.Field.FieldType) + "u");
			values.Add("&value");
		}
		Type result = member.Kind == (int)InvokeKind.FieldGet ? member.Field.FieldType : member.Method is MethodInfo ? ((MethodInfo)member.Method).ReturnType : typeof(void);
		if (result != typeof(void))
			declarations.Add(cType(result) + " *returnValue");
		declarations.Add("void **exception");

		string signature = "int " + name + "(" + string.Join(", ", declarations) + ")";
		header.AppendLine(signature + ";");
		source.AppendLine(signature).AppendLine("{");
		string arguments = "0, 0, 0";
		if (typeIds.Count > 0)
		{
			source.AppendLine("\tunsigned int __parameterTypes[] = {" + string.Join(", ", typeIds) + "};");
			source.AppendLine("\tvoid *__parameters[] = {" + string.Join(", ", values) + "};");
			arguments = typeIds.Count + ", __parameterTypes, __parameters";
		}
		if (member.Kind < 0)
			source.AppendFormat("\treturn CDotNetCreateInstance(__assembly, {0}, instance, {1}, exception);\n", Quote(member.Type.FullName), arguments);
		else
			source.AppendFormat("\treturn {0}(__assembly, {1}{2}, {3}, {4}, {5}, {6}u, {7}, exception);\n", isStatic ? "CDotNetInvokeStaticMember" : "CDotNetInvokeMember", Quote(member.Type.FullName), isStatic ? "" : ", instance", member.Kind, Quote(member.Member), arguments, Reflector.IdOf(result), result == typeof(void) ? "0" : "returnValue");
		source.AppendLine("}").AppendLine();
	}

	private static unsafe Assembly LoadToWrap(sbyte *asmName, sbyte *asmPath)
	{
		string path = ToCSharpString(asmPath);
		return string.IsNullOrEmpty(path) ? Assembly.Load(ToCSharpString(asmName)) : Assembly.LoadFrom(path);
	}

	private static unsafe sbyte **ToUStrings(IList<string> strings)
	{
		sbyte **array = (sbyte **)Marshal.AllocHGlobal(Math.Max(1, strings.Count) * IntPtr.Size).ToPointer();
		for (int i = 0; i < strings.Count; i++)
		{
			array[i] = ToUString(strings[i]);
		}
		return array;
	}

	private static unsafe int Fail(sbyte **errorMessage, string message, int code)
	{
		if (errorMessage != null)
		{
			*errorMessage = ToUString(message);
		}
		return code;
	}

	/// <summary>
	/// Hands out, in pre-order, the identifiers that the generator uses: the assembly's prefix,
	/// each public type's and, when withMembers is non-zero, each member's; numChildren[i] counts
	/// the direct children of strings[i]. The arrays and strings are the caller's to free.
	/// </summary>
	public static unsafe int CDotNetGetIdentifiersForRedefinition2(sbyte *asmName, sbyte *asmPath, sbyte ***strings, int **numChildren, int *numStrings, int withMembers)
	{
		if (strings == null || numChildren == null || numStrings == null)
		{
			return Reflector.NullPointer;
		}
		Identifier root;
		try
		{
			root = Identifiers(LoadToWrap(asmName, asmPath), null);
		}
		catch (Exception)
		{
			return Reflector.AssemblyNotFound;
		}

		List<Identifier> all = new List<Identifier> {root};
		foreach (Identifier type in root.Children)
		{
			all.Add(type);
			if (withMembers != 0)
				all.AddRange(type.Children);
		}
		*numStrings = all.Count;
		*strings = ToUStrings(all.ConvertAll(identifier => identifier.Name));
		*numChildren = (int *)Marshal.AllocHGlobal(all.Count * sizeof(int)).ToPointer();
		for (int i = 0; i < all.Count; i++)
		{
			(*numChildren)[i] = i == 0 || withMembers != 0 ? all[i].Children.Count : 0;
		}
		return 0;
	}

	/// <summary>
	/// Writes targetPath (the .c file) and the .h beside it: a handle typedef a type, a function a
	/// member, and an initialize and close pair. Each old identifier is written under its new name,
	/// and types, where given, names the types to wrap. Hands back the assemblies that the wrapped
	/// one references with the module file that each loads from, and a message that names the
	/// files; on failure an error message and a negative code. addToProject is for the calling IDE.
	/// </summary>
	public static unsafe int CDotNetGenerateCode2(sbyte *asmName, sbyte *asmPath, sbyte *targetPath, int addToProject, sbyte **oldIdentifiers, sbyte **newIdentifiers, uint numIdentifiers, sbyte **types, uint numTypes, sbyte ***referencedAssemblies, sbyte ***referencedModules, int *count, sbyte **generatorMessage, sbyte **errorMessage)
	{
		Assembly assembly;
		try
		{
			assembly = LoadToWrap(asmName, asmPath);
		}
		catch (Exception e)
		{
			return Fail(errorMessage, e.Message, Reflector.AssemblyNotFound);
		}

		try
		{
			Dictionary<string, string> renamed = new Dictionary<string, string>();
			for (int i = 0; i < numIdentifiers; i++)
				renamed[ToCSharpString(oldIdentifiers[i])] = ToCSharpString(newIdentifiers[i]);
			List<string> typeNames = types == null || numTypes == 0 ? null : new List<string>();
			for (int i = 0; typeNames != null && i < numTypes; i++)
				typeNames.Add(ToCSharpString(types[i]));
			Func<string, string> final = id => renamed.ContainsKey(id) ? renamed[id] : id;

			Identifier root = Identifiers(assembly, typeNames);
			string prefix = final(root.Name), sourcePath = ToCSharpString(targetPath), headerPath = Path.ChangeExtension(sourcePath, ".h");
			StringBuilder header = new StringBuilder(), source = new StringBuilder();
			header.AppendFormat("/* C wrapper of {0}, generated for the .NET bridge. */\n#ifndef {1}_H\n#define {1}_H\n\nint {1}_Initialize(void);\nint {1}_Close(void);\n", assembly.FullName, prefix);
			source.AppendFormat("#include \"{0}\"\n\n{1}\nstatic int __assembly;\n\nint {2}_Initialize(void)\n{{\n\tCDotNetRegisterAssemblyPath({3}, {4});\n\treturn CDotNetLoadAssembly({5}, &__assembly);\n}}\n\n" +
				"int {2}_Close(void)\n{{\n\tint status = CDotNetDiscardAssemblyHandle(__assembly);\n\t__assembly = 0;\n\treturn status;\n}}\n\n",
				Path.GetFileName(headerPath), BridgeDeclarations, prefix, Quote(assembly.GetName().Name), Quote(assembly.Location), Quote(assembly.FullName));
			Dictionary<Type, string> handleTypes = new Dictionary<Type, string>();
			foreach (Identifier type in root.Children)
			{
				handleTypes[type.Type] = final(type.Name);
				header.AppendLine("typedef void * " + final(type.Name) + ";");
			}
			foreach (Identifier type in root.Children)
				foreach (Identifier member in type.Children)
					WriteMember(member, final(member.Name), handleTypes, header, source);
			header.AppendLine().AppendLine("#endif");
			File.WriteAllText(headerPath, header.ToString());
			File.WriteAllText(sourcePath, source.ToString());

			AssemblyName[] references = assembly.GetReferencedAssemblies();
			string[] modules = Array.ConvertAll(references, reference =>
			{
				try
				{
					return Assembly.Load(reference).Location;
				}
				catch (Exception)
				{
					return null;
				}
			});
			if (count != null)
				*count = references.Length;
			if (referencedAssemblies != null)
				*referencedAssemblies = ToUStrings(Array.ConvertAll(references, reference => reference.FullName));
			if (referencedModules != null)
				*referencedModules = ToUStrings(modules);
			if (generatorMessage != null)
				*generatorMessage = ToUString("Generated " + sourcePath + " and " + headerPath);
			return 0;
		}
		catch (Exception e)
		{
			return Fail(errorMessage, e.Message, Reflector.ExceptionThrown);
		}
	}
}
