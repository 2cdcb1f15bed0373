/*
 * The .NET side of a C-callable bridge. C callers pass raw pointers, which Read and Write turn
 * into boxed values and back according to a TypeId. Objects cross as GCHandle pointers recorded in
 * s_handles. Most public entry points wrap their work in Run, so a Failure thrown by Check
 * anywhere below becomes its negative code, and any other exception becomes an exception handle
 * plus ExceptionThrown. Type names resolve through FindType, member calls go through Invoke and
 * Select, and arrays go through CopyElements. Paths registered with CDotNetRegisterAssemblyPath
 * are shared by the load path and the AssemblyResolve hook until OnUnloadAppDomain clears them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NationalInstruments.CVI
{
	/// <summary>
	/// The contract between a C program and the bridge.
	/// - An object handle (void* in Module) is a GCHandle pointer to a .NET object, issued by the
	///   bridge; CDotNetDiscardHandle frees it. A zero or unknown handle gives InvalidHandle.
	/// - Each value that crosses is typed by a TypeId and read or written at the address given:
	///   parameters[i] points at the i-th value, returnValue at where the result goes. Bool is a C
	///   int, Char a 16-bit code unit, String an ANSI char* and Object an object handle; an enum
	///   crosses as its underlying integer. ByRef marks a ref or out parameter: its value is read
	///   before the call (so the caller initializes it) and the new value is written back after it.
	/// - A string that the bridge hands out is allocated as CDotNetAllocateMemory does; the caller
	///   frees it with CDotNetFreeMemory.
	/// - When the .NET code throws, *exception (where that pointer is given) receives a handle to
	///   the exception itself and the call returns ExceptionThrown; otherwise *exception is null.
	/// - Every failure is one of the negative codes below.
	/// </summary>
	public enum TypeId : uint
	{
		/// <summary>
		/// The order matters: each value is the index of its .NET type in s_types, of its C size in
		/// s_sizes and of its C spelling in the generator's s_cTypes, so inserting a member shifts
		/// all three; for example Int32 is 7, s_types[7] is int and s_sizes[7] is 4.
		/// </summary>
		Void, Bool, Char, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Single, Double, String, Object,
		/// <summary>
		/// ByRef is the top bit, OR-ed onto an id; Read, Write and CopyElements mask it off, so
		/// 0x80000007 is handled as Int32, while WriteBack tests it to pick the parameters to write
		/// back.
		/// </summary>
		ByRef = 0x80000000
	}

	/// <summary>
	/// What invokeKind asks of a member.
	/// </summary>
	public enum InvokeKind
	{
		/// <summary>
		/// The numeric values are used directly: Invoke indexes a prefix table with them (Method
		/// none, PropertyGet "get_", PropertySet "set_"), and the generator writes them as literal
		/// ints into the C code it produces.
		/// </summary>
		Method, PropertyGet, PropertySet, FieldGet, FieldSet
	}

	/// <summary>
	/// Stands for one loaded assembly (or, made by CreateReflector, for the domain itself) and does
	/// the work of Module's flat functions.
	/// </summary>
	public unsafe class Reflector
	{
		/// <summary>
		/// All codes are negative; Run hands a thrown Failure's code straight back to the C caller,
		/// and Module's ReleaseHashCode reuses InvalidAssembly.
		/// </summary>
		public const int InvalidArgument = -6563;
		public const int NullPointer = -6576;
		public const int InvalidAssembly = -6577;
		public const int AssemblyNotFound = -6580;
		public const int TypeNotFound = -6581;
		public const int MemberNotFound = -6582;
		public const int ExceptionThrown = -6583;
		public const int InvalidHandle = -6595;
		public const int InvalidDomain = -6599;

		/// <summary>
		/// Indexed by TypeId: IdOf maps a type to its position here and CDotNetCreateArray maps an
		/// id back; any type not listed, such as a class, a struct or decimal, ends up as Object.
		/// </summary>
		private static readonly Type[] s_types = {typeof(void), typeof(bool), typeof(char), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(string), typeof(object)};
		/// <summary>
		/// Element strides in bytes for CopyElements, parallel to s_types; Bool takes 4 because it
		/// crosses as a C int, and String and Object elements are pointers, so they take a
		/// pointer's size.
		/// </summary>
		private static readonly int[] s_sizes = {0, 4, 2, 1, 1, 2, 2, 4, 4, 8, 8, 4, 8, IntPtr.Size, IntPtr.Size};
		/// <summary>
		/// Every GCHandle pointer issued and not yet discarded; ToObject requires membership, so a
		/// pointer not in the set gives InvalidHandle before GCHandle.FromIntPtr is reached.
		/// </summary>
		private static readonly HashSet<IntPtr> s_handles = new HashSet<IntPtr>();
		/// <summary>
		/// Simple assembly name to file path, matched without regard to case; used by registration,
		/// Resolve and CDotNetLoadAssembly, each under this dictionary's lock.
		/// </summary>
		private static readonly Dictionary<string, string> s_paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Null for the domain reflector from CreateReflector; FindType then skips straight to
		/// Type.GetType and the loaded assemblies.
		/// </summary>
		private readonly Assembly m_assembly;
		/// <summary>
		/// Full type name to licence key, filled by CDotNetRegisterLicense and consulted when an
		/// instance of that type is created.
		/// </summary>
		private readonly Dictionary<string, string> m_licenses = new Dictionary<string, string>();

		private Reflector(Assembly assembly)
		{
			m_assembly = assembly;
		}

		/// <summary>
		/// The domain's own reflector, which finds types over all the loaded assemblies.
		/// </summary>
		public static Reflector CreateReflector(AppDomain domain)
		{
			// The domain argument is not read; the null assembly makes every lookup through this
			// reflector domain-wide.
			return new Reflector(null);
		}

		#region failures, handles and values
		/// <summary>
		/// Carries a bridge code from Check up to Run, which catches it before the general handler,
		/// so it reaches the caller as its code and not as an exception handle.
		/// </summary>
		private class Failure : Exception
		{
			public readonly int Code;

			public Failure(int code)
			{
				Code = code;
			}
		}

		private static void Check(bool condition, int code)
		{
			if (!condition)
			{
				throw new Failure(code);
			}
		}

		/// <summary>
		/// Runs a call: a failure gives its code, and anything that the .NET code throws gives an
		/// exception handle in *exception and ExceptionThrown.
		/// </summary>
		private static int Run(IntPtr exception, Func<int> body)
		{
			try
			{
				// Clears *exception first, so the caller sees null on every path where no .NET
				// exception is caught, including Failure codes.
				if (exception != IntPtr.Zero)
				{
					*(IntPtr*)exception = IntPtr.Zero;
				}
				return body();
			}
			catch (Failure failure)
			{
				return failure.Code;
			}
			catch (Exception e)
			{
				// Reflection's Invoke wraps what the called code throws in
				// TargetInvocationException; unwrapping hands the caller the member's own
				// exception instead of the wrapper.
				if (e is TargetInvocationException && e.InnerException != null)
				{
					e = e.InnerException;
				}
				// Without an exception pointer the exception object is dropped and only
				// ExceptionThrown comes back.
				if (exception != IntPtr.Zero)
				{
					*(IntPtr*)exception = ToHandle(e);
				}
				return ExceptionThrown;
			}
		}

		private static IntPtr ToHandle(object value)
		{
			if (value == null)
			{
				return IntPtr.Zero;
			}
			// Each call allocates a new GCHandle, so one object converted twice gets two distinct
			// handles, each discarded separately; the handle keeps the object alive until
			// CDotNetDiscardHandle frees it.
			IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(value));
			lock (s_handles)
			{
				s_handles.Add(handle);
			}
			return handle;
		}

		private static object ToObject(IntPtr handle)
		{
			lock (s_handles)
			{
				Check(s_handles.Contains(handle), InvalidHandle);
			}
			// Reached only for a pointer recorded in s_handles.
			return GCHandle.FromIntPtr(handle).Target;
		}

		private static string Str(IntPtr str)
		{
			// A null pointer yields a null string, which callers that need a name reject with
			// Check.
			return Marshal.PtrToStringAnsi(str);
		}

		internal static uint IdOf(Type type)
		{
			// Enums map to their underlying type first, so an enum backed by short gets Int16 (5);
			// a type not in s_types gives -1 and is reported as Object.
			int id = Array.IndexOf(s_types, type.IsEnum ? Enum.GetUnderlyingType(type) : type);
			return id < 0 ? (uint)TypeId.Object : (uint)id;
		}

		/// <summary>
		/// Reads the value of type id at p.
		/// </summary>
		private static object Read(IntPtr p, uint id)
		{
			Check(p != IntPtr.Zero, NullPointer);
			// The ByRef bit is ignored; Void or an id past Object falls through to
			// InvalidArgument.
			switch ((TypeId)(id & ~(uint)TypeId.ByRef))
			{
				// Bool is read from a 4-byte C int, and any non-zero value is true.
				case TypeId.Bool: return *(int*)p != 0;
				case TypeId.Char: return *(char*)p;
				case TypeId.SByte: return *(sbyte*)p;
				case TypeId.Byte: return *(byte*)p;
				case TypeId.Int16: return *(short*)p;
				case TypeId.UInt16: return *(ushort*)p;
				case TypeId.Int32: return *(int*)p;
				case TypeId.UInt32: return *(uint*)p;
				case TypeId.Int64: return *(long*)p;
				case TypeId.UInt64: return *(ulong*)p;
				case TypeId.Single: return *(float*)p;
				case TypeId.Double: return *(double*)p;
				// p points at a char* and not at the characters themselves; a null char* reads as
				// null.
				case TypeId.String: return Str(*(IntPtr*)p);
				// A zero handle stands for null; any other value must be a live handle.
				case TypeId.Object: return *(IntPtr*)p == IntPtr.Zero ? null : ToObject(*(IntPtr*)p);
			}
			throw new Failure(InvalidArgument);
		}

		/// <summary>
		/// Writes value at p as type id; Void writes nothing.
		/// </summary>
		private static int Write(IntPtr p, uint id, object value)
		{
			TypeId type = (TypeId)(id & ~(uint)TypeId.ByRef);
			// Void needs no destination, which is why the generated C can pass 0 as returnValue
			// for a void result.
			Check(type == TypeId.Void || p != IntPtr.Zero, NullPointer);
			switch (type)
			{
				case TypeId.Void: return 0;
				// Convert changes numeric types, so an Int64 of 300 written as Int32 succeeds, but
				// written as Byte it throws OverflowException, which Run reports as
				// ExceptionThrown.
				case TypeId.Bool: *(int*)p = Convert.ToBoolean(value) ? 1 : 0; return 0;
				case TypeId.Char: *(char*)p = Convert.ToChar(value); return 0;
				case TypeId.SByte: *(sbyte*)p = Convert.ToSByte(value); return 0;
				case TypeId.Byte: *(byte*)p = Convert.ToByte(value); return 0;
				case TypeId.Int16: *(short*)p = Convert.ToInt16(value); return 0;
				case TypeId.UInt16: *(ushort*)p = Convert.ToUInt16(value); return 0;
				case TypeId.Int32: *(int*)p = Convert.ToInt32(value); return 0;
				case TypeId.UInt32: *(uint*)p = Convert.ToUInt32(value); return 0;
				case TypeId.Int64: *(long*)p = Convert.ToInt64(value); return 0;
				case TypeId.UInt64: *(ulong*)p = Convert.ToUInt64(value); return 0;
				case TypeId.Single: *(float*)p = Convert.ToSingle(value); return 0;
				case TypeId.Double: *(double*)p = Convert.ToDouble(value); return 0;
				// StringToHGlobalAnsi allocates with the same HGlobal allocator as
				// CDotNetAllocateMemory, so CDotNetFreeMemory releases it; a null value writes a
				// null pointer.
				case TypeId.String: *(IntPtr*)p = Marshal.StringToHGlobalAnsi(value == null ? null : value.ToString()); return 0;
				// Each object written issues a fresh handle that the caller must discard; null
				// writes zero.
				case TypeId.Object: *(IntPtr*)p = ToHandle(value); return 0;
			}
			throw new Failure(InvalidArgument);
		}

		private static string[] Strings(uint count, IntPtr strings)
		{
			// With a count of zero the strings pointer may be null.
			Check(count == 0 || strings != IntPtr.Zero, NullPointer);
			string[] result = new string[count];
			for (int i = 0; i < count; i++)
			{
				result[i] = Str(((IntPtr*)strings)[i]);
			}
			return result;
		}
		#endregion

		#region types
		private static Type FindType(Assembly assembly, string name)
		{
			Check(name != null, InvalidArgument);
			// Search order is this assembly, then Type.GetType, which also takes
			// assembly-qualified names, then each loaded assembly; the first match wins.
			Type type = assembly == null ? null : assembly.GetType(name);
			if (type == null)
			{
				type = Type.GetType(name);
			}
			foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (type == null)
				{
					type = loaded.GetType(name);
				}
			}
			Check(type != null, TypeNotFound);
			return type;
		}

		private Type[] Types(uint count, IntPtr names)
		{
			// Each name is resolved as FindType does, against this reflector's assembly first.
			return Array.ConvertAll(Strings(count, names), name => FindType(m_assembly, name));
		}

		/// <summary>
		/// Closes a generic type definition with the type arguments named; none leaves it as it is.
		/// </summary>
		private Type Close(Type type, uint count, IntPtr names)
		{
			// No arguments returns the type unchanged, even when it is an open generic definition.
			if (count == 0)
			{
				return type;
			}
			// The count must equal the definition's arity; for example a two-parameter generic
			// needs exactly two names.
			Check(type.IsGenericTypeDefinition && type.GetGenericArguments().Length == count, InvalidArgument);
			return type.MakeGenericType(Types(count, names));
		}

		private static int TypeFromName(Assembly assembly, IntPtr typeName, IntPtr typeId, IntPtr type, bool isEnum)
		{
			// IntPtr.Zero means type lookups never hand out an exception handle, though a .NET
			// exception still returns ExceptionThrown.
			return Run(IntPtr.Zero, delegate
			{
				Type found = FindType(assembly, Str(typeName));
				// The enum variants reject a non-enum type; the id written is that of the enum's
				// underlying integer.
				Check(found.IsEnum || !isEnum, InvalidArgument);
				// typeId is required and written first; type is optional and receives a handle to
				// the Type object.
				Write(typeId, (uint)TypeId.UInt32, IdOf(found));
				return type == IntPtr.Zero ? 0 : Write(type, (uint)TypeId.Object, found);
			});
		}

		public int CDotNetGetTypeFromName(IntPtr typeName, IntPtr typeId, IntPtr type)
		{
			return TypeFromName(m_assembly, typeName, typeId, type, false);
		}

		public static int CDotNetGetTypeFromName2(IntPtr typeName, IntPtr typeId, IntPtr type)
		{
			return TypeFromName(null, typeName, typeId, type, false);
		}

		public int CDotNetGetEnumTypeFromName(IntPtr typeName, IntPtr typeId)
		{
			return TypeFromName(m_assembly, typeName, typeId, IntPtr.Zero, true);
		}

		public static int CDotNetGetEnumTypeFromName2(IntPtr typeName, IntPtr typeId)
		{
			return TypeFromName(null, typeName, typeId, IntPtr.Zero, true);
		}

		public int CDotNetMakeQualifiedTypeName(IntPtr typeName, IntPtr qualifier, IntPtr qualifiedTypeName)
		{
			return Run(IntPtr.Zero, delegate
			{
				// The qualifier is appended directly after the type name, with no separator, and
				// then ", " and this assembly's full name.
				return Write(qualifiedTypeName, (uint)TypeId.String, Str(typeName) + Str(qualifier) + ", " + m_assembly.FullName);
			});
		}

		public int CDotNetMakeClosedGenericTypeName(IntPtr typeName, uint numTypeArguments, IntPtr typeArguments, IntPtr closedTypeName)
		{
			return Run(IntPtr.Zero, delegate
			{
				// Writes the FullName of the closed type, in which .NET assembly-qualifies each
				// type argument.
				return Write(closedTypeName, (uint)TypeId.String, Close(FindType(m_assembly, Str(typeName)), numTypeArguments, typeArguments).FullName);
			});
		}

		private static Type[] GenericArguments(IntPtr instance, IntPtr typeName)
		{
			// An instance handle takes precedence over the name; a non-generic type has no
			// arguments, giving a count of 0.
			return (instance != IntPtr.Zero ? ToObject(instance).GetType() : FindType(null, Str(typeName))).GetGenericArguments();
		}

		public static int CDotNetGetNumberOfGenericTypeParameters(IntPtr instance, IntPtr typeName, IntPtr numGenericParameters)
		{
			return Run(IntPtr.Zero, delegate
			{
				return Write(numGenericParameters, (uint)TypeId.Int32, GenericArguments(instance, typeName).Length);
			});
		}

		public static int CDotNetGetGenericTypeParameter(IntPtr instance, IntPtr typeName, uint index, IntPtr parameter)
		{
			return Run(IntPtr.Zero, delegate
			{
				Type[] arguments = GenericArguments(instance, typeName);
				Check(index < arguments.Length, InvalidArgument);
				// FullName is null for an unbound generic parameter, so its Name (such as T) is
				// written instead.
				return Write(parameter, (uint)TypeId.String, arguments[index].FullName ?? arguments[index].Name);
			});
		}

		private static Enum EnumOf(IntPtr handle)
		{
			Enum value = ToObject(handle) as Enum;
			Check(value != null, InvalidArgument);
			return value;
		}

		public static int CDotNetGetEnumType(IntPtr handle, IntPtr typeId)
		{
			return Run(IntPtr.Zero, delegate
			{
				// IdOf maps the enum to its underlying integer's id.
				return Write(typeId, (uint)TypeId.UInt32, IdOf(EnumOf(handle).GetType()));
			});
		}

		public static int CDotNetGetEnumValue(IntPtr handle, IntPtr value)
		{
			return Run(IntPtr.Zero, delegate
			{
				Enum e = EnumOf(handle);
				// Written as its underlying integer type; Convert reads the enum's numeric value.
				return Write(value, IdOf(e.GetType()), e);
			});
		}
		#endregion

		#region assemblies and licences
		public static int CDotNetRegisterAssemblyPath(IntPtr name, IntPtr path)
		{
			// These checks run outside Run, so they return their code directly.
			if (name == IntPtr.Zero || path == IntPtr.Zero)
			{
				return InvalidArgument;
			}
			lock (s_paths)
			{
				// Resolve is hooked only when the map goes from empty to non-empty, so it is
				// subscribed once however many paths are added; after OnUnloadAppDomain empties
				// the map, the next registration hooks it again.
				if (s_paths.Count == 0)
				{
					AppDomain.CurrentDomain.AssemblyResolve += Resolve;
				}
				// Registering a name again replaces its path.
				s_paths[Str(name)] = Str(path);
			}
			return 0;
		}

		private static Assembly Resolve(object sender, ResolveEventArgs e)
		{
			string path;
			lock (s_paths)
			{
				// e.Name is a full display name; only its simple name is looked up, and null lets
				// the load go on without this handler's help.
				if (!s_paths.TryGetValue(new AssemblyName(e.Name).Name, out path))
				{
					return null;
				}
			}
			return Assembly.LoadFrom(path);
		}

		/// <summary>
		/// Drops what the bridge holds for the domain: the registered paths and their resolve hook.
		/// </summary>
		public static void OnUnloadAppDomain()
		{
			lock (s_paths)
			{
				// Unhooking and clearing happen under one lock, matching the empty-map test in
				// CDotNetRegisterAssemblyPath.
				AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
				s_paths.Clear();
			}
		}

		/// <summary>
		/// Loads an assembly by name: from its registered path, or the component path, or where the
		/// domain finds it.
		/// </summary>
		public static int CDotNetLoadAssembly(AppDomain domain, IntPtr name, IntPtr componentPath, ref Reflector reflector)
		{
			Reflector loaded = null;
			int status = Run(IntPtr.Zero, delegate
			{
				// An explicit componentPath wins; the registry is consulted by simple name only
				// when it is null.
				string assemblyName = Str(name), path = Str(componentPath);
				Check(assemblyName != null, InvalidArgument);
				lock (s_paths)
				{
					if (path == null)
					{
						s_paths.TryGetValue(new AssemblyName(assemblyName).Name, out path);
					}
				}
				try
				{
					loaded = new Reflector(path != null ? Assembly.LoadFrom(path) : (domain ?? AppDomain.CurrentDomain).Load(assemblyName));
				}
				catch (IOException)
				{
					throw new Failure(AssemblyNotFound);
				}
				return 0;
			});
			// Assigned after Run, so reflector is null on any failure.
			reflector = loaded;
			return status;
		}

		public int CDotNetRegisterLicense(IntPtr typeName, IntPtr licenseKey)
		{
			return Run(IntPtr.Zero, delegate
			{
				// Keyed by FullName because CDotNetCreateGenericInstance looks up the created
				// type's FullName; a closed generic type's FullName differs from its definition's.
				m_licenses[FindType(m_assembly, Str(typeName)).FullName] = Str(licenseKey);
				return 0;
			});
		}

		/// <summary>
		/// Hands the registered key to .NET's LicenseManager for the instance it creates.
		/// </summary>
		private class KeyContext : LicenseContext
		{
			private readonly string m_key;

			public KeyContext(string key)
			{
				m_key = key;
			}

			public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly)
			{
				// The same key is returned for every type and resource assembly asked about during
				// that creation.
				return m_key;
			}
		}
		#endregion

		#region creating and invoking
		private static object[] ReadArguments(uint count, IntPtr types, IntPtr values)
		{
			// All values are read before the call, so even an out parameter needs a readable,
			// initialized value.
			Check(count == 0 || (types != IntPtr.Zero && values != IntPtr.Zero), NullPointer);
			object[] arguments = new object[count];
			for (int i = 0; i < count; i++)
			{
				// values[i] is the address of the i-th value; for Object it holds a handle that is
				// resolved to its object.
				arguments[i] = Read(((IntPtr*)values)[i], ((uint*)types)[i]);
			}
			return arguments;
		}

		private static void WriteBack(uint count, IntPtr types, IntPtr values, object[] arguments)
		{
			for (int i = 0; i < count; i++)
			{
				// Only ByRef-marked slots are written back, from arguments, which
				// MethodBase.Invoke updates in place for ref and out parameters.
				if ((((uint*)types)[i] & (uint)TypeId.ByRef) != 0)
				{
					Write(((IntPtr*)values)[i], ((uint*)types)[i], arguments[i]);
				}
			}
		}

		private static object Coerce(object value, Type type)
		{
			if (type.IsByRef)
			{
				type = type.GetElementType();
			}
			// Integers read from C become enum values here; for example Int32 3 for an int-based
			// enum parameter becomes that enum's value 3. Other values pass through unchanged.
			return type.IsEnum && value != null ? Enum.ToObject(type, value) : value;
		}

		/// <summary>
		/// Picks the first method or constructor that takes the arguments: with as many generic
		/// arguments as given, and parameters of the types named, or else that the values fit.
		/// The arguments are then made ready for its parameters.
		/// </summary>
		private static MethodBase Select(IEnumerable<MethodBase> candidates, Type[] genericArguments, Type[] parameterTypes, object[] arguments)
		{
			foreach (MethodBase candidate in candidates)
			{
				MethodBase method = candidate;
				// Non-generic methods are taken only when no generic arguments are given, and
				// generic definitions only with exactly the given count.
				if (method.IsGenericMethodDefinition != (genericArguments.Length > 0) || (method.IsGenericMethodDefinition && method.GetGenericArguments().Length != genericArguments.Length))
				{
					continue;
				}
				if (method.IsGenericMethodDefinition)
				{
					method = ((MethodInfo)method).MakeGenericMethod(genericArguments);
				}
				ParameterInfo[] parameters = method.GetParameters();
				bool fits = parameters.Length == arguments.Length;
				for (int i = 0; fits && i < parameters.Length; i++)
				{
					Type type = parameters[i].ParameterType.IsByRef ? parameters[i].ParameterType.GetElementType() : parameters[i].ParameterType;
					object value = arguments[i];
					// With type names given, each parameter type must equal its named type
					// exactly. Otherwise null fits any reference type, and a value fits when it is
					// an instance of the type or is an enum's underlying integer; a boxed int fits
					// object or int, but not long.
					fits = parameterTypes != null ? parameterTypes[i] == type : value == null ? !type.IsValueType : type.IsInstanceOfType(value) || (type.IsEnum && Enum.GetUnderlyingType(type) == value.GetType());
				}
				if (fits)
				{
					// Only the chosen candidate coerces, and it changes arguments in place, so the
					// call and WriteBack see the coerced values.
					for (int i = 0; i < parameters.Length; i++)
					{
						arguments[i] = Coerce(arguments[i], parameters[i].ParameterType);
					}
					return method;
				}
			}
			// Reached when nothing fits, including when there are no candidates at all.
			throw new Failure(MemberNotFound);
		}

		public int CDotNetCreateInstance(IntPtr name, IntPtr instance, uint numParameters, IntPtr parameterTypes, IntPtr parameters, IntPtr exception)
		{
			return CDotNetCreateGenericInstance(name, 0, IntPtr.Zero, instance, numParameters, IntPtr.Zero, parameterTypes, parameters, exception);
		}

		public int CDotNetCreateGenericInstance(IntPtr name, uint numGenericTypes, IntPtr genericTypes, IntPtr instance, uint numParameters, IntPtr parameterTypeNames, IntPtr parameterTypes, IntPtr parameters, IntPtr exception)
		{
			return Run(exception, delegate
			{
				// The out pointer is checked before any lookup or construction.
				Check(instance != IntPtr.Zero, NullPointer);
				Type type = Close(FindType(m_assembly, Str(name)), numGenericTypes, genericTypes);
				object[] arguments = ReadArguments(numParameters, parameterTypes, parameters);
				// Constructors take no generic method arguments, hence EmptyTypes.
				ConstructorInfo constructor = (ConstructorInfo)Select(type.GetConstructors(), Type.EmptyTypes, parameterTypeNames == IntPtr.Zero ? null : Types(numParameters, parameterTypeNames), arguments);
				string key;
				// With a registered key the object is made through LicenseManager with that key;
				// the selected constructor is then not invoked, though Select has already coerced
				// the arguments.
				object created = m_licenses.TryGetValue(type.FullName, out key) ? LicenseManager.CreateWithContext(type, new KeyContext(key), arguments) : constructor.Invoke(arguments);
				// Ref and out values go back first, then the new object as a fresh handle.
				WriteBack(numParameters, parameterTypes, parameters, arguments);
				return Write(instance, (uint)TypeId.Object, created);
			});
		}

		/// <summary>
		/// The one core of the invoke functions: finds the member that invokeKind and name ask for
		/// on type, calls it on target (null for a static member), writes the ref and out values
		/// back and the result as returnType, or, where returnTypePtr is given, as the member's own
		/// type, whose id goes to *returnTypePtr.
		/// </summary>
		private int Invoke(Type type, object target, int invokeKind, IntPtr name, uint numMemberGenericTypes, IntPtr memberGenericTypes, uint numParameters, IntPtr parameterTypeNames, IntPtr parameterTypes, IntPtr parameters, IntPtr returnTypePtr, uint returnType, IntPtr returnValue)
		{
			object[] arguments = ReadArguments(numParameters, parameterTypes, parameters);
			// Static lookups add FlattenHierarchy, so public statics of base types are found;
			// Public | Instance already includes inherited public instance members.
			BindingFlags flags = BindingFlags.Public | (target == null ? BindingFlags.Static | BindingFlags.FlattenHierarchy : BindingFlags.Instance);
			string memberName = Str(name);
			object result = null;
			Type resultType = typeof(void);
			if (invokeKind == (int)InvokeKind.FieldGet || invokeKind == (int)InvokeKind.FieldSet)
			{
				FieldInfo field = type.GetField(memberName, flags);
				Check(field != null, MemberNotFound);
				// A field get takes no arguments and a set exactly one.
				Check(arguments.Length == (invokeKind == (int)InvokeKind.FieldSet ? 1 : 0), InvalidArgument);
				if (invokeKind == (int)InvokeKind.FieldGet)
				{
					result = field.GetValue(target);
					resultType = field.FieldType;
				}
				else
				{
					field.SetValue(target, Coerce(arguments[0], field.FieldType));
				}
			}
			else
			{
				Check(invokeKind >= (int)InvokeKind.Method && invokeKind <= (int)InvokeKind.PropertySet, InvalidArgument);
				// Accessors are found by their compiled method names; for example PropertyGet with
				// name Count looks up get_Count, and an indexer's index comes as its arguments.
				memberName = new string[] {"", "get_", "set_"}[invokeKind] + memberName;
				// Candidates are the public methods with exactly that name; Select chooses among
				// the overloads.
				MethodInfo method = (MethodInfo)Select(Array.FindAll(type.GetMethods(flags), m => m.Name == memberName), Types(numMemberGenericTypes, memberGenericTypes), parameterTypeNames == IntPtr.Zero ? null : Types(numParameters, parameterTypeNames), arguments);
				result = method.Invoke(target, arguments);
				resultType = method.ReturnType;
			}
			WriteBack(numParameters, parameterTypes, parameters, arguments);
			// The generic entry points pass returnTypePtr, so the result is written as the
			// member's own type and that id is reported; the others use the caller's returnType.
			if (returnTypePtr != IntPtr.Zero)
			{
				*(uint*)returnTypePtr = returnType = IdOf(resultType);
			}
			return Write(returnValue, returnType, result);
		}

		public int CDotNetInvokeMember(IntPtr typeName, IntPtr instance, int invokeKind, IntPtr name, uint numParameters, IntPtr parameterTypes, IntPtr parameters, uint returnType, IntPtr returnValue, IntPtr exception)
		{
			return Run(exception, delegate
			{
				object target = ToObject(instance);
				// Without a type name the member is looked up on the object's runtime type; a name
				// lets the caller pick another type, such as a base class.
				Type type = typeName == IntPtr.Zero ? target.GetType() : FindType(m_assembly, Str(typeName));
				return Invoke(type, target, invokeKind, name, 0, IntPtr.Zero, numParameters, IntPtr.Zero, parameterTypes, parameters, IntPtr.Zero, returnType, returnValue);
			});
		}

		public int CDotNetInvokeStaticMember(IntPtr typeName, int invokeKind, IntPtr name, uint numParameters, IntPtr parameterTypes, IntPtr parameters, uint returnType, IntPtr returnValue, IntPtr exception)
		{
			return Run(exception, delegate
			{
				return Invoke(FindType(m_assembly, Str(typeName)), null, invokeKind, name, 0, IntPtr.Zero, numParameters, IntPtr.Zero, parameterTypes, parameters, IntPtr.Zero, returnType, returnValue);
			});
		}

		public int CDotNetInvokeGenericMember(IntPtr typeName, IntPtr instance, int invokeKind, IntPtr name, uint numMemberGenericTypes, IntPtr memberGenericTypes, uint numParameters, IntPtr parameterTypeNames, IntPtr parameterTypes, IntPtr parameters, IntPtr returnType, IntPtr returnValue, IntPtr exception)
		{
			return Run(exception, delegate
			{
				object target = ToObject(instance);
				// The member is looked up on the target's runtime type.
				return Invoke(target.GetType(), target, invokeKind, name, numMemberGenericTypes, memberGenericTypes, numParameters, parameterTypeNames, parameterTypes, parameters, returnType, 0, returnValue);
			});
		}

		public int CDotNetInvokeGenericStaticMember(IntPtr typeName, uint numGenericTypes, IntPtr genericTypes, int invokeKind, IntPtr name, uint numMemberGenericTypes, IntPtr memberGenericTypes, uint numParameters, IntPtr parameterTypeNames, IntPtr parameterTypes, IntPtr parameters, IntPtr returnType, IntPtr returnValue, IntPtr exception)
		{
			return Run(exception, delegate
			{
				Type type = Close(FindType(m_assembly, Str(typeName)), numGenericTypes, genericTypes);
				return Invoke(type, null, invokeKind, name, numMemberGenericTypes, memberGenericTypes, numParameters, parameterTypeNames, parameterTypes, parameters, returnType, 0, returnValue);
			});
		}

		public int CDotNetInvokeGenericInterfaceMember(IntPtr typeName, uint numGenericTypes, IntPtr genericTypes, IntPtr instance, int invokeKind, IntPtr name, uint numMemberGenericTypes, IntPtr memberGenericTypes, uint numParameters, IntPtr parameterTypeNames, IntPtr parameterTypes, IntPtr parameters, IntPtr returnType, IntPtr returnValue, IntPtr exception)
		{
			return Run(exception, delegate
			{
				// Members are looked up on the closed interface type and then called on the object
				// behind the handle.
				Type type = Close(FindType(m_assembly, Str(typeName)), numGenericTypes, genericTypes);
				return Invoke(type, ToObject(instance), invokeKind, name, numMemberGenericTypes, memberGenericTypes, numParameters, parameterTypeNames, parameterTypes, parameters, returnType, 0, returnValue);
			});
		}
		#endregion

		#region arrays
		private static Array ToArray(IntPtr handle)
		{
			Array array = ToObject(handle) as Array;
			Check(array != null, InvalidArgument);
			return array;
		}

		/// <summary>
		/// Copies the whole array from a flat C buffer (toArray) or to one, in row-major order.
		/// </summary>
		private static void CopyElements(Array array, uint id, IntPtr buffer, bool toArray)
		{
			Check(buffer != IntPtr.Zero, NullPointer);
			// The id, ByRef bit aside, must index s_sizes before it is used as a stride.
			Check((id & ~(uint)TypeId.ByRef) < s_sizes.Length, InvalidArgument);
			int[] index = new int[array.Rank];
			for (int k = 0; k < array.Length; k++)
			{
				// Turns flat position k into per-dimension indices, last dimension fastest: for
				// lengths {2,3} with zero lower bounds, k = 4 gives index[1] = 4 % 3 = 1, then
				// rest 1 gives index[0] = 1, so element [1,1]; lower bounds are added on.
				for (int d = array.Rank - 1, rest = k; d >= 0; rest /= array.GetLength(d), d--)
				{
					index[d] = array.GetLowerBound(d) + rest % array.GetLength(d);
				}
				// Each element sits at k times its C size; Double elements are 8 bytes apart.
				IntPtr element = buffer + k * s_sizes[id & ~(uint)TypeId.ByRef];
				if (toArray)
				{
					// Copying into the array coerces integers into enum elements.
					array.SetValue(Coerce(Read(element, id), array.GetType().GetElementType()), index);
				}
				else
				{
					Write(element, id, array.GetValue(index));
				}
			}
		}

		private static int CreateArray(Type type, uint id, uint numDimensions, IntPtr lowerBounds, IntPtr lengths, IntPtr elements, IntPtr array)
		{
			// lengths must hold numDimensions ints; lowerBounds is optional, and without it every
			// dimension starts at zero.
			Check(lengths != IntPtr.Zero && array != IntPtr.Zero, NullPointer);
			Check(numDimensions > 0 && type != typeof(void), InvalidArgument);
			int[] length = new int[numDimensions], lowerBound = new int[numDimensions];
			Marshal.Copy(lengths, length, 0, length.Length);
			if (lowerBounds != IntPtr.Zero)
			{
				Marshal.Copy(lowerBounds, lowerBound, 0, lowerBound.Length);
			}
			Array created = Array.CreateInstance(type, length, lowerBound);
			// Without an elements buffer the array keeps its default values.
			if (elements != IntPtr.Zero)
			{
				CopyElements(created, id, elements, true);
			}
			return Write(array, (uint)TypeId.Object, created);
		}

		public static int CDotNetCreateArray(uint elementType, uint numDimensions, IntPtr lowerBounds, IntPtr lengths, IntPtr elements, IntPtr array)
		{
			return Run(IntPtr.Zero, delegate
			{
				// The id must be plain; a ByRef bit puts it out of range. Void passes here and is
				// rejected in CreateArray.
				Check(elementType < s_types.Length, InvalidArgument);
				return CreateArray(s_types[elementType], elementType, numDimensions, lowerBounds, lengths, elements, array);
			});
		}

		public static int CDotNetCreateTypedArray2(Reflector reflector, IntPtr elementTypeName, uint numDimensions, IntPtr lowerBounds, IntPtr lengths, IntPtr elements, IntPtr array)
		{
			return Run(IntPtr.Zero, delegate
			{
				Type type = FindType(reflector == null ? null : reflector.m_assembly, Str(elementTypeName));
				// Elements of a named type are copied as object handles.
				return CreateArray(type, (uint)TypeId.Object, numDimensions, lowerBounds, lengths, elements, array);
			});
		}

		public static int CDotNetGetArrayElementType(IntPtr array, IntPtr elementType, ref Reflector elementTypeAssembly, IntPtr elementTypeName)
		{
			Reflector assembly = null;
			int status = Run(IntPtr.Zero, delegate
			{
				Type type = ToArray(array).GetType().GetElementType();
				Write(elementType, (uint)TypeId.UInt32, IdOf(type));
				if (IdOf(type) == (uint)TypeId.Object)
				{
					// A Reflector over the element type's assembly is made only when the id is
					// Object; primitive and enum elements leave it null.
					assembly = new Reflector(type.Assembly);
				}
				return elementTypeName == IntPtr.Zero ? 0 : Write(elementTypeName, (uint)TypeId.String, type.FullName);
			});
			// Assigned after Run whatever the status.
			elementTypeAssembly = assembly;
			return status;
		}

		public static int CDotNetGetArrayRank(IntPtr array, IntPtr rank)
		{
			return Run(IntPtr.Zero, delegate
			{
				return Write(rank, (uint)TypeId.Int32, ToArray(array).Rank);
			});
		}

		public static int CDotNetGetArrayLowerBound(IntPtr array, uint dimension, IntPtr lowerBound)
		{
			return Run(IntPtr.Zero, delegate
			{
				Array a = ToArray(array);
				Check(dimension < a.Rank, InvalidArgument);
				return Write(lowerBound, (uint)TypeId.Int32, a.GetLowerBound((int)dimension));
			});
		}

		public static int CDotNetGetArrayLength(IntPtr array, uint dimension, IntPtr length)
		{
			return Run(IntPtr.Zero, delegate
			{
				Array a = ToArray(array);
				Check(dimension < a.Rank, InvalidArgument);
				return Write(length, (uint)TypeId.Int32, a.GetLength((int)dimension));
			});
		}

		/// <summary>
		/// Gives the number of elements, and copies them all where a buffer is given.
		/// </summary>
		public static int CDotNetGetArrayElements(IntPtr array, uint elementType, IntPtr numElements, IntPtr elements)
		{
			return Run(IntPtr.Zero, delegate
			{
				Array a = ToArray(array);
				// The count is written first, so a call with a null buffer lets the caller size
				// one and call again.
				Write(numElements, (uint)TypeId.Int32, a.Length);
				if (elements != IntPtr.Zero)
				{
					CopyElements(a, elementType, elements, false);
				}
				return 0;
			});
		}

		public static int CDotNetSetArrayElements(IntPtr array, uint elementType, uint numElements, IntPtr elements)
		{
			return Run(IntPtr.Zero, delegate
			{
				Array a = ToArray(array);
				// The count must equal the total element count over all dimensions.
				Check(numElements == a.Length, InvalidArgument);
				CopyElements(a, elementType, elements, true);
				return 0;
			});
		}

		private static int[] Indices(Array array, uint numDimensions, IntPtr indices)
		{
			Check(numDimensions == array.Rank, InvalidArgument);
			Check(indices != IntPtr.Zero, NullPointer);
			int[] index = new int[numDimensions];
			Marshal.Copy(indices, index, 0, index.Length);
			for (int d = 0; d < index.Length; d++)
			{
				// Indices are absolute: for a dimension with lower bound 1 and length 3, valid
				// indices are 1 to 3.
				Check(index[d] >= array.GetLowerBound(d) && index[d] <= array.GetUpperBound(d), InvalidArgument);
			}
			return index;
		}

		public static int CDotNetGetArrayElement(IntPtr array, uint elementType, uint numDimensions, IntPtr indices, IntPtr element)
		{
			return Run(IntPtr.Zero, delegate
			{
				Array a = ToArray(array);
				return Write(element, elementType, a.GetValue(Indices(a, numDimensions, indices)));
			});
		}

		public static int CDotNetSetArrayElement(IntPtr array, uint elementType, uint numDimensions, IntPtr indices, IntPtr element)
		{
			return Run(IntPtr.Zero, delegate
			{
				Array a = ToArray(array);
				a.SetValue(Coerce(Read(element, elementType), a.GetType().GetElementType()), Indices(a, numDimensions, indices));
				return 0;
			});
		}
		#endregion

		#region objects, exceptions, COM and memory
		public static int CDotNetConvertValueToHandle(IntPtr value, uint typeId, IntPtr handle)
		{
			return Run(IntPtr.Zero, delegate
			{
				// Boxes a C value into a new object handle; for example an Int32 becomes a handle
				// to a boxed int, and a String a handle to a .NET string.
				return Write(handle, (uint)TypeId.Object, Read(value, typeId));
			});
		}

		public static int CDotNetConvertHandleToValue(IntPtr handle, uint typeId, IntPtr value)
		{
			return Run(IntPtr.Zero, delegate
			{
				// Write converts the object to typeId, so a boxed double read as Int32 goes
				// through Convert.ToInt32 and is rounded.
				return Write(value, typeId, ToObject(handle));
			});
		}

		public static int CDotNetObjectEquals(IntPtr object1, IntPtr object2, IntPtr equals, IntPtr exception)
		{
			return Run(exception, delegate
			{
				return Write(equals, (uint)TypeId.Bool, ToObject(object1).Equals(ToObject(object2)));
			});
		}

		public static int CDotNetObjectGetHashCode(IntPtr @object, IntPtr hashCode, IntPtr exception)
		{
			return Run(exception, delegate
			{
				return Write(hashCode, (uint)TypeId.Int32, ToObject(@object).GetHashCode());
			});
		}

		public static int CDotNetObjectToString(IntPtr @object, IntPtr objectString, IntPtr exception)
		{
			return Run(exception, delegate
			{
				return Write(objectString, (uint)TypeId.String, ToObject(@object).ToString());
			});
		}

		public static int CDotNetObjectGetType(IntPtr @object, IntPtr typeName, ref Reflector typeAssembly, IntPtr type, IntPtr exception)
		{
			Reflector assembly = null;
			int status = Run(exception, delegate
			{
				Type objectType = ToObject(@object).GetType();
				Write(typeName, (uint)TypeId.String, objectType.FullName);
				if (type != IntPtr.Zero)
				{
					Write(type, (uint)TypeId.Object, objectType);
				}
				// A new Reflector over the type's assembly is made on each call.
				assembly = new Reflector(objectType.Assembly);
				return 0;
			});
			typeAssembly = assembly;
			return status;
		}

		/// <summary>
		/// Each out pointer may be null; the inner exception comes as a new handle.
		/// </summary>
		public static int CDotNetGetExceptionInfo(IntPtr exception, IntPtr innerException, IntPtr message, IntPtr source, IntPtr stackTrace, IntPtr targetSite, IntPtr helpLink)
		{
			return Run(IntPtr.Zero, delegate
			{
				Exception e = ToObject(exception) as Exception;
				Check(e != null, InvalidArgument);
				IntPtr[] slots = {innerException, message, source, stackTrace, targetSite, helpLink};
				object[] values = {e.InnerException, e.Message, e.Source, e.StackTrace, e.TargetSite, e.HelpLink};
				for (int i = 0; i < slots.Length; i++)
				{
					if (slots[i] != IntPtr.Zero)
					{
						// Slot 0, the inner exception, becomes a new handle; the others are
						// strings, with TargetSite written through its ToString, and null values
						// give null pointers.
						Write(slots[i], (uint)(i == 0 ? TypeId.Object : TypeId.String), values[i]);
					}
				}
				return 0;
			});
		}

		public static int CDotNetGetCOMInterface(IntPtr handle, IntPtr interfacePtr)
		{
			return Run(IntPtr.Zero, delegate
			{
				object value = ToObject(handle);
				Check(interfacePtr != IntPtr.Zero, NullPointer);
				*(IntPtr*)interfacePtr = Marshal.GetIUnknownForObject(value);
				return 0;
			});
		}

		/// <summary>
		/// Gives a handle for the object behind an IUnknown pointer, which must be of the type named.
		/// </summary>
		public int CDotNetGetCOMObjectHandle(IntPtr typeName, IntPtr interfacePtr, IntPtr handle)
		{
			return Run(IntPtr.Zero, delegate
			{
				Check(interfacePtr != IntPtr.Zero, InvalidArgument);
				// The object behind the pointer must be an instance of the named type, or the call
				// gives InvalidArgument.
				object value = Marshal.GetObjectForIUnknown(interfacePtr);
				Check(FindType(m_assembly, Str(typeName)).IsInstanceOfType(value), InvalidArgument);
				return Write(handle, (uint)TypeId.Object, value);
			});
		}

		public static int CDotNetDiscardHandle(IntPtr handle)
		{
			lock (s_handles)
			{
				// The pointer leaves the registry before its GCHandle is freed, so ToObject no
				// longer resolves it.
				Check(s_handles.Remove(handle), InvalidHandle);
			}
			GCHandle.FromIntPtr(handle).Free();
			return 0;
		}

		public static IntPtr CDotNetAllocateMemory(uint size)
		{
			// Uses the same HGlobal allocator as Write's strings, so CDotNetFreeMemory frees both
			// kinds.
			return Marshal.AllocHGlobal(new IntPtr(size));
		}

		public static void CDotNetFreeMemory(IntPtr ptr)
		{
			Marshal.FreeHGlobal(ptr);
		}
		#endregion
	}
}
