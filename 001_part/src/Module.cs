/*
 * Exposes a flat, C-callable API over the NationalInstruments.CVI.Reflector class. Each exported
 * wrapper turns its raw pointer arguments into IntPtr values. It then forwards them either to a
 * static Reflector method or to a Reflector instance looked up from an int assembly handle. Those
 * handles are made by GetHashCode on a Reflector returned from loading or type queries, mapped
 * back by GetObject, and released by ReleaseHashCode in CDotNetDiscardAssemblyHandle. The optional
 * s_appDomain handle selects the AppDomain used both for loading assemblies and for creating the
 * reflector. A non-negative status counts as success; unmanaged strings from ToUString come from
 * the same HGlobal allocator that ReleaseMemory and FreeArrayOfStrings free into.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module
{
	// uint __stdcall _DllMainCRTStartup(void *, uint DWORD, void *)
	[DllImport("KERNEL32.DLL")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe int _DllMainCRTStartup(void* p0, uint p1, void *p2) ;

	// void __stdcall Sleep(uint DWORD)
	[DllImport("KERNEL32.DLL")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern void Sleep(uint p0) ;

	// int __stdcall InterlockedExchange(int *, int)
	[DllImport("KERNEL32.DLL")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe int InterlockedExchange(int* p0, int p1) ;

	// uint __stdcall GetCurrentThreadId()
	[DllImport("KERNEL32.DLL")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern uint GetCurrentThreadId() ;

	// void __stdcall EnterCriticalSection(_RTL_CRITICAL_SECTION *)
	[DllImport("KERNEL32.DLL")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe void EnterCriticalSection(_RTL_CRITICAL_SECTION* p0) ;


	// void __stdcall LeaveCriticalSection(_RTL_CRITICAL_SECTION *)
	[DllImport("KERNEL32.DLL")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe void LeaveCriticalSection(_RTL_CRITICAL_SECTION* p0) ;

	// void __CxxUnregisterExceptionObject(void *, int)
	[DllImport("msvcrt.dll")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1) ;

	// int __CxxRegisterExceptionObject(void *, void *)
	[DllImport("msvcrt.dll")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1) ;

	// int __CxxQueryExceptionSize()
	[DllImport("msvcrt.dll")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern int __CxxQueryExceptionSize() ;

	// int __CxxDetectRethrow(void *)
	[DllImport("msvcrt.dll")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe int __CxxDetectRethrow(void* p0) ;

	// int __CxxExceptionFilter(void *, void *, int, void *)
	[DllImport("msvcrt.dll")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3) ;

	// void InitializeCriticalSection(_RTL_CRITICAL_SECTION *)
	[DllImport("KERNEL32.DLL")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe void InitializeCriticalSection(_RTL_CRITICAL_SECTION* p0) ;

	// void DeleteCriticalSection(_RTL_CRITICAL_SECTION *)
	[DllImport("KERNEL32.DLL")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0) ;


	// unsigned char * _mbsnbcpy(unsigned char * , unsigned char *, uint)
	[DllImport("msvcrt.dll")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe byte * _mbsnbcpy(byte* p0, byte* p1, uint p2) ;

	// uint strlen(const char *)
	[DllImport("msvcrt.dll")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe uint strlen(sbyte* p0) ;

	// void free(void *)
	[DllImport("msvcrt.dll")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe void free(void* p0) ;

	// void * malloc(uint)
	[DllImport("msvcrt.dll")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe void* malloc(uint p0) ;


	// HINSTANCE__ * __stdcall LoadLibraryA(const char *)
	[DllImport("KERNEL32.DLL")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe HINSTANCE__ *LoadLibraryA(sbyte* p0) ;

	// HINSTANCE__ * __stdcall GetModuleHandleA(const char *)
	[DllImport("KERNEL32.DLL")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[PreserveSig]
	public static extern unsafe HINSTANCE__ *GetModuleHandleA(sbyte* p0) ;

	/// <summary>
	/// Tells the Reflector class that the AppDomain is unloading, and never lets an exception
	/// escape. GetReflector(true) runs first so a reflector exists for the s_appDomain domain. If
	/// creating it throws, control jumps to the empty catch and OnUnloadAppDomain is skipped.
	/// </summary>
	public static void UnloadAppDomain()
	{
		// Any exception, whether from creating the reflector or from the unload notification, is
		// dropped here, so callers get no status back at all.
		try
		{
			GetReflector(true);
			NationalInstruments.CVI.Reflector.OnUnloadAppDomain();
		}
		catch (Exception)
		{
		}
	}


	/// <summary>
	/// Short form of CDotNetGetIdentifiersForRedefinition2 that passes 0 for its extra last
	/// argument. The other five arguments, including the output pointers strings, numChildren and
	/// numStrings, pass through unchanged, and the status comes back as is.
	/// </summary>
	public static unsafe int CDotNetGetIdentifiersForRedefinition(sbyte *asmName, sbyte *asmPath, sbyte ***strings, int **numChildren, int *numStrings)
	{
		return CDotNetGetIdentifiersForRedefinition2(asmName, asmPath, strings, numChildren, numStrings, 0);
	}


	/// <summary>
	/// Short form of CDotNetGenerateCode2. Every argument is forwarded in order, with null and 0u
	/// inserted after numIdentifiers as the extra pointer-and-count pair the longer variant takes.
	/// </summary>
	public static unsafe int CDotNetGenerateCode(sbyte *asmName, sbyte *asmPath, sbyte *targetPath, int addToProject, sbyte  **oldIdentifiers, sbyte  **newIdentifiers, uint numIdentifiers, sbyte  ***referencedAssemblies, sbyte  ***referencedModules, int *count, sbyte  **generatorMessage, sbyte  **errorMessage)
	{
		return CDotNetGenerateCode2(asmName, asmPath, targetPath, addToProject, oldIdentifiers, newIdentifiers, numIdentifiers, null, 0u, referencedAssemblies, referencedModules, count, generatorMessage, errorMessage);
	}


	// int CDotNetRegisterAssemblyPath(const TCHAR *name, const TCHAR *path)
	public static unsafe int CDotNetRegisterAssemblyPath( sbyte* name, sbyte* path )
	{
		// Neither string is read here; both are handed over as addresses, so a null name or path
		// reaches Reflector as IntPtr.Zero.
		IntPtr pathPtr = new IntPtr(path);
		IntPtr namePtr = new IntPtr(name);
		return NationalInstruments.CVI.Reflector.CDotNetRegisterAssemblyPath(namePtr, pathPtr);
	}

	// int LoadAssembly(const char *name, int *assembly)
	public static unsafe int CDotNetLoadAssembly(sbyte* name, int *assembly)
	{
		// Here the output pointer is required, unlike the optional assembly outputs of
		// CDotNetGetArrayElementType and CDotNetObjectGetType. A null pointer fails with
		// NullPointer before anything is written or loaded.
		if (assembly == null)
		{
			return NationalInstruments.CVI.Reflector.NullPointer;
		}
		
		*assembly = 0;


		// By this point *assembly is already 0, so every failure path below leaves the caller
		// holding 0. When s_appDomain is unset, appDomain stays null and null goes to the loader.
		AppDomain appDomain = null;
		if (s_appDomain != null)
		{
			appDomain = GetObject(s_appDomain) as AppDomain;
			if (appDomain == null)
			{
				// s_appDomain is set but GetObject did not yield an AppDomain, so loading stops
				// before Reflector is reached.
				return NationalInstruments.CVI.Reflector.InvalidDomain;
			}
		}

		// The loaded assembly comes back as a Reflector through the ref argument, not as an int,
		// and is turned into a handle below.
		NationalInstruments.CVI.Reflector reflector = null;
		IntPtr namePtr = new IntPtr(name);
		// A zero component path is passed, so only the caller's assembly name takes part in the
		// load.
		IntPtr componentPathPtr = new IntPtr(0);
		int returnValue = NationalInstruments.CVI.Reflector.CDotNetLoadAssembly(appDomain, namePtr, componentPathPtr, ref reflector);

		// The handle is written only when the status is non-negative and a reflector came back as
		// well. For example, status 0 with reflector r stores GetHashCode(r); any negative status
		// leaves *assembly at 0.
		if (returnValue >= 0 && reflector != null)
		{
			*assembly = GetHashCode(reflector);
		}

		// The Reflector status is returned unchanged, whether or not a handle was stored.
		return returnValue;
	}


	// int RegisterLicense(int assembly, const char *typeName, const char *licenseKey)
	public static unsafe int CDotNetRegisterLicense(int assembly, sbyte *typeName,  sbyte *licenseKey)
	{
		// The int handle is mapped back through GetObject. A value that does not map to a
		// Reflector fails with InvalidAssembly before either string is looked at.
		NationalInstruments.CVI.Reflector reflector = GetObject(assembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null)
		{
			return NationalInstruments.CVI.Reflector.InvalidAssembly;
		}

		IntPtr typeNamePtr = new IntPtr(typeName);
		IntPtr licenseKeyPtr = new IntPtr(licenseKey);
			
		// The instance call's status is returned unchanged.
		return reflector.CDotNetRegisterLicense(typeNamePtr, licenseKeyPtr);
	}


	// int CreateInstance(int assembly, const char *name, void *instance, uint numParameters, uint *parameterTypes, void **parameters, void **exception)
	public static unsafe int CDotNetCreateInstance(int assembly, sbyte *name, void *instance, uint numParameters, uint *parameterTypes,  void **parameters, void **exception)
	{
		// Same lookup as CDotNetRegisterLicense, also failing with InvalidAssembly. numParameters
		// is the count the caller states for parameterTypes and parameters, and nothing here
		// checks it against the arrays.
		NationalInstruments.CVI.Reflector reflector = GetObject(assembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null) 
		{
			return NationalInstruments.CVI.Reflector.InvalidAssembly;
		}

		// Each pointer becomes an IntPtr without being read; nulls pass through as IntPtr.Zero for
		// Reflector to deal with.
		IntPtr instancePtr = new IntPtr(instance);
		IntPtr namePtr = new IntPtr(name);
		IntPtr parameterTypesPtr = new IntPtr(parameterTypes);
		IntPtr parametersPtr = new IntPtr(parameters);
		IntPtr exceptionPtr = new IntPtr(exception);
		return reflector.CDotNetCreateInstance(namePtr, instancePtr, numParameters, parameterTypesPtr, parametersPtr, exceptionPtr);
	}


	// int InvokeMember(int assembly, const char *typeName, void *instance, int invokeKind, const char *name, uint numParameters, uint *parameterTypes, void **parameters, uint returnType, void *returnValue, void **exception)
	public static unsafe int CDotNetInvokeMember(int assembly, sbyte *typeName,  void *instance,  int invokeKind, sbyte *name, uint numParameters, uint *parameterTypes, void **parameters, uint returnType, void *returnValue, void **exception)
	{
		// Unlike the create methods, a handle that does not map to a Reflector fails with
		// InvalidHandle rather than InvalidAssembly. The static, generic and interface invoke
		// methods below do the same.
		NationalInstruments.CVI.Reflector reflector = GetObject(assembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null) 
		{
			return NationalInstruments.CVI.Reflector.InvalidHandle;
		}

		IntPtr typeNamePtr = new IntPtr(typeName);
		IntPtr instancePtr = new IntPtr(instance);
		IntPtr namePtr = new IntPtr(name);
		IntPtr parameterTypesPtr = new IntPtr(parameterTypes);
		IntPtr parametersPtr = new IntPtr(parameters);
		IntPtr returnValuePtr = new IntPtr(returnValue);
		IntPtr exceptionPtr = new IntPtr(exception);
		// invokeKind and returnType go over as plain values. The result and any exception are
		// written through the returnValue and exception addresses.
		return reflector.CDotNetInvokeMember(typeNamePtr, instancePtr, invokeKind, namePtr, numParameters, parameterTypesPtr, parametersPtr, returnType, returnValuePtr, exceptionPtr);
	}


	// int InvokeStaticMember(int assembly, const char *typeName, int invokeKind, const char *name, uint numParameters, uint *parameterTypes, void **parameters, uint returnType, void *returnValue, void **exception)
	public static unsafe int CDotNetInvokeStaticMember(int assembly, sbyte *typeName,  int invokeKind, sbyte *name, uint numParameters, uint *parameterTypes, void **parameters, uint returnType, void *returnValue, void **exception)
	{
		// Same as CDotNetInvokeMember but with no instance pointer; the member is reached through
		// typeName on the resolved reflector.
		NationalInstruments.CVI.Reflector reflector = GetObject(assembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null) 
		{
			return NationalInstruments.CVI.Reflector.InvalidHandle;
		}

		IntPtr typeNamePtr = new IntPtr(typeName);
		IntPtr namePtr = new IntPtr(name);
		IntPtr parameterTypesPtr = new IntPtr(parameterTypes);
		IntPtr parametersPtr = new IntPtr(parameters);
		IntPtr returnValuePtr = new IntPtr(returnValue);
		IntPtr exceptionPtr = new IntPtr(exception);
		return reflector.CDotNetInvokeStaticMember(typeNamePtr, invokeKind, namePtr, numParameters, parameterTypesPtr, parametersPtr, returnType, returnValuePtr, exceptionPtr);
	}


	// int CDotNetCreateGenericInstance(int assembly, const char *name, uint numGenericTypes, const char **genericTypes, void *instance, uint numParameters, const char **parameterTypeNames, uint *parameterTypes, void **parameters, void **exception);
	public static unsafe int CDotNetCreateGenericInstance(int assembly, sbyte *name, uint numGenericTypes, sbyte **genericTypes, void *instance, uint numParameters, sbyte **parameterTypeNames, uint *parameterTypes, void **parameters, void **exception)
	{
		// genericTypes and parameterTypeNames are arrays of C strings whose lengths the caller
		// gives in numGenericTypes and numParameters. They are forwarded with no checks, and an
		// unresolved handle fails with InvalidAssembly.
		NationalInstruments.CVI.Reflector reflector = GetObject(assembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null) 
		{
			return NationalInstruments.CVI.Reflector.InvalidAssembly;
		}

		IntPtr namePtr = new IntPtr(name);
		IntPtr genericTypesPtr = new IntPtr(genericTypes);
		IntPtr instancePtr = new IntPtr(instance);
		IntPtr parameterTypeNamesPtr = new IntPtr(parameterTypeNames);
		IntPtr parameterTypesPtr = new IntPtr(parameterTypes);
		IntPtr parametersPtr = new IntPtr(parameters);
		IntPtr exceptionPtr = new IntPtr(exception);
		return reflector.CDotNetCreateGenericInstance(namePtr, numGenericTypes, genericTypesPtr, instancePtr, numParameters, parameterTypeNamesPtr, parameterTypesPtr, parametersPtr, exceptionPtr);
	}


	// int CDotNetInvokeGenericMember(int assembly, const char *typeName, void *instance, int invokeKind, const char *name, uint numMemberGenericTypes, const char **memberGenericTypes, uint numParameters, const char **parameterTypeNames, uint *parameterTypes, void **parameters, uint *returnType, void *returnValue, void **exception);
	public static unsafe int CDotNetInvokeGenericMember(int assembly, sbyte *typeName, void *instance, int invokeKind, sbyte *name, uint numMemberGenericTypes, sbyte **memberGenericTypes, uint numParameters, sbyte **parameterTypeNames, uint *parameterTypes, void **parameters, uint *returnType, void *returnValue, void **exception)
	{
		// Here returnType is passed as an address, whereas CDotNetInvokeMember takes it as a
		// value. numMemberGenericTypes and memberGenericTypes carry the member's own type
		// arguments.
		NationalInstruments.CVI.Reflector reflector = GetObject(assembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null) 
		{
			return NationalInstruments.CVI.Reflector.InvalidHandle;
		}

		IntPtr typeNamePtr = new IntPtr(typeName);
		IntPtr instancePtr = new IntPtr(instance);
		IntPtr namePtr = new IntPtr(name);
		IntPtr memberGenericTypesPtr = new IntPtr(memberGenericTypes);
		IntPtr parameterTypeNamesPtr = new IntPtr(parameterTypeNames);
		IntPtr parameterTypesPtr = new IntPtr(parameterTypes);
		IntPtr parametersPtr = new IntPtr(parameters);
		IntPtr returnTypePtr = new IntPtr(returnType);
		IntPtr returnValuePtr = new IntPtr(returnValue);
		IntPtr exceptionPtr = new IntPtr(exception);
		return reflector.CDotNetInvokeGenericMember(typeNamePtr, instancePtr, invokeKind, namePtr, numMemberGenericTypes, memberGenericTypesPtr, numParameters, parameterTypeNamesPtr, parameterTypesPtr, parametersPtr, returnTypePtr, returnValuePtr, exceptionPtr);

	}


	// int CDotNetInvokeGenericStaticMember(int assembly, const char *typeName, uint numGenericTypes, const char **genericTypes, int invokeKind, const char *name, uint numMemberGenericTypes, const char **memberGenericTypes, uint numParameters, const char **parameterTypeNames, uint *parameterTypes, void **parameters, uint *returnType, void *returnValue, void **exception);
	public static unsafe int CDotNetInvokeGenericStaticMember(int assembly, sbyte *typeName, uint numGenericTypes, sbyte **genericTypes, int invokeKind, sbyte *name, uint numMemberGenericTypes, sbyte **memberGenericTypes, uint numParameters, sbyte **parameterTypeNames, uint *parameterTypes, void **parameters, uint *returnType, void *returnValue, void **exception)
	{
		// Carries two sets of type arguments: numGenericTypes with genericTypes for the type named
		// by typeName, and numMemberGenericTypes with memberGenericTypes for the member. There is
		// no instance pointer.
		NationalInstruments.CVI.Reflector reflector = GetObject(assembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null) 
		{
			return NationalInstruments.CVI.Reflector.InvalidHandle;
		}

		IntPtr typeNamePtr = new IntPtr(typeName);
		IntPtr genericTypesPtr = new IntPtr(genericTypes);
		IntPtr namePtr = new IntPtr(name);
		IntPtr memberGenericTypesPtr = new IntPtr(memberGenericTypes);
		IntPtr parameterTypeNamesPtr = new IntPtr(parameterTypeNames);
		IntPtr parameterTypesPtr = new IntPtr(parameterTypes);
		IntPtr parametersPtr = new IntPtr(parameters);
		IntPtr returnTypePtr = new IntPtr(returnType);
		IntPtr returnValuePtr = new IntPtr(returnValue);
		IntPtr exceptionPtr = new IntPtr(exception);
		return reflector.CDotNetInvokeGenericStaticMember(typeNamePtr, numGenericTypes, genericTypesPtr, invokeKind, namePtr, numMemberGenericTypes, memberGenericTypesPtr, numParameters, parameterTypeNamesPtr, parameterTypesPtr, parametersPtr, returnTypePtr, returnValuePtr, exceptionPtr);

	}



	// int CDotNetInvokeGenericInterfaceMember(int assembly, const char *typeName, uint numGenericTypes, const char **genericTypes, void *instance, int invokeKind, const char *name, uint numMemberGenericTypes, const char **memberGenericTypes, uint numParameters, const char **parameterTypeNames, uint *parameterTypes, void **parameters, uint *returnType, void *returnValue, void **exception);
	public static unsafe int CDotNetInvokeGenericInterfaceMember(int assembly, sbyte *typeName, uint numGenericTypes, sbyte **genericTypes, void *instance, int invokeKind, sbyte *name, uint numMemberGenericTypes, sbyte **memberGenericTypes, uint numParameters, sbyte **parameterTypeNames, uint *parameterTypes, void **parameters, uint *returnType, void *returnValue, void **exception)
	{
		// Combines both type-argument sets of CDotNetInvokeGenericStaticMember with an instance
		// pointer, passed in the same position as in this method's signature.
		NationalInstruments.CVI.Reflector reflector = GetObject(assembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null) 
		{
			return NationalInstruments.CVI.Reflector.InvalidHandle;
		}

		IntPtr typeNamePtr = new IntPtr(typeName);
		IntPtr genericTypesPtr = new IntPtr(genericTypes);
		IntPtr instancePtr = new IntPtr(instance);
		IntPtr namePtr = new IntPtr(name);
		IntPtr memberGenericTypesPtr = new IntPtr(memberGenericTypes);
		IntPtr parameterTypeNamesPtr = new IntPtr(parameterTypeNames);
		IntPtr parameterTypesPtr = new IntPtr(parameterTypes);
		IntPtr parametersPtr = new IntPtr(parameters);
		IntPtr returnTypePtr = new IntPtr(returnType);
		IntPtr returnValuePtr = new IntPtr(returnValue);
		IntPtr exceptionPtr = new IntPtr(exception);
		return reflector.CDotNetInvokeGenericInterfaceMember(typeNamePtr, numGenericTypes, genericTypesPtr, instancePtr, invokeKind, namePtr, numMemberGenericTypes, memberGenericTypesPtr, numParameters, parameterTypeNamesPtr, parameterTypesPtr, parametersPtr, returnTypePtr, returnValuePtr, exceptionPtr);
	}


	// int CreateArray(uint elementType, uint numDimensions, int *lowerBounds, int *lengths, void *elements, void **array)
	public static unsafe int CDotNetCreateArray( uint elementType,  uint numDimensions, int *lowerBounds, int *lengths, void *elements, void **array)
	{
		// Needs no assembly handle, because elementType is a numeric type code and the static
		// Reflector method builds the array. lowerBounds and lengths go over as addresses together
		// with numDimensions, and the new array is written through array.
		IntPtr lowerBoundsPtr = new IntPtr(lowerBounds);
		IntPtr lengthsPtr = new IntPtr(lengths);
		IntPtr elementsPtr = new IntPtr(elements);
		IntPtr arrayPtr = new IntPtr(array);
		return NationalInstruments.CVI.Reflector.CDotNetCreateArray(elementType, numDimensions, lowerBoundsPtr, lengthsPtr, elementsPtr, arrayPtr);
	}


	// int CDotNetCreateTypedArray(int elementTypeAssembly, const char *elementTypeName, uint numDimensions, int *lowerBounds, int *lengths, void *elements, void **array)
	public static unsafe int CDotNetCreateTypedArray(int elementTypeAssembly, sbyte *elementTypeName, uint numDimensions, int *lowerBounds, int *lengths, void *elements, void **array)
	{
		// No null check follows this lookup. When elementTypeAssembly does not map to a Reflector,
		// null goes to the static CDotNetCreateTypedArray2, which decides the outcome.
		NationalInstruments.CVI.Reflector reflector = GetObject(elementTypeAssembly) as NationalInstruments.CVI.Reflector;
		IntPtr lowerBoundsPtr = new IntPtr(lowerBounds);
		IntPtr lengthsPtr = new IntPtr(lengths);
		IntPtr elementsPtr = new IntPtr(elements);
		IntPtr arrayPtr = new IntPtr(array);
		IntPtr elementTypeNamePtr = new IntPtr(elementTypeName);
		return NationalInstruments.CVI.Reflector.CDotNetCreateTypedArray2(reflector, elementTypeNamePtr, numDimensions, lowerBoundsPtr, lengthsPtr, elementsPtr, arrayPtr);
	}


	// int CDotNetGetArrayElementType(void *array, uint *elementType, int *assembly, const char **elementTypeName)
	public static unsafe int CDotNetGetArrayElementType(void *array, uint *elementType, int *assembly, sbyte **elementTypeName)
	{
		// The assembly output is optional here. When given, it is cleared first so that a failed
		// call leaves 0.
		if (assembly != null)
		{
			*assembly = 0;
		}

		// The element type's reflector comes back by ref and is turned into an int handle below.
		NationalInstruments.CVI.Reflector elementTypeAssembly = null;
		IntPtr arrayPtr = new IntPtr(array);
		IntPtr elementTypePtr = new IntPtr(elementType);
		IntPtr elementTypeNamePtr = new IntPtr(elementTypeName);
		int returnValue = NationalInstruments.CVI.Reflector.CDotNetGetArrayElementType(arrayPtr, elementTypePtr, ref elementTypeAssembly, elementTypeNamePtr);

		// The handle is written only on success, and only when there is both a pointer to write
		// into and a reflector to convert. A successful call that yields no reflector leaves
		// *assembly at 0.
		if (returnValue >= 0 && assembly != null && elementTypeAssembly != null)
		{
			*assembly = GetHashCode(elementTypeAssembly);
		}

		return returnValue;
	}



	// int CDotNetGetArrayNumDimensions(void *array, int *numDimensions)
	public static unsafe int CDotNetGetArrayNumDimensions(void *array, int *numDimensions)
	{
		// The number of dimensions comes from Reflector's CDotNetGetArrayRank and is written
		// through numDimensions.
		IntPtr arrayPtr = new IntPtr(array);
		IntPtr numDimensionsPtr = new IntPtr(numDimensions);
		return NationalInstruments.CVI.Reflector.CDotNetGetArrayRank(arrayPtr, numDimensionsPtr);
	}


	// int CDotNetGetArrayLowerBound(void *array, uint dimension, int *lowerBound)
	public static unsafe int CDotNetGetArrayLowerBound(void *array,  uint dimension, int *lowerBound)
	{
		// dimension goes over unchanged as a uint, and the bound is written through lowerBound.
		IntPtr arrayPtr = new IntPtr(array);
		IntPtr lowerBoundPtr = new IntPtr(lowerBound);
		return NationalInstruments.CVI.Reflector.CDotNetGetArrayLowerBound(arrayPtr, dimension, lowerBoundPtr);
	}

	// int CDotNetGetArrayLength(void *array, uint dimension, int *length)
	public static unsafe int CDotNetGetArrayLength(void *array, uint dimension, int *length)
	{
		// A uint above int.MaxValue has no matching non-negative int, so it is turned away before
		// Reflector is called. For example, 2147483648 returns InvalidArgument, while 2147483647
		// passes through.
		if (dimension > int.MaxValue)
		{
			return NationalInstruments.CVI.Reflector.InvalidArgument;
		}

		IntPtr arrayPtr = new IntPtr(array);
		IntPtr lengthPtr = new IntPtr(length);
		return NationalInstruments.CVI.Reflector.CDotNetGetArrayLength(arrayPtr, dimension, lengthPtr);
	}


	// int CDotNetGetArrayElements(void *array, uint elementType, int *numElements, void *elements)
	public static unsafe int CDotNetGetArrayElements(void *array,  uint elementType, int *numElements, void *elements)
	{
		// numElements is passed as an address here, whereas CDotNetSetArrayElements below takes
		// its count by value.
		IntPtr arrayPtr = new IntPtr(array);
		IntPtr numElementsPtr = new IntPtr(numElements);
		IntPtr elementsPtr = new IntPtr(elements);
		return NationalInstruments.CVI.Reflector.CDotNetGetArrayElements(arrayPtr, elementType, numElementsPtr, elementsPtr);
	}


	// int CDotNetSetArrayElements(void *array, uint elementType, uint numElements, void *elements)
	public static unsafe  int CDotNetSetArrayElements(void *array,  uint elementType, uint numElements, void *elements)
	{
		// The caller's buffer and count go to Reflector as given; nothing here checks numElements
		// against the array's size.
		IntPtr arrayPtr = new IntPtr(array);
		IntPtr elementsPtr = new IntPtr(elements);
		return NationalInstruments.CVI.Reflector.CDotNetSetArrayElements(arrayPtr, elementType, numElements, elementsPtr);
	}


	// int CDotNetGetArrayElement(void *array, uint elementType, uint numDimensions, int *indices, void *element)
	public static unsafe  int CDotNetGetArrayElement(void *array,  uint elementType, uint numDimensions, int *indices, void *element)
	{
		// indices is passed with numDimensions as its stated length, and the value is written
		// through element.
		IntPtr arrayPtr = new IntPtr(array);
		IntPtr indicesPtr = new IntPtr(indices);
		IntPtr elementPtr = new IntPtr(element);
		return NationalInstruments.CVI.Reflector.CDotNetGetArrayElement(arrayPtr, elementType, numDimensions, indicesPtr, elementPtr);
	}


	// int CDotNetSetArrayElement(void *array, uint elementType, uint numDimensions, int *indices, void *element)
	public static unsafe  int CDotNetSetArrayElement(void *array,  uint elementType, uint numDimensions, int *indices, void *element )
	{
		// Same argument shape as CDotNetGetArrayElement, with element supplying the value to
		// store.
		IntPtr arrayPtr = new IntPtr(array);
		IntPtr indicesPtr = new IntPtr(indices);
		IntPtr elementPtr = new IntPtr(element);
		return NationalInstruments.CVI.Reflector.CDotNetSetArrayElement(arrayPtr, elementType, numDimensions, indicesPtr, elementPtr);
	}


	// int CDotNetConvertValueToHandle(void *value, uint typeId, void **handle)
	public static unsafe int CDotNetConvertValueToHandle(void *value, uint typeId, void **handle)
	{
		// A static conversion that needs no assembly handle. typeId is passed alongside value, and
		// the new handle is written through handle; CDotNetConvertHandleToValue below takes the
		// same three kinds of argument the other way round.
		IntPtr valuePtr = new IntPtr(value);
		IntPtr handlePtr = new IntPtr(handle);
		return NationalInstruments.CVI.Reflector.CDotNetConvertValueToHandle(valuePtr, typeId, handlePtr);
	}


	// int CDotNetConvertHandleToValue(void *handle, uint typeId, void *value)
	public static unsafe int CDotNetConvertHandleToValue(void *handle,  uint typeId, void *value)
	{
		IntPtr handlePtr = new IntPtr(handle);
		IntPtr valuePtr = new IntPtr(value);
		return NationalInstruments.CVI.Reflector.CDotNetConvertHandleToValue(handlePtr, typeId, valuePtr);
	}


	// int CDotNetGetCOMObjectHandle(int comInteropAssembly, const char *typeName, IUnknown *interfacePtr, void *handle)
	public static unsafe int CDotNetGetCOMObjectHandle(int comInteropAssembly, sbyte *typeName, IUnknown *interfacePtr, void *handle)
	{
		// comInteropAssembly is mapped through GetObject like any other assembly handle. If it
		// does not map to a Reflector, the call fails with InvalidHandle.
		NationalInstruments.CVI.Reflector reflector = GetObject(comInteropAssembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null)
		{
			return NationalInstruments.CVI.Reflector.InvalidHandle;
		}

		IntPtr typeNamePtr = new IntPtr(typeName);
		IntPtr interfacePtrPtr = new IntPtr(interfacePtr);
		IntPtr handlePtr = new IntPtr(handle);
		return reflector.CDotNetGetCOMObjectHandle(typeNamePtr, interfacePtrPtr, handlePtr);
	}


	// int CDotNetGetCOMInterface(void *handle, IUnknown **interfacePtr)
	public static unsafe int CDotNetGetCOMInterface(void *handle, IUnknown **interfacePtr)
	{
		// Works from an object handle alone, so no assembly lookup happens; the interface pointer
		// is written through interfacePtr.
		IntPtr handlePtr = new IntPtr(handle);
		IntPtr interfacePtrPtr = new IntPtr(interfacePtr);
		return NationalInstruments.CVI.Reflector.CDotNetGetCOMInterface(handlePtr, interfacePtrPtr);
	}


	// int CDotNetGetEnumType(void *handle, uint *typeId)
	public static unsafe int CDotNetGetEnumType(void *handle, uint *typeId)
	{
		// Both enum queries take only an object handle and write their result through the second
		// pointer.
		IntPtr handlePtr = new IntPtr(handle);
		IntPtr typeIdPtr = new IntPtr(typeId);
		return NationalInstruments.CVI.Reflector.CDotNetGetEnumType(handlePtr, typeIdPtr);
	}


	// int CDotNetGetEnumValue(void *handle, void *value)
	public static unsafe int CDotNetGetEnumValue(void *handle, void *value)
	{
		IntPtr handlePtr = new IntPtr(handle);
		IntPtr valuePtr = new IntPtr(value);
		return NationalInstruments.CVI.Reflector.CDotNetGetEnumValue(handlePtr, valuePtr);
	}

	// int CDotNetGetTypeFromName(int typeAssembly, const char *typeName, uint *typeId, void **type)
	public static unsafe int CDotNetGetTypeFromName(int typeAssembly, sbyte *typeName, uint *typeId, void **type)
	{
		// Unlike most methods here, a handle that does not resolve is not an error. The lookup
		// falls back to the static CDotNetGetTypeFromName2, which takes only the name and output
		// pointers.
		NationalInstruments.CVI.Reflector reflector = GetObject(typeAssembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null)
		{
			IntPtr typeNamePtr = new IntPtr(typeName);
			IntPtr typeIdPtr = new IntPtr(typeId);
			IntPtr typePtr = new IntPtr(type);
			return NationalInstruments.CVI.Reflector.CDotNetGetTypeFromName2(typeNamePtr, typeIdPtr, typePtr);
		}
		else
		{
			IntPtr typeNamePtr = new IntPtr(typeName);
			IntPtr typeIdPtr = new IntPtr(typeId);
			IntPtr typePtr = new IntPtr(type);
			return reflector.CDotNetGetTypeFromName(typeNamePtr, typeIdPtr, typePtr);
		}

	}


	// int CDotNetGetNumberOfGenericTypeParameters(void *instance, const char *typeName, int *numGenericParameters)
	public static unsafe int CDotNetGetNumberOfGenericTypeParameters(void *instance, sbyte *typeName, int *numGenericParameters)
	{
		// instance and typeName are both forwarded as given, and the count is written through
		// numGenericParameters.
		IntPtr instancePtr = new IntPtr(instance);
		IntPtr typeNamePtr = new IntPtr(typeName);
		IntPtr numGenericParametersPtr = new IntPtr(numGenericParameters);
		return NationalInstruments.CVI.Reflector.CDotNetGetNumberOfGenericTypeParameters(instancePtr, typeNamePtr, numGenericParametersPtr);
	}


	// int CDotNetGetGenericTypeParameter(void *instance, const char *typeName, uint index, const char **parameter)
	public static unsafe int CDotNetGetGenericTypeParameter(void *instance, sbyte *typeName,  uint index, sbyte **parameter)
	{
		// index is forwarded without a range check; the parameter string pointer is written
		// through parameter.
		IntPtr instancePtr = new IntPtr(instance);
		IntPtr typeNamePtr = new IntPtr(typeName);
		IntPtr parameterPtr = new IntPtr(parameter);
		return NationalInstruments.CVI.Reflector.CDotNetGetGenericTypeParameter(instancePtr, typeNamePtr, index, parameterPtr);
	}


	// int CDotNetGetEnumTypeFromName(int typeAssembly, const char *typeName, uint *typeId)
	public static unsafe int CDotNetGetEnumTypeFromName(int typeAssembly, sbyte *typeName, uint *typeId)
	{
		// Same fallback as CDotNetGetTypeFromName: a handle that does not resolve routes to the
		// static CDotNetGetEnumTypeFromName2.
		NationalInstruments.CVI.Reflector reflector = GetObject(typeAssembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null)
		{
			IntPtr typeNamePtr = new IntPtr(typeName);
			IntPtr typeIdPtr = new IntPtr(typeId);
			return NationalInstruments.CVI.Reflector.CDotNetGetEnumTypeFromName2(typeNamePtr, typeIdPtr);
		}
		else
		{
			IntPtr typeNamePtr = new IntPtr(typeName);
			IntPtr typeIdPtr = new IntPtr(typeId);
			return reflector.CDotNetGetEnumTypeFromName(typeNamePtr, typeIdPtr);
		}

	}


	// int CDotNetGetExceptionInfo(void *exception, void **innerException, const char **message, const char **source, const char **stackTrace, const char **targetSite, const char **helpLink)
	public static unsafe int CDotNetGetExceptionInfo (void *exception, void **innerException, sbyte **message, sbyte **source, sbyte **stackTrace, sbyte **targetSite, sbyte **helpLink)
	{
		// Each output is the address of a slot for Reflector to fill; the five string outputs are
		// addresses of char pointers.
		IntPtr exceptionPtr = new IntPtr(exception);
		IntPtr innerExceptionPtr = new IntPtr(innerException);
		IntPtr messagePtr = new IntPtr(message);
		IntPtr sourcePtr = new IntPtr(source);
		IntPtr stackTracePtr = new IntPtr(stackTrace);
		IntPtr targetSitePtr = new IntPtr(targetSite);
		IntPtr helpLinkPtr = new IntPtr(helpLink);
		return NationalInstruments.CVI.Reflector.CDotNetGetExceptionInfo(exceptionPtr, innerExceptionPtr, messagePtr, sourcePtr, stackTracePtr, targetSitePtr, helpLinkPtr);
	}


	// int CDotNetObjectEquals(void *object1, void *object2, int *equals, void **exception)
	public static unsafe int CDotNetObjectEquals(void *object1, void *object2, int *equals, void **exception)
	{
		// A static call on two object handles; the result goes through equals, with the exception
		// address passed alongside.
		IntPtr object1Ptr = new IntPtr(object1);
		IntPtr object2Ptr = new IntPtr(object2);
		IntPtr equalsPtr = new IntPtr(equals);
		IntPtr exceptionPtr = new IntPtr(exception);
		return NationalInstruments.CVI.Reflector.CDotNetObjectEquals(object1Ptr, object2Ptr, equalsPtr, exceptionPtr);
	}


	// int CDotNetObjectGetHashCode(void *object, int *hashCode, void **exception);
	public static unsafe int CDotNetObjectGetHashCode(void *@object, int *hashCode, void **exception)
	{
		IntPtr objectPtr = new IntPtr(@object);
		IntPtr hashCodePtr = new IntPtr(hashCode);
		IntPtr exceptionPtr = new IntPtr(exception);
		return NationalInstruments.CVI.Reflector.CDotNetObjectGetHashCode(objectPtr, hashCodePtr, exceptionPtr);
	}


	// int CDotNetObjectGetType(void *object, char **typeName, int *assembly, void **type, void **exception)
	public static unsafe int CDotNetObjectGetType(void *@object, sbyte **typeName, int *assembly, void **type, void **exception)
	{
		// Same optional-output pattern as CDotNetGetArrayElementType. assembly is cleared when
		// given and is set only on success with a non-null reflector.
		if (assembly != null)
		{
			*assembly = 0;
		}

		NationalInstruments.CVI.Reflector typeAssembly = null;
		IntPtr objectPtr = new IntPtr(@object);
		IntPtr typeNamePtr = new IntPtr(typeName);
		IntPtr typePtr = new IntPtr(type);
		IntPtr exceptionPtr = new IntPtr(exception);
		int returnValue = NationalInstruments.CVI.Reflector.CDotNetObjectGetType(objectPtr, typeNamePtr, ref typeAssembly, typePtr, exceptionPtr);

		if (returnValue >= 0 && assembly != null && typeAssembly != null)
		{
			*assembly = GetHashCode(typeAssembly);
		}

		return returnValue;
	}


	// int CDotNetObjectToString(void *object, const char **objectString, void **exception)
	public static unsafe int CDotNetObjectToString(void *@object, sbyte **objectString, void **exception)
	{
		IntPtr objectPtr = new IntPtr(@object);
		IntPtr objectStringPtr = new IntPtr(objectString);
		IntPtr exceptionPtr = new IntPtr(exception);
		return NationalInstruments.CVI.Reflector.CDotNetObjectToString(objectPtr, objectStringPtr, exceptionPtr);
	}


	// int CDotNetMakeQualifiedTypeName(int assembly, const char *typeName, const char *qualifier, const char **qualifiedTypeName)
	public static unsafe int CDotNetMakeQualifiedTypeName(int assembly, sbyte *typeName, sbyte *qualifier, sbyte **qualifiedTypeName)
	{
		// Like the create methods, an unresolved handle fails with InvalidAssembly. The resulting
		// string pointer is written through qualifiedTypeName.
		NationalInstruments.CVI.Reflector reflector = GetObject(assembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null)
		{
			return NationalInstruments.CVI.Reflector.InvalidAssembly;
		}

		IntPtr typeNamePtr = new IntPtr(typeName);
		IntPtr qualifierPtr = new IntPtr(qualifier);
		IntPtr qualifiedTypeNamePtr = new IntPtr(qualifiedTypeName);
		return reflector.CDotNetMakeQualifiedTypeName(typeNamePtr, qualifierPtr, qualifiedTypeNamePtr);
	}


	// int CDotNetMakeClosedGenericTypeName(int assembly, const char *typeName, uint numTypeArguments, const char **typeArguments, const char **closedTypeName)
	public static unsafe int CDotNetMakeClosedGenericTypeName(int assembly, sbyte *typeName, uint numTypeArguments, sbyte **typeArguments, sbyte **closedTypeName)
	{
		// typeArguments holds numTypeArguments C strings; the count and the array go to the
		// reflector without checks.
		NationalInstruments.CVI.Reflector reflector = GetObject(assembly) as NationalInstruments.CVI.Reflector;
		if (reflector == null)
		{
			return NationalInstruments.CVI.Reflector.InvalidAssembly;
		}

		IntPtr typeNamePtr = new IntPtr(typeName);
		IntPtr typeArgumentsPtr = new IntPtr(typeArguments);
		IntPtr closedTypeNamePtr = new IntPtr(closedTypeName);
		return reflector.CDotNetMakeClosedGenericTypeName(typeNamePtr, numTypeArguments, typeArgumentsPtr, closedTypeNamePtr);
	}


	// int CDotNetDiscardHandle(void *handle)
	public static unsafe int CDotNetDiscardHandle(void *handle)
	{
		// Make sure that the whole process doesn't crash if an exception occurs
		try
		{
			IntPtr handlePtr = new IntPtr(handle);
			return NationalInstruments.CVI.Reflector.CDotNetDiscardHandle(handlePtr);
		}
		catch(Exception)
		{
		}

		// Reached only when the Reflector call threw, so any exception is reported as
		// InvalidHandle.
		return NationalInstruments.CVI.Reflector.InvalidHandle;
	}


	// int CDotNetDiscardAssemblyHandle(int assemblyHandle)
	public static unsafe int CDotNetDiscardAssemblyHandle(int assemblyHandle)
	{
		// Assembly handles are released here rather than in Reflector. The status comes straight
		// from ReleaseHashCode, which pairs with the GetHashCode calls that made the handle.
		return ReleaseHashCode(assemblyHandle);
	}

	// void* CDotNetAllocateMemory(uint size);
	public static unsafe void *CDotNetAllocateMemory(uint size)
	{
		// The address comes back from Reflector as an IntPtr and is returned as a raw pointer. It
		// should be released with CDotNetFreeMemory, which passes it back to Reflector.
		IntPtr ptr = NationalInstruments.CVI.Reflector.CDotNetAllocateMemory(size);
		return ptr.ToPointer();
	}


	// void CDotNetFreeMemory(void *ptr);
	public static unsafe void CDotNetFreeMemory(void *ptr)
	{
		IntPtr ptrPtr = new IntPtr(ptr);
		NationalInstruments.CVI.Reflector.CDotNetFreeMemory(ptrPtr);
	}

	/// <summary>
	/// Creates a reflector for whatever GetObject returns for s_appDomain, cast with as, so
	/// anything that is not an AppDomain becomes null. throwException is marshalled as a one-byte
	/// bool.
	/// </summary>
	public static unsafe NationalInstruments.CVI.Reflector GetReflector([MarshalAs(UnmanagedType.U1)] bool throwException)
	{
		NationalInstruments.CVI.Reflector reflector;
		try
		{
			reflector = NationalInstruments.CVI.Reflector.CreateReflector(GetObject(s_appDomain) as AppDomain);
		}
		catch (Exception)
		{
			if (throwException)
			{
				// A bare throw rethrows the original exception, so a caller passing true, as
				// UnloadAppDomain does, receives it unchanged.
				throw;
			}
			// With throwException false, any failure to create the reflector is reported as null
			// instead.
			reflector = null;
		}
		return reflector;
	}

	/// <summary>
	/// Copies str into unmanaged memory as a null-terminated ANSI string. The caller owns that
	/// block and must release it with Marshal.FreeHGlobal, which is what ReleaseMemory and
	/// FreeArrayOfStrings call. A null string gives a null pointer and allocates nothing.
	/// </summary>
	public static unsafe sbyte * ToUString(string str)
	{
		if (str == null)
		{
			return null;
		}

		IntPtr stringPointer = Marshal.StringToHGlobalAnsi(str);
		return (sbyte *)stringPointer.ToPointer();
	}

	/// <summary>
	/// Copies a null-terminated ANSI string into a managed string; a null pointer gives null. The
	/// native memory is left untouched and is not freed here.
	/// </summary>
	public static unsafe string ToCSharpString(sbyte * cStr)
	{
		IntPtr ptr = new IntPtr(cStr);
		return Marshal.PtrToStringAnsi(ptr);
	}

	/// <summary>
	/// Takes the address of a pointer slot, frees the one HGlobal block that slot points to, and
	/// clears the slot. A null address or an already-zero slot does nothing, so a repeated call is
	/// harmless.
	/// </summary>
	public static unsafe void FreeArrayOfStrings(void *arrayPtr)
	{
		if (arrayPtr != null)
		{
			// The slot is read and cleared as a whole pointer, so addresses above 4 GB are kept.
			IntPtr ptr = *((IntPtr*)arrayPtr);
			if (ptr != IntPtr.Zero)
			{
				// The slot is zeroed right after freeing so that a second call sees IntPtr.Zero
				// instead of freeing the same block again.
				Marshal.FreeHGlobal(ptr);
				*((IntPtr*) arrayPtr) = IntPtr.Zero;
			}
		}
	}

	/// <summary>
	/// Same steps as FreeArrayOfStrings on one pointer slot: free the HGlobal block stored at
	/// ptrPtr and zero the slot. Only memory from an HGlobal allocation, such as a ToUString
	/// result, may be passed here.
	/// </summary>
	public static unsafe void ReleaseMemory (void *ptrPtr)
	{
		if (ptrPtr != null)
		{
			// The stored pointer is read as a whole pointer, the same way FreeArrayOfStrings reads
			// its slot.
			IntPtr ptr = *((IntPtr*) ptrPtr);
			if (ptr != IntPtr.Zero)
			{
				// Clearing the slot after FreeHGlobal makes a repeat call stop at the zero check.
				Marshal.FreeHGlobal(ptr);
				*((IntPtr*) ptrPtr) = IntPtr.Zero;
			}
		}
	}

}
