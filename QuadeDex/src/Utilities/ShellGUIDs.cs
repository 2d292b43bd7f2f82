using System;

namespace QuadeDex.Utilities
{
	public static class ShellGUIDs
	{
		// passed by ref to Marshal.QueryInterface, so not readonly
		public static Guid IID_IFolderFilterSite = new Guid("C0A651F5-B48B-11d2-B5ED-006097C686F6");
	}
}
