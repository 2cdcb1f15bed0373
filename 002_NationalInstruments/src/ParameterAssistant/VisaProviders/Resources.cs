/*
 * Looks up localized strings and bitmaps for the VISA providers from resources embedded in this
 * assembly. One ResourceManager is created on first use and kept in a static field. Every lookup
 * loads it first, so callers need no setup call. The nested Strings classes expose one property
 * per key, and each reads through GetString, which throws when a key is missing.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Resources;
using stdole;
using NationalInstruments.VSDesigner;
using NationalInstruments.VSDesigner.DLLs;
using NationalInstruments.VSDesigner.ErrorHandling;

namespace NationalInstruments.ParameterAssistant.VisaProviders
{
	sealed class Resources
	{
		private Resources()
		{
		}
		
		/// <summary>
		/// True once LoadResourceManager has set _rm; nothing in this class resets it to null.
		/// </summary>
		static public bool IsLoaded
		{
			get
			{
				return (_rm != null);
			}
		}
		
		public static void LoadResourceManager()
		{
			if (!IsLoaded)
			{
				// The base name is the full type name,
				// NationalInstruments.ParameterAssistant.VisaProviders.Resources, so the embedded
				// resource file must carry that name for lookups to succeed.
				_rm = new ResourceManager(typeof(Resources).ToString(), typeof(Resources).Assembly);
			}
		}
		
		static private string GetString(string resource)
		{
			LoadResourceManager();

			// ResourceManager.GetString returns null when the key is absent for the current UI
			// culture and its fallbacks. That case becomes an exception naming the key, so callers
			// never receive a null string.
			string str = _rm.GetString(resource);
			if (str == null)
			{
				throw new MStudioException("String resource not found!", resource);
			}
			
			return str;
		}

		static private IPictureDisp GetBitmap(string resource)
		{
			LoadResourceManager();
			
			object obj = _rm.GetObject(resource);
			if (obj == null)
			{
				throw new MStudioException("Bitmap resource not found!", resource); 
			}
				
			Bitmap b = obj as Bitmap;
				
			IntPtr hBitmap = b.GetHbitmap();
			// GetHbitmap made its own copy, so the Bitmap that the resource manager created for
			// this call is freed now.
			b.Dispose();
			// A zero handle means no GDI bitmap was made; Win32Exception with no argument takes
			// the last Win32 error code.
			if (hBitmap == IntPtr.Zero)
			{
				throw new Win32Exception();
			}

			Win32Dll.PICTDESC pictdesc = new Win32Dll.PICTDESC();
			pictdesc.cbSizeofStruct = 20;
			pictdesc.picType = Win32Dll.PICTYPE_BITMAP;
			pictdesc.hImage = hBitmap;
			
			IPictureDisp bitmap = null;
			// Passing true gives the picture ownership of hBitmap, so it frees the handle when
			// released and this method never deletes it.
			int hr = Win32Dll.OleCreatePictureIndirect(ref pictdesc, ref Win32Dll.IID_IPictureDisp, true, ref bitmap);
			// A negative HRESULT means failure, and the exception keeps that code.
			if (hr < 0)
			{
				throw new Win32Exception(hr);
			}
			
			return bitmap;
		}
		
		static private ResourceManager _rm = null;
		
		internal sealed class Strings
		{
			private Strings(){}

			internal static string Category
			{
				get
				{
					// Keys are Category, <Bus>Provider_Name and <Bus>Provider_Description; every
					// property access repeats the lookup, with no caching in these classes.
					return Resources.GetString("Category");
				}
			}
			
			internal sealed class VisaProvider 
			{ 
				private VisaProvider(){} 
				public static string Description
				{
					get
					{
						return Resources.GetString("VisaProvider_Description");
					}
				}

				public static string Name
				{
					get
					{
						return Resources.GetString("VisaProvider_Name");
					}
				}
			}
			
			internal sealed class FirewireProvider 
			{ 
				private FirewireProvider(){} 
				public static string Description
				{
					get
					{
						return Resources.GetString("FirewireProvider_Description");
					}
				}

				public static string Name
				{
					get
					{
						return Resources.GetString("FirewireProvider_Name");
					}
				}
			}

			internal sealed class GpibProvider 
			{ 
				private GpibProvider(){} 
				public static string Description
				{
					get
					{
						return Resources.GetString("GpibProvider_Description");
					}
				}

				public static string Name
				{
					get
					{
						return Resources.GetString("GpibProvider_Name");
					}
				}
			}
			
			internal sealed class VxiProvider 
			{ 
				private VxiProvider() {} 
				public static string Description
				{
					get
					{
						return Resources.GetString("VxiProvider_Description");
					}
				}

				public static string Name
				{
					get
					{
						return Resources.GetString("VxiProvider_Name");
					}
				}
			}

			internal sealed class PxiProvider 
			{ 
				private PxiProvider() {} 
				public static string Description
				{
					get
					{
						return Resources.GetString("PxiProvider_Description");
					}
				}

				public static string Name
				{
					get
					{
						return Resources.GetString("PxiProvider_Name");
					}
				}
			}

			internal sealed class AsrlProvider 
			{ 
				private AsrlProvider() {} 
				public static string Description
				{
					get
					{
						return Resources.GetString("AsrlProvider_Description");
					}
				}

				public static string Name
				{
					get
					{
						return Resources.GetString("AsrlProvider_Name");
					}
				}
			}

			internal sealed class UsbProvider 
			{ 
				private UsbProvider() {} 
				public static string Description
				{
					get
					{
						return Resources.GetString("UsbProvider_Description");
					}
				}

				public static string Name
				{
					get
					{
						return Resources.GetString("UsbProvider_Name");
					}
				}
			}
		}	
	}
}
