using System;
using System.Runtime.InteropServices;

namespace QuadeDex.Utilities
{
	// The shell's IFolderFilter, which the folder picker asks for each item it shows.
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("9CC22886-DC8E-11d2-B1D0-00C04F8EEB3E")]
	public interface IFolderFilter
	{
		[PreserveSig]
		int ShouldShow([MarshalAs(UnmanagedType.IUnknown)] object psf, IntPtr pidlFolder, IntPtr pidlItem);

		[PreserveSig]
		int GetEnumFlags([MarshalAs(UnmanagedType.IUnknown)] object psf, IntPtr pidlFolder, IntPtr phwnd, out uint pgrfFlags);
	}
}
