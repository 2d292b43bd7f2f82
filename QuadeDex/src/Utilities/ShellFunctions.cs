/*
 * Resolves the shell interface types by full name for Marshal.GetTypedObjectForIUnknown.
 * Type.GetType searches only the calling assembly and the core library for such names, so each
 * method returns null if its interface moves.
 */
using System;

namespace QuadeDex.Utilities
{
	public class ShellFunctions
	{
		public static Type
		GetFolderFilterType()
		{
			return Type.GetType("QuadeDex.Utilities.IFolderFilter");
		}

		public static Type
		GetFolderFilterSiteType()
		{
			return Type.GetType("QuadeDex.Utilities.IFolderFilterSite");
		}

		public static Type
		GetShellFolderType()
		{
			return Type.GetType("QuadeDex.Utilities.IShellFolder");
		}

		public static Type
		GetMallocType()
		{
			return Type.GetType("QuadeDex.Utilities.IMalloc");
		}
	}
}
