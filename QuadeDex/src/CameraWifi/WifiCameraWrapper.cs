/*
 * Declares cdecl P/Invoke entry points into a native camera library, plus a holder that pairs a
 * native FileEntry with managed names. Most imports marshal strings as Unicode, but GetIPAddress
 * is declared Ansi, so text behind its returned pointer has to be read as single-byte characters.
 * DownloadCallbackDelegate is also the progress callback used by the managed GoPro downloader,
 * which calls it with the same (total, received, status) shape.
 */
using System.Runtime.InteropServices;

namespace QuadeDex.CameraWifi
{    
    /// <summary>
    /// Pairs one native FileEntry with the managed file name and the local spool path used for it.
    /// </summary>
    public class FileEntryWrapper
    {
        public FileEntryWrapper()
        {
          
        }

        public FileEntry FileEntry
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        public string SpoolName
        {
            get;
            set;
        }

    }

    public class WifiCameraWrapper
    {
        [DllImport("bsptpWrapper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Start();

        [DllImport("bsptpWrapper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Init(CameraType cameraType);

        [DllImport("bsptpWrapper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Stop();

        [DllImport("bsptpWrapper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Dispose();

        [DllImport("bsptpWrapper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SSDPScan(string ssdpIP);

        [DllImport("bsptpWrapper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Transfer();

        /// <summary>
        /// Two overloads: this one fills a caller-supplied pointer and returns a success flag, the
        /// next returns the pointer directly.
        /// </summary>
        [DllImport("bsptpWrapper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetFileList(ref System.IntPtr fileList);

        [DllImport("bsptpWrapper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern System.IntPtr GetFileList();

        [DllImport("bsptpWrapper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern System.IntPtr GetIPAddress();

        [DllImport("bsptpWrapper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ReleaseFileEntry(System.IntPtr fileEntry);

        /// <summary>
        /// The callback is marshalled as a function pointer, so the delegate object must stay
        /// referenced while native code can still invoke it, or the garbage collector may reclaim
        /// it.
        /// </summary>
        [DllImport("bsptpWrapper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DownloadFileEntry(ref FileEntry fileEntry, [MarshalAs(UnmanagedType.FunctionPtr)]DownloadCallbackDelegate callback);

        /// <summary>
        /// Cdecl so native code can call it directly; the managed GoPro path passes status 0 for
        /// progress and 1 for completion.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DownloadCallbackDelegate(uint totalSize, uint received, int status);
    }
}
