using System;
using System.Runtime.InteropServices;

namespace QuadeDex.CameraWifi
{
    // One entry of the file list of bsptpWrapper.dll: GetFileList() returns a chain of them linked by Next (freed with
    // ReleaseFileEntry), and DownloadFileEntry() takes one back with SpoolName set to the file it writes.
    // The layout follows the SDK; only the fields this program needs are kept.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FileEntry
    {
        public uint Handle;
        public uint Size;
        public string FileName;
        public string SpoolName;
        public IntPtr Next;
    }
}
