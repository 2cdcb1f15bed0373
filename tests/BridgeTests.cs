/*
 * Tests the bridge's flat entry points from C# the way a C program calls them. Strings go in as
 * ANSI copies in unmanaged memory, values and results go through pointers, and each call returns a
 * status that the tests expect to be 0 on success. Objects, types and arrays come back as handles
 * that GCHandle.FromIntPtr turns back into their targets, while assemblies are int handles.
 * Handed-out strings are freed through Text. The helpers assert that every call succeeds, so a
 * test stops at its first failed step.
 */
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
	/// <summary>
	/// The flat functions take type codes as uint, so the TypeId values are cast once here. Inside
	/// this class, these names hide the System types of the same name, which is why the type
	/// keywords are used instead.
	/// </summary>
	const uint Int16 = (uint)TypeId.Int16, Int32 = (uint)TypeId.Int32, Double = (uint)TypeId.Double, String = (uint)TypeId.String, Object = (uint)TypeId.Object;

	static sbyte* S(string str)
	{
		return (sbyte*)Marshal.StringToHGlobalAnsi(str);
	}

	/// <summary>
	/// Reads a string the bridge handed out and frees it at once, so each pointer may go through
	/// Text only once. A null pointer gives null, as the help link check shows.
	/// </summary>
	static string Text(sbyte* str)
	{
		string text = Marshal.PtrToStringAnsi((IntPtr)str);
		Module.CDotNetFreeMemory(str);
		return text;
	}

	/// <summary>
	/// Frees each string but not the array of pointers that holds them.
	/// </summary>
	static string[] Texts(sbyte** strings, int count)
	{
		string[] texts = new string[count];
		for (int i = 0; i < count; i++)
			texts[i] = Text(strings[i]);
		return texts;
	}

	static int Load(string name)
	{
		int assembly;
		Assert.Equal(0, Module.CDotNetLoadAssembly(S(name), &assembly));
		return assembly;
	}

	/// <summary>
	/// Passes one constructor argument when value is non-null and none otherwise. typeId is that
	/// argument's code, and value points at its storage: an int, or a char pointer for strings.
	/// </summary>
	static void* Create(int assembly, string type, uint typeId, void* value)
	{
		void* instance, exception;
		Assert.Equal(0, Module.CDotNetCreateInstance(assembly, S(type), &instance, value == null ? 0u : 1u, &typeId, &value, &exception));
		return instance;
	}

	/// <summary>
	/// Always names Samples.Sample as the type and reads the result as an Int32; kind chooses
	/// field, property or method access.
	/// </summary>
	static int Get(int assembly, void* instance, int kind, string member)
	{
		int value;
		void* exception;
		Assert.Equal(0, Module.CDotNetInvokeMember(assembly, S("Samples.Sample"), instance, kind, S(member), 0, null, null, Int32, &value, &exception));
		return value;
	}

	/// <summary>
	/// Builds a tiny assembly holding Probe.Thing on disk, so loading can be checked from a path
	/// outside the test's own directory.
	/// </summary>
	static string Compile(string directory, string name)
	{
		CompilerParameters options = new CompilerParameters {OutputAssembly = Path.Combine(directory, name + ".dll")};
		Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(options, "namespace Probe { public class Thing {} }").Errors.HasErrors);
		return options.OutputAssembly;
	}

	[Fact]
	public void LoadsAssembliesFromRegisteredPathsAndDiscardsTheirHandles()
	{
		// A fresh directory on every run, so assemblies from earlier runs cannot be found there.
		string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		foreach (string name in new[] {"ProbeA", "ProbeB", "ProbeC"})
			Assert.Equal(0, Module.CDotNetRegisterAssemblyPath(S(name), S(Compile(directory, name))));
		int assembly = Load("ProbeA");
		// Proves that ProbeA was loaded from its registered path.
		Assert.Equal(Path.Combine(directory, "ProbeA.dll"), AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "ProbeA").Location);
		// ProbeB was registered but never loaded through the bridge, yet Type.GetType resolves it,
		// so the registration also serves the runtime's own resolution.
		Assert.NotNull(Type.GetType("Probe.Thing, ProbeB"));

		int missing;
		// An unknown name fails with AssemblyNotFound and writes 0 to the handle; a null out
		// pointer gives its own negative status.
		Assert.Equal(Reflector.AssemblyNotFound, Module.CDotNetLoadAssembly(S("NoSuchAssembly"), &missing));
		Assert.Equal(0, missing);
		Assert.Equal(-6576, Module.CDotNetLoadAssembly(S("ProbeA"), null));

		Assert.Equal(0, Module.CDotNetDiscardAssemblyHandle(assembly));
		void* instance;
		// Once a handle is discarded, create and a second discard refuse it with one status. An
		// invoke with a null type name gives another.
		Assert.Equal(-6577, Module.CDotNetCreateInstance(assembly, S("Probe.Thing"), &instance, 0, null, null, null));
		Assert.Equal(-6595, Module.CDotNetInvokeMember(assembly, null, null, 0, S("ToString"), 0, null, null, 0, null, null));
		Assert.Equal(-6577, Module.CDotNetDiscardAssemblyHandle(assembly));

		// After the unload, ProbeC, which was registered earlier, is no longer found.
		Module.UnloadAppDomain();
		Assert.Equal(Reflector.AssemblyNotFound, Module.CDotNetLoadAssembly(S("ProbeC"), &missing));
	}

	[Fact]
	public void CreatesLicensedTypesWithTheRegisteredKeyOnly()
	{
		int assembly = Load("Tests");
		void* instance, exception;
		// Without a registered key, construction throws, so the status is ExceptionThrown and the
		// exception comes back as a handle whose type is read next.
		Assert.Equal(Reflector.ExceptionThrown, Module.CDotNetCreateInstance(assembly, S("Samples.Licensed"), &instance, 0, null, null, &exception));
		sbyte* name;
		int typeAssembly;
		Assert.Equal(0, Module.CDotNetObjectGetType(exception, &name, &typeAssembly, null, null));
		Assert.Equal("System.ComponentModel.LicenseException", Text(name));

		// After this text is registered for the type, the same call succeeds and sets no
		// exception.
		Assert.Equal(0, Module.CDotNetRegisterLicense(assembly, S("Samples.Licensed"), S("Samples.Licensed is a licensed component.")));
		Assert.Equal(0, Module.CDotNetCreateInstance(assembly, S("Samples.Licensed"), &instance, 0, null, null, &exception));
		Assert.True(exception == null && instance != null);
	}

	[Fact]
	public void CreatesWithTheOverloadThatTheValuesFitAndInvokesMembers()
	{
		int assembly = Load("Tests"), five = 5;
		sbyte* text = S("abcd");
		// An Int32 argument selects a constructor that leaves Field at 5; a string argument
		// selects another, and with "abcd" Field is 4.
		Assert.Equal(5, Get(assembly, Create(assembly, "Samples.Sample", Int32, &five), (int)InvokeKind.FieldGet, "Field"));
		void* sample = Create(assembly, "Samples.Sample", String, &text);
		Assert.Equal(4, Get(assembly, sample, (int)InvokeKind.FieldGet, "Field"));

		int a = 2, b = 3, sum;
		sbyte* result = null;
		// ORing ByRef into a code passes that argument by reference. Add returns 7 through sum,
		// and the by-reference b and result come back as 5 and "sum".
		uint* types = stackalloc uint[] {Int32, Int32 | (uint)TypeId.ByRef, String | (uint)TypeId.ByRef};
		void** values = stackalloc void*[] {&a, &b, &result};
		void* exception;
		Assert.Equal(0, Module.CDotNetInvokeMember(assembly, S("Samples.Sample"), sample, (int)InvokeKind.Method, S("Add"), 3, types, values, Int32, &sum, &exception));
		Assert.Equal(new object[] {7, 5, "sum"}, new object[] {sum, b, Text(result)});

		foreach (InvokeKind set in new[] {InvokeKind.PropertySet, InvokeKind.FieldSet})
		{
			// Reuses the first entries of types and values, so each set passes a's value 2 as an
			// Int32. The read uses set - 1, which relies on each get kind coming right before its
			// set kind in InvokeKind.
			Assert.Equal(0, Module.CDotNetInvokeMember(assembly, null, sample, (int)set, S(set == InvokeKind.FieldSet ? "Field" : "Total"), 1, types, values, 0, null, &exception));
			Assert.Equal(2, Get(assembly, sample, (int)set - 1, set == InvokeKind.FieldSet ? "Field" : "Total"));
		}
		short shade;
		Assert.Equal(0, Module.CDotNetInvokeMember(assembly, null, sample, (int)InvokeKind.FieldGet, S("Shade"), 0, null, null, Int16, &shade, &exception));
		Assert.Equal(2, shade);

		double x = 3, half;
		uint doubleType = Double;
		void* value = &x;
		// Static calls take the type name and no instance, and each argument is reached through an
		// array of pointers, here a single pointer to x.
		Assert.Equal(0, Module.CDotNetInvokeStaticMember(assembly, S("Samples.Sample"), (int)InvokeKind.Method, S("Half"), 1, &doubleType, &value, Double, &half, &exception));
		Assert.Equal(1.5, half);
		Assert.Equal(0, Module.CDotNetInvokeStaticMember(assembly, S("Samples.Sample"), (int)InvokeKind.FieldGet, S("Greeting"), 0, null, null, String, &result, &exception));
		Assert.Equal("hi", Text(result));
		// One argument matches no Add, so the status is MemberNotFound; a null instance gives
		// InvalidHandle.
		Assert.Equal(Reflector.MemberNotFound, Module.CDotNetInvokeMember(assembly, null, sample, 0, S("Add"), 1, types, values, Int32, &sum, &exception));
		Assert.Equal(Reflector.InvalidHandle, Module.CDotNetInvokeMember(assembly, null, null, 0, S("Fail"), 0, null, null, 0, null, &exception));
	}

	[Fact]
	public void GivesTheThrownExceptionAndItsInfo()
	{
		int assembly = Load("Tests");
		void* exception, inner, innerInner;
		// Fail throws an exception that carries an inner one. The status is ExceptionThrown, and
		// the outer exception comes back as a handle.
		Assert.Equal(Reflector.ExceptionThrown, Module.CDotNetInvokeMember(assembly, null, Create(assembly, "Samples.Sample", 0, null), 0, S("Fail"), 0, null, null, 0, null, &exception));
		sbyte* message, source, stackTrace, targetSite, helpLink;
		Assert.Equal(0, Module.CDotNetGetExceptionInfo(exception, &inner, &message, &source, &stackTrace, &targetSite, &helpLink));
		Assert.Equal(new[] {"outer", "Tests", "Void Fail()", null}, new[] {Text(message), Text(source), Text(targetSite), Text(helpLink)});
		Assert.Contains("Sample.Fail", Text(stackTrace));
		// String outputs passed as null are skipped. The innermost exception reports a null inner
		// handle.
		Assert.Equal(0, Module.CDotNetGetExceptionInfo(inner, &innerInner, &message, null, null, null, null));
		Assert.True(innerInner == null);
		Assert.Equal("inner", Text(message));
	}

	[Fact]
	public void ConvertsValuesOfEachTypeAndWorksOnObjects()
	{
		// values[i - 1] is the value for type code i, from 1 up to 13 for the string, so the loop
		// relies on TypeId numbering the types in this order.
		object[] values = {true, 'x', (sbyte)-3, (byte)200, (short)-300, (ushort)60000, -70000, 3000000000u, -5000000000L, 9000000000000000000UL, 1.25f, 2.5, "text"};
		for (uint typeId = 1; typeId <= values.Length; typeId++)
		{
			// Eight bytes fit the widest value, and zeroing them lets a narrower value compare
			// equal after the round trip.
			long buffer = 0;
			void* handle;
			if (typeId == String)
				*(IntPtr*)&buffer = (IntPtr)S("text");
			else
				Marshal.StructureToPtr(values[typeId - 1] is bool ? (object)1 : values[typeId - 1] is char ? (object)(short)'x' : values[typeId - 1], (IntPtr)(&buffer), false);
			Assert.Equal(0, Module.CDotNetConvertValueToHandle(&buffer, typeId, &handle));
			// The handle's target equals the original boxed value of the same .NET type.
			Assert.Equal(values[typeId - 1], GCHandle.FromIntPtr((IntPtr)handle).Target);
			long back = 0;
			Assert.Equal(0, Module.CDotNetConvertHandleToValue(handle, typeId, &back));
			// Converting back must give the same bytes; a string comes back as a new pointer that
			// Text frees.
			Assert.Equal(typeId == String ? "text" : (object)buffer, typeId == String ? Text(*(sbyte**)&back) : (object)back);
		}

		int one = 1, equals, hash, typeAssembly;
		void* first, second, type, exception;
		// Two handles to separately boxed 1s: Equals compares values, so equals is 1, and an int's
		// hash code is the int itself.
		Module.CDotNetConvertValueToHandle(&one, Int32, &first);
		Module.CDotNetConvertValueToHandle(&one, Int32, &second);
		Assert.Equal(0, Module.CDotNetObjectEquals(first, second, &equals, &exception));
		Assert.Equal(0, Module.CDotNetObjectGetHashCode(first, &hash, &exception));
		sbyte* str, name;
		Assert.Equal(0, Module.CDotNetObjectToString(first, &str, &exception));
		Assert.Equal(0, Module.CDotNetObjectGetType(first, &name, &typeAssembly, &type, &exception));
		Assert.Equal(new object[] {1, 1, "1", "System.Int32", typeof(int)}, new object[] {equals, hash, Text(str), Text(name), GCHandle.FromIntPtr((IntPtr)type).Target});
		// hash is reused as the type-code output, with the assembly handle that GetType reported.
		Assert.Equal(0, Module.CDotNetGetTypeFromName(typeAssembly, S("System.String"), (uint*)&hash, null));
		Assert.Equal(0, Module.CDotNetDiscardHandle(first));
		// A discarded handle is refused with InvalidHandle, as is null.
		Assert.Equal(Reflector.InvalidHandle, Module.CDotNetDiscardHandle(first));
		Assert.Equal(Reflector.InvalidHandle, Module.CDotNetObjectToString(null, &str, &exception));
	}

	[Fact]
	public void FindsTypesAndEnumsByName()
	{
		int assembly = Load("Tests");
		uint typeId;
		void* type;
		Assert.Equal(0, Module.CDotNetGetTypeFromName(assembly, S("Samples.Sample"), &typeId, &type));
		// A class maps to the Object code and also yields a handle to its Type.
		Assert.Equal(new object[] {Object, typeof(Samples.Sample)}, new object[] {typeId, GCHandle.FromIntPtr((IntPtr)type).Target});
		// Assembly handle 0 still finds the type, and Samples.Color reports the Int16 code; an
		// unknown name gives TypeNotFound.
		Assert.Equal(0, Module.CDotNetGetTypeFromName(0, S("Samples.Color"), &typeId, null));
		Assert.Equal(Int16, typeId);
		Assert.Equal(Reflector.TypeNotFound, Module.CDotNetGetTypeFromName(0, S("Samples.Nothing"), &typeId, null));
		Assert.Equal(0, Module.CDotNetGetEnumTypeFromName(assembly, S("Samples.Color"), &typeId));
		// GetEnumTypeFromName refuses a class with InvalidArgument.
		Assert.Equal(Reflector.InvalidArgument, Module.CDotNetGetEnumTypeFromName(0, S("Samples.Sample"), &typeId));

		void* shade, exception;
		short value;
		// Reading with the Object code returns the field as a handle, which the enum calls then
		// take apart.
		Assert.Equal(0, Module.CDotNetInvokeMember(assembly, null, Create(assembly, "Samples.Sample", 0, null), (int)InvokeKind.FieldGet, S("Shade"), 0, null, null, Object, &shade, &exception));
		Assert.Equal(0, Module.CDotNetGetEnumType(shade, &typeId));
		Assert.Equal(0, Module.CDotNetGetEnumValue(shade, &value));
		Assert.Equal(new object[] {Int16, (short)2}, new object[] {typeId, value});

		sbyte* qualified;
		// The suffix is appended to the type name, followed by a comma and the assembly's full
		// name.
		Assert.Equal(0, Module.CDotNetMakeQualifiedTypeName(assembly, S("Samples.Sample"), S("[]"), &qualified));
		Assert.Equal("Samples.Sample[], " + typeof(Samples.Sample).Assembly.FullName, Text(qualified));
	}

	[Fact]
	public void HandsObjectsToComAndBack()
	{
		int assembly = Load("Tests"), equals;
		void* sample = Create(assembly, "Samples.Sample", 0, null), back, exception;
		IUnknown* unknown;
		// An object's IUnknown, given back with its type name, yields a handle equal to the first.
		// Giving another type name is InvalidArgument.
		Assert.Equal(0, Module.CDotNetGetCOMInterface(sample, &unknown));
		Assert.Equal(0, Module.CDotNetGetCOMObjectHandle(assembly, S("Samples.Sample"), unknown, &back));
		Assert.Equal(0, Module.CDotNetObjectEquals(sample, back, &equals, &exception));
		Assert.Equal(1, equals);
		Assert.Equal(Reflector.InvalidArgument, Module.CDotNetGetCOMObjectHandle(assembly, S("Samples.Box"), unknown, &back));
	}

	[Fact]
	public void CreatesAndInvokesGenerics()
	{
		int assembly = Load("mscorlib"), tests = Load("Tests"), capacity = 4, one = 1, count;
		sbyte** arguments = stackalloc sbyte*[] {S("System.String"), S("System.Int32")};
		uint* intType = stackalloc uint[] {Int32}, keyTypes = stackalloc uint[] {String, Int32};
		void** capacityValue = stackalloc void*[] {&capacity};
		void* dictionary, exception, comparer;
		// The two type arguments make Dictionary<string, int>, and the one constructor argument,
		// capacity 4, goes in as an Int32.
		Assert.Equal(0, Module.CDotNetCreateGenericInstance(assembly, S("System.Collections.Generic.Dictionary`2"), 2, arguments, &dictionary, 1, arguments + 1, intType, capacityValue, &exception));
		// One type argument for a two-parameter generic is InvalidArgument.
		Assert.Equal(Reflector.InvalidArgument, Module.CDotNetCreateGenericInstance(assembly, S("System.Collections.Generic.Dictionary`2"), 1, arguments, &comparer, 0, null, null, null, &exception));

		sbyte* key = S("a");
		void** keyValues = stackalloc void*[] {&key, &one};
		uint returnType;
		// returnType is an output: Add reports Void, and Count then reports Int32 and 1 entry.
		Assert.Equal(0, Module.CDotNetInvokeGenericMember(assembly, null, dictionary, 0, S("Add"), 0, null, 2, arguments, keyTypes, keyValues, &returnType, null, &exception));
		Assert.Equal((uint)TypeId.Void, returnType);
		Assert.Equal(0, Module.CDotNetInvokeGenericMember(assembly, null, dictionary, (int)InvokeKind.PropertyGet, S("Count"), 0, null, 0, null, null, null, &returnType, &count, &exception));
		Assert.Equal(new[] {Int32, 1u}, new[] {returnType, (uint)count});

		// Echo is called with one method type argument, Int32, and returns the 4 it was given.
		Assert.Equal(0, Module.CDotNetInvokeGenericMember(tests, null, Create(tests, "Samples.Sample", 0, null), 0, S("Echo"), 1, arguments + 1, 1, null, intType, capacityValue, &returnType, &count, &exception));
		Assert.Equal(new[] {Int32, 4u}, new[] {returnType, (uint)count});
		// The static Default of EqualityComparer<string> comes back under the Object code as a
		// handle.
		Assert.Equal(0, Module.CDotNetInvokeGenericStaticMember(assembly, S("System.Collections.Generic.EqualityComparer`1"), 1, arguments, (int)InvokeKind.PropertyGet, S("Default"), 0, null, 0, null, null, null, &returnType, &comparer, &exception));
		Assert.Equal(Object, returnType);
		Assert.True(GCHandle.FromIntPtr((IntPtr)comparer).Target is System.Collections.Generic.EqualityComparer<string>);
		// Calls Get through the closed IBox<int> on a Box, which returns 42.
		Assert.Equal(0, Module.CDotNetInvokeGenericInterfaceMember(tests, S("Samples.IBox`1"), 1, arguments + 1, Create(tests, "Samples.Box", 0, null), 0, S("Get"), 0, null, 0, null, null, null, &returnType, &count, &exception));
		Assert.Equal(42, count);

		sbyte* parameter, closed;
		// Type parameters can be read from an object handle or from a type name. Index 1 of
		// Dictionary<string, int> is System.Int32, an open List`1 gives T, and index 2 is
		// InvalidArgument.
		Assert.Equal(0, Module.CDotNetGetNumberOfGenericTypeParameters(dictionary, null, &count));
		Assert.Equal(0, Module.CDotNetGetGenericTypeParameter(dictionary, null, 1, &parameter));
		Assert.Equal(new object[] {2, "System.Int32"}, new object[] {count, Text(parameter)});
		Assert.Equal(0, Module.CDotNetGetGenericTypeParameter(null, S("System.Collections.Generic.List`1"), 0, &parameter));
		Assert.Equal("T", Text(parameter));
		Assert.Equal(Reflector.InvalidArgument, Module.CDotNetGetGenericTypeParameter(dictionary, null, 2, &parameter));
		Assert.Equal(0, Module.CDotNetMakeClosedGenericTypeName(assembly, S("System.Collections.Generic.List`1"), 1, arguments + 1, &closed));
		Assert.Equal(typeof(System.Collections.Generic.List<int>).FullName, Text(closed));
	}

	[Fact]
	public void CreatesReadsAndWritesArrays()
	{
		// Lower bounds {0, 1} and lengths {2, 3} make a 2 by 3 array whose second index runs from
		// 1 to 3. The six elements fill it row by row, so [1, 3] holds 6.
		int* lowerBounds = stackalloc int[] {0, 1}, lengths = stackalloc int[] {2, 3}, elements = stackalloc int[] {1, 2, 3, 4, 5, 6}, copy = stackalloc int[6], indices = stackalloc int[] {1, 3};
		void* array;
		Assert.Equal(0, Module.CDotNetCreateArray(Int32, 2, lowerBounds, lengths, elements, &array));
		Assert.Equal(6, ((int[,])GCHandle.FromIntPtr((IntPtr)array).Target)[1, 3]);

		uint elementType;
		int assembly, rank, lowerBound, length, count, element = 9;
		sbyte* name;
		// An Int32 element type comes with assembly handle 0, and dimension 1 has lower bound 1
		// and length 3.
		Assert.Equal(0, Module.CDotNetGetArrayElementType(array, &elementType, &assembly, &name));
		Assert.Equal(0, Module.CDotNetGetArrayNumDimensions(array, &rank));
		Assert.Equal(0, Module.CDotNetGetArrayLowerBound(array, 1, &lowerBound));
		Assert.Equal(0, Module.CDotNetGetArrayLength(array, 1, &length));
		Assert.Equal(new object[] {Int32, 0, "System.Int32", 2, 1, 3}, new object[] {elementType, assembly, Text(name), rank, lowerBound, length});

		// Index {1, 3} is the last element, so writing 9 changes the sixth value read back;
		// writing all six again restores 6.
		Assert.Equal(0, Module.CDotNetSetArrayElement(array, Int32, 2, indices, &element));
		Assert.Equal(0, Module.CDotNetGetArrayElements(array, Int32, &count, copy));
		Assert.Equal(new[] {1, 2, 3, 4, 5, 9}, Enumerable.Range(0, count).Select(i => copy[i]));
		Assert.Equal(0, Module.CDotNetSetArrayElements(array, Int32, 6, elements));
		Assert.Equal(0, Module.CDotNetGetArrayElement(array, Int32, 2, indices, &element));
		Assert.Equal(6, element);

		// Dimension 0x80000000 or 2, too few indices, an index past 3, and 5 values for 6 elements
		// all give the same negative status.
		Assert.Equal(-6563, Module.CDotNetGetArrayLength(array, 0x80000000, &length));
		Assert.Equal(-6563, Module.CDotNetGetArrayLowerBound(array, 2, &lowerBound));
		Assert.Equal(-6563, Module.CDotNetGetArrayElement(array, Int32, 1, indices, &element));
		indices[1] = 4;
		Assert.Equal(-6563, Module.CDotNetGetArrayElement(array, Int32, 2, indices, &element));
		Assert.Equal(-6563, Module.CDotNetSetArrayElements(array, Int32, 5, elements));

		int tests = Load("Tests");
		void** samples = stackalloc void*[] {Create(tests, "Samples.Sample", 0, null), Create(tests, "Samples.Sample", 0, null)};
		// One dimension of lengths[0] = 2, filled from two object handles; Assert.Same shows the
		// array holds those objects themselves.
		Assert.Equal(0, Module.CDotNetCreateTypedArray(tests, S("Samples.Sample"), 1, null, lengths, samples, &array));
		Assert.Equal(0, Module.CDotNetGetArrayElementType(array, &elementType, &assembly, &name));
		// For class elements, the assembly handle leads to a Reflector that Module holds.
		Assert.Equal(new object[] {Object, true, "Samples.Sample"}, new object[] {elementType, Module.GetObject(assembly) is Reflector, Text(name)});
		Assert.Same(GCHandle.FromIntPtr((IntPtr)samples[1]).Target, ((Samples.Sample[])GCHandle.FromIntPtr((IntPtr)array).Target)[1]);
	}

	[Fact]
	public void GeneratesAWrapperThatCompilesUnderTheNewNames()
	{
		// A unique .c path, with the header written beside it under the .h extension.
		string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".c");
		sbyte* oldName = S("Tests_Sample_Add"), newName = S("SampleAdd"), message, error;
		sbyte** types = stackalloc sbyte*[] {S("Samples.Sample"), S("Samples.Color")};
		sbyte** references, modules;
		int count;
		// One rename maps Tests_Sample_Add to SampleAdd, and only Samples.Sample and Samples.Color
		// are wrapped. References come back as strings for Texts to free.
		Assert.Equal(0, Module.CDotNetGenerateCode2(null, S(typeof(Samples.Sample).Assembly.Location), S(target), 0, &oldName, &newName, 1, types, 2, &references, &modules, &count, &message, &error));
		Assert.Equal("Generated " + target + " and " + Path.ChangeExtension(target, ".h"), Text(message));
		// The header shows by-reference parameters as pointers and the exception output last.
		Assert.Contains("int SampleAdd(Tests_Sample instance, int a, int *b, char * *text, int *returnValue, void **exception);", File.ReadAllText(Path.ChangeExtension(target, ".h")));
		Assert.DoesNotContain("Tests_Sample_Add", File.ReadAllText(target));
		Assert.Contains("mscorlib", Texts(references, count).Select(r => r.Split(',')[0]));
		// gcc must be on PATH; -fsyntax-only only checks that the generated C compiles.
		Process gcc = Process.Start(new ProcessStartInfo("gcc", "-fsyntax-only -Wall " + target) {UseShellExecute = false});
		gcc.WaitForExit();
		Assert.Equal(0, gcc.ExitCode);

		// An unknown assembly name gives a negative status and an error text naming it.
		Assert.True(Module.CDotNetGenerateCode(S("NoSuchAssembly"), null, S(target), 0, null, null, 0, &references, &modules, &count, &message, &error) < 0);
		Assert.Contains("NoSuchAssembly", Text(error));
	}

	[Fact]
	public void HandsOutTheIdentifierTreeWithChildCounts()
	{
		sbyte** strings;
		int* children;
		int count;
		// The last argument 1 gives the tree form: names come in pre-order, and children[i] counts
		// the direct children of names[i].
		Assert.Equal(0, Module.CDotNetGetIdentifiersForRedefinition2(null, S(typeof(Samples.Sample).Assembly.Location), &strings, &children, &count, 1));
		string[] names = Texts(strings, count);
		int sample = Array.IndexOf(names, "Tests_Sample");
		// The root Tests has one child per exported non-generic type, and Tests_Sample's first
		// children are its constructors, numbered _1 and _2 after the first.
		Assert.Equal(new object[] {"Tests", typeof(Samples.Sample).Assembly.GetExportedTypes().Count(t => !t.IsGenericTypeDefinition)}, new object[] {names[0], children[0]});
		Assert.Equal(new[] {"Tests_Sample_Create", "Tests_Sample_Create_1", "Tests_Sample_Create_2"}, names.Skip(sample + 1).Take(3));
		Assert.Equal(names.Skip(sample + 1).TakeWhile(n => n.StartsWith("Tests_Sample_")).Count(), children[sample]);
		// The call without that argument gives 0 as the child count of the second entry.
		Assert.Equal(0, Module.CDotNetGetIdentifiersForRedefinition(null, S(typeof(Samples.Sample).Assembly.Location), &strings, &children, &count));
		Assert.Equal(0, children[1]);
	}

	[Fact]
	public void FreesHandedOutMemoryAndClearsTheSlot()
	{
		// ReleaseMemory frees a handed-out string and sets the caller's pointer to null.
		// FreeArrayOfStrings does the same for the array.
		sbyte* str = Module.ToUString("text");
		Module.ReleaseMemory(&str);
		Assert.True(str == null);
		sbyte** array = (sbyte**)Module.CDotNetAllocateMemory(2 * (uint)IntPtr.Size);
		array[0] = Module.ToUString("a");
		Module.ReleaseMemory(array);
		Module.FreeArrayOfStrings(&array);
		Assert.True(array == null);
	}
}
