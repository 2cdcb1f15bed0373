using System.Collections.Generic;

// Native types that the DllImports of Module name; only their pointers cross.
public struct _RTL_CRITICAL_SECTION
{
}

public struct HINSTANCE__
{
}

public struct IUnknown
{
}

internal partial class Module
{
	/// <summary>
	/// The stored domain handle; null, as nothing sets it, so the current domain is used.
	/// </summary>
	private static int? s_appDomain;

	private static readonly Dictionary<int, object> s_objects = new Dictionary<int, object>();
	private static int s_lastHandle;

	/// <summary>
	/// Issues a new int handle for obj, such as an assembly handle for a Reflector.
	/// </summary>
	public static int GetHashCode(object obj)
	{
		lock (s_objects)
		{
			s_objects[++s_lastHandle] = obj;
			return s_lastHandle;
		}
	}

	/// <summary>
	/// The object of a handle, or null for 0, null or an unknown handle.
	/// </summary>
	public static object GetObject(int? handle)
	{
		object obj = null;
		lock (s_objects)
		{
			if (handle != null)
			{
				s_objects.TryGetValue(handle.Value, out obj);
			}
		}
		return obj;
	}

	/// <summary>
	/// Releases a handle: 0, or -6577 when it is not known.
	/// </summary>
	public static int ReleaseHashCode(int handle)
	{
		lock (s_objects)
		{
			return s_objects.Remove(handle) ? 0 : NationalInstruments.CVI.Reflector.InvalidAssembly;
		}
	}
}
