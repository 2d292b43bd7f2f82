using System.Runtime.InteropServices;

namespace QuadeDex.Utilities
{
	// The shell's IFolderFilterSite, through which the folder picker takes a filter.
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("C0A651F5-B48B-11d2-B5ED-006097C686F6")]
	public interface IFolderFilterSite
	{
		[PreserveSig]
		int SetFilter([MarshalAs(UnmanagedType.IUnknown)] object punk);
	}
}
