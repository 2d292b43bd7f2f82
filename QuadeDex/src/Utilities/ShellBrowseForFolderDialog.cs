/*
 * Wraps SHBrowseForFolder. ShowDialog fills a BROWSEINFO from the public fields and disables the
 * top-level windows created by hwndOwner's thread. It then shows the dialog, re-enables those
 * windows, and turns the returned ID list into a parsing path kept for SelectedPath. On
 * BFFM_IUNKNOWN the dialog callback installs a FilterByExtension for VIDEO_TS and BDMV through
 * IFolderFilterSite. Returned ID lists are freed with the shell IMalloc.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuadeDex.Utilities
{
	/// <summary>
	/// Show FolderBrowseDialog and Filter by Extensions
	/// </summary>
	public class ShellBrowseForFolderDialog
	{
		/// <summary>
		/// Flags controlling the appearance and function of the dialog box.
		/// See http://msdn.microsoft.com/library/default.asp?url=/library/en-us/shellcc/platform/shell/programmersguide/shell_basics/shell_basics_programming/browsefolder.asp
		/// for details.
		/// </summary>
		[Flags]
		public enum BrowseInfoFlag
		{
			BIF_RETURNONLYFSDIRS = 0x0001,
			BIF_DONTGOBELOWDOMAIN = 0x0002,
			BIF_STATUSTEXT = 0x0004,
			BIF_RETURNFSANCESTORS = 0x0008,
			BIF_EDITBOX = 0x0010,
			BIF_VALIDATE = 0x0020,
			BIF_NEWDIALOGSTYLE = 0x0040,
			BIF_USENEWUI = (BIF_EDITBOX | BIF_NEWDIALOGSTYLE),
			BIF_BROWSEINCLUDEURLS = 0x0080,
			BIF_UAHINT = 0x0100,
			BIF_NONEWFOLDERBUTTON = 0x0200,
			BIF_NOTRANSLATETARGETS = 0x0400,
			BIF_BROWSEFORCOMPUTER = 0x1000,
			BIF_BROWSEFORPRINTER = 0x2000,
			BIF_BROWSEINCLUDEFILES = 0x4000,
			BIF_SHAREABLE = 0x8000
		}

		/// <summary>
		/// Messages sent by the Browse For Folder Dialog
		/// </summary>
		public enum BrowseForFolderMessages
		{
			BFFM_INITIALIZED = 1,
			BFFM_SELCHANGED = 2,
			BFFM_VALIDATEFAILEDA = 3,
			BFFM_VALIDATEFAILEDW = 4,
			BFFM_IUNKNOWN = 5,
			BFFM_SETSTATUSTEXTA = (0x0400 + 100),
			BFFM_ENABLEOK = (0x0400 + 101),
			BFFM_SETSELECTIONA = (0x0400 + 102),
			BFFM_SETSELECTIONW = (0x0400 + 103),
			BFFM_SETSTATUSTEXTW = (0x0400 + 104),
			BFFM_SETOKTEXT = 0x0400 + 105,
			BFFM_SETEXPANDED = 0x0400 + 106
		}
		/// <summary>
		/// Serves both as the dialog's parent and as the reference window whose creating thread
		/// decides which windows EnumCallback disables.
		/// </summary>
		public IntPtr hwndOwner = IntPtr.Zero;
		public string Title = "";
		private string m_selectPath = "";
		/// <summary>
		/// Cast straight to BROWSEINFO.ulFlags; by default it uses the new dialog style without a
		/// New Folder button.
		/// </summary>
		public BrowseInfoFlag DetailsFlags = BrowseInfoFlag.BIF_NEWDIALOGSTYLE | BrowseInfoFlag.BIF_NONEWFOLDERBUTTON;

		public delegate bool EnumWindowsProc(Int32 hWnd, Int32 lParam);
		/// <summary>
		/// Holds only the windows this class disabled, so EnableParentWnd re-enables exactly those.
		/// It clears the list, so each ShowDialog starts empty.
		/// </summary>
		private List<int> m_hwndList = new List<int>();

		/// <summary>
		/// Show the FolderBrowserDialog
		/// </summary>
		/// <returns></returns>
		public bool ShowDialog()
		{
			bool retbool = false;
			IntPtr pidl;
			IntPtr malloc;
			ShellApi.SHGetMalloc(out malloc);
			// Shell allocator for freeing the ID lists from SHBrowseForFolder and
			// SHGetFolderLocation. It is released at the end whether or not a folder was chosen.
			IMalloc MakeMalloc = (IMalloc)Marshal.GetTypedObjectForIUnknown(malloc, ShellFunctions.GetMallocType());

			ShellApi.BROWSEINFO browse = new ShellApi.BROWSEINFO();
			browse.hwndOwner = hwndOwner;
			browse.pszDisplayName = new String(' ', 256); // Name
			browse.lpszTitle = Title;  // Singel box-text
			browse.ulFlags = (uint)DetailsFlags;
			browse.lParam = 0;
			browse.lpfn = new ShellApi.BrowseCallbackProc(myBrowseCallbackProc); // Callback.
			// Disables windows before the dialog opens. EnableParentWnd undoes this right after
			// SHBrowseForFolder returns, on both OK and Cancel.
			EnumWindows(new EnumWindowsProc(EnumCallback), 0);

			// Blocks until the dialog closes and returns IntPtr.Zero on cancel. In that case false
			// is returned and SelectedPath keeps its earlier value.
			pidl = ShellApi.SHBrowseForFolder(ref browse);
			EnableParentWnd();
			if (pidl != IntPtr.Zero)
			{
				IntPtr desktop;
				ShellApi.SHGetDesktopFolder(out desktop);

				IShellFolder shellContainer = (IShellFolder)Marshal.GetTypedObjectForIUnknown(desktop, ShellFunctions.GetShellFolderType());
				Marshal.Release(desktop);
				ShellApi.STRRET DisplayName;
				// SHGDN_FORPARSING gives the full path for file-system folders, for example
				// C:\Movies, rather than the short display name.
				shellContainer.GetDisplayNameOf(pidl, ShellApi.SHGNO.SHGDN_FORPARSING, out DisplayName);

				// Getting Strings from PIDL.
				IntPtr mPidl;
				ShellApi.SHGetFolderLocation(hwndOwner, 0, IntPtr.Zero, 0, out mPidl);

				string path;
				// Put the DisplayName into path.
				ShellApi.StrRetToBSTR(ref DisplayName, pidl, out path);
				// StrRetToBSTR reads the STRRET relative to pidl, so pidl is freed only after the
				// path has been extracted.
				m_selectPath = path;

				if (mPidl != IntPtr.Zero)
				{
					MakeMalloc.Free(mPidl);
				}
				MakeMalloc.Free(pidl);

				Marshal.ReleaseComObject(shellContainer);

				retbool = true;
			}
			Marshal.ReleaseComObject(MakeMalloc);
			Marshal.Release(malloc);
			return retbool;
		}

		[DllImport("user32.dll", EntryPoint = "EnumWindows")]
		private static extern int EnumWindows(EnumWindowsProc ewp, int lParam);

		[DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
		private static extern bool IsWindowVisible(Int32 hWnd);

		[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
		private static extern IntPtr GetWindowThreadProcessId(Int32 hWnd, IntPtr ProcessId);

		[DllImport("user32.dll", EntryPoint = "EnableWindow")]
		private static extern bool EnableWindow(Int32 hWnd, bool bEnable);

		[DllImport("user32.dll", EntryPoint = "IsWindowEnabled")]
		private static extern bool IsWindowEnabled(Int32 hWnd);

		/// <summary>
		/// EnumWindows calls this once per top-level window. With no process-id pointer,
		/// GetWindowThreadProcessId returns the creating thread id, and that id is compared with
		/// hwndOwner's. Visible, enabled windows on the same thread are disabled and recorded.
		/// Returning true keeps the enumeration going.
		/// </summary>
		private bool EnumCallback(Int32 hWnd, Int32 lParam)
		{
			IntPtr ProcessId = GetWindowThreadProcessId(hWnd, IntPtr.Zero);
			if (GetWindowThreadProcessId((int)hwndOwner, IntPtr.Zero) != ProcessId)
			{// Process ID Comparison
				return true;
			}
			if (IsWindowVisible(hWnd) && IsWindowEnabled(hWnd))
			{
				EnableWindow(hWnd, false);
				m_hwndList.Add(hWnd);
			}
			return true;
		}

		private void EnableParentWnd()
		{
			foreach (Int32 hWnd in m_hwndList)
			{
				EnableWindow(hWnd, true);
			}
			m_hwndList.Clear();
		}

		/// <summary>
		/// Only BFFM_IUNKNOWN is acted on, with lParam carrying the dialog's IUnknown. Every
		/// message returns 0.
		/// </summary>
		private Int32 myBrowseCallbackProc(IntPtr hwnd, UInt32 uMsg, Int32 lParam, Int32 lpData)
		{
			BrowseForFolderMessages message = (BrowseForFolderMessages)uMsg;

			switch (message)
			{
				case BrowseForFolderMessages.BFFM_IUNKNOWN:
					this.OnIUnknown(this, (IntPtr)lParam);
					break;
			}
			return 0;
		}

		/// <summary>
		/// Each time the message arrives, this queries IFolderFilterSite and sets a new filter. The
		/// folder names are fixed here, not taken from any public field.
		/// </summary>
		private void OnIUnknown(ShellBrowseForFolderDialog sender, IntPtr iunknown)
		{
			if (iunknown == IntPtr.Zero)
				return;

			IntPtr pFolderFilterSite;
			Marshal.QueryInterface(iunknown, ref ShellGUIDs.IID_IFolderFilterSite, out pFolderFilterSite);
			IFolderFilterSite FolderFilterSite = (IFolderFilterSite)Marshal.GetTypedObjectForIUnknown(pFolderFilterSite, ShellFunctions.GetFolderFilterSiteType());
			// My Filter Object
			FilterByExtension filter = new FilterByExtension();
			string[] folderFilter = { "VIDEO_TS", "BDMV" };
			filter.FolderNameFilter = folderFilter;
			FolderFilterSite.SetFilter(filter);
		}

		/// <summary>
		/// Gets the fully qualified path of the folder selected by the user.  Empty if no folder selected.
		/// </summary>
		public string SelectedPath
		{
			// Empty until a ShowDialog call succeeds. A later cancelled call leaves the previous
			// path in place.
			get { return m_selectPath; }
		}
	}
}
