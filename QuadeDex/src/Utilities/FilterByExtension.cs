/*
 * Implements the shell's IFolderFilter callback for the folder browser. ShouldShow turns the
 * enumerated folder's ID list into a file-system path and takes its last segment. It compares that
 * segment against FolderNameFilter, ignoring case by upper-casing both sides. A match returns
 * S_FALSE; any other case returns S_OK. GetEnumFlags asks for both folders and non-folders.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace QuadeDex.Utilities
{
	[ComVisible(true), Guid("3766C955-DA6F-4fbc-AD36-311E342EF180")]
	public class FilterByExtension : IFolderFilter
	{
		private const int S_OK = 0;
		private const int S_FALSE = 1;

		public string[] FolderNameFilter;

		public int ShouldShow(object psf, IntPtr pidlFolder, IntPtr pidlItem)
		{
			//  Convert Pidl to Path
			StringBuilder path = new StringBuilder(256);
			ShellApi.SHGetPathFromIDList(pidlFolder, path);
			string strPath = path.ToString();
			if (strPath != null && strPath.Length > 1)
			{
				// remove trailing directory separator char
				if (strPath.EndsWith("\\"))
					strPath = strPath.Remove(strPath.Length - 1);

				int nPos = strPath.LastIndexOf("\\");
				// Example: C:\Media\VIDEO_TS\ is trimmed to C:\Media\VIDEO_TS, nPos lands on the
				// last backslash, and VIDEO_TS is the name compared. A drive root such as C:\
				// trims to C:, which has no backslash, so it is shown.
				if (nPos >= 0 && nPos < strPath.Length - 1)
				{
					string strFolderName = strPath.Substring(nPos + 1).ToUpper();
					for (int i = 0; i < FolderNameFilter.Length; i++)
					{
						if (strFolderName.Equals(FolderNameFilter[i].ToUpper()))
						{
							return S_FALSE;
						}
					}
				} // if (nPos >= 0 && nPos < ...
			} // if (strPath != null && strPath.Length > 1)
			return S_OK;
		}

		public int GetEnumFlags(object psf, IntPtr pidlFolder, IntPtr phwnd, out uint pgrfFlags)
		{
			pgrfFlags =
				(uint)(ShellApi.SHCONTF.SHCONTF_NONFOLDERS |
				ShellApi.SHCONTF.SHCONTF_FOLDERS);

			return S_OK;
		}
	}
}
