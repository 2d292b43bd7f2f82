using System;
using System.Runtime.InteropServices;
using System.Text;

namespace QuadeDex.Utilities
{
	/// <summary>
	/// Windows shell declarations (shell32/shlwapi) that the folder picker uses.
	/// </summary>
	public static class ShellApi
	{
		public delegate Int32 BrowseCallbackProc(IntPtr hwnd, UInt32 uMsg, Int32 lParam, Int32 lpData);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct BROWSEINFO
		{
			public IntPtr hwndOwner;
			public IntPtr pidlRoot;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pszDisplayName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string lpszTitle;
			public uint ulFlags;
			[MarshalAs(UnmanagedType.FunctionPtr)]
			public BrowseCallbackProc lpfn;
			// LPARAM is pointer-sized: the high half keeps the layout on 64-bit Windows
			public int lParam;
			private int lParamHigh;
			public int iImage;
		}

		// STRRET: a UINT type and a union of a pointer, an offset and a 260-byte string; sized for 32 and 64 bits
		[StructLayout(LayoutKind.Sequential)]
		public struct STRRET
		{
			public uint uType;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 268)]
			private byte[] data;
		}

		public enum SHGNO : uint
		{
			SHGDN_FORPARSING = 0x8000
		}

		[Flags]
		public enum SHCONTF
		{
			SHCONTF_FOLDERS = 0x0020,
			SHCONTF_NONFOLDERS = 0x0040
		}

		[DllImport("shell32.dll")]
		public static extern int SHGetMalloc(out IntPtr hObject);

		[DllImport("shell32.dll")]
		public static extern int SHGetDesktopFolder(out IntPtr ppshf);

		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SHBrowseForFolder(ref BROWSEINFO lbpi);

		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		public static extern int SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);

		[DllImport("shell32.dll")]
		public static extern int SHGetFolderLocation(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwReserved, out IntPtr ppidl);

		[DllImport("shlwapi.dll")]
		public static extern int StrRetToBSTR(ref STRRET pstr, IntPtr pidl, [MarshalAs(UnmanagedType.BStr)] out string pbstr);
	}
}
