using System.Runtime.InteropServices;

namespace QuadeDex.NativeWifi.Wlan
{
    // DOT11_SSID of wlanapi.h
    [StructLayout(LayoutKind.Sequential)]
    public struct Dot11Ssid
    {
        public uint SSIDLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] SSID;
    }
}
