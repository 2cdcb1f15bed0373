/*
 * Declares the OLE Automation call that wraps a bitmap handle in an IPictureDisp, with the
 * descriptor struct and interface id it takes; its private constructor keeps callers from creating
 * it.
 */
using System;
using System.Runtime.InteropServices;
using stdole;

namespace NationalInstruments.VSDesigner.DLLs
{
	/// <summary>
	/// The OLE picture functions that turn a bitmap handle into an IPictureDisp.
	/// </summary>
	sealed class Win32Dll
	{
		public const int PICTYPE_BITMAP = 1;

		public static Guid IID_IPictureDisp = new Guid("7BF80981-BF32-101A-8BBB-00AA00300CAB");

		[StructLayout(LayoutKind.Sequential)]
		public struct PICTDESC
		{
			/// <summary>
			/// Holds the struct's size in bytes, which the caller fills in before the call.
			/// </summary>
			public int cbSizeofStruct;
			public int picType;
			public IntPtr hImage;
			public IntPtr hPal;
		}

		/// <summary>
		/// With fOwn true the picture takes over the bitmap handle and frees it when released.
		/// </summary>
		[DllImport("oleaut32.dll")]
		public static extern int OleCreatePictureIndirect(ref PICTDESC pictdesc, ref Guid riid, bool fOwn, [MarshalAs(UnmanagedType.Interface)] ref IPictureDisp picture);

		private Win32Dll()
		{
		}
	}
}
