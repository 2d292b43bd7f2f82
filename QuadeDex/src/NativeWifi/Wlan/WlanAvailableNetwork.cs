using System.Runtime.InteropServices;

namespace QuadeDex.NativeWifi.Wlan
{
    // DOT11_AUTH_ALGORITHM of wlantypes.h
    public enum Dot11AuthAlgorithm : uint
    {
        IEEE80211_Open = 1,
        IEEE80211_SharedKey = 2,
        WPA = 3,
        WPA_PSK = 4,
        WPA_None = 5,
        RSNA = 6,
        RSNA_PSK = 7
    }

    // DOT11_CIPHER_ALGORITHM of wlantypes.h
    public enum Dot11CipherAlgorithm : uint
    {
        None = 0x00,
        WEP40 = 0x01,
        TKIP = 0x02,
        CCMP = 0x04,
        WEP104 = 0x05,
        WEP = 0x101
    }

    // WLAN_AVAILABLE_NETWORK of wlanapi.h
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WlanAvailableNetwork
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string profileName;
        public Dot11Ssid dot11Ssid;
        public int dot11BssType;
        public uint numberOfBssids;
        public int networkConnectable;
        public uint wlanNotConnectableReason;
        public uint numberOfPhyTypes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public int[] dot11PhyTypes;
        public int morePhyTypes;
        public uint wlanSignalQuality;
        public int securityEnabled;
        public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
        public Dot11CipherAlgorithm dot11DefaultCipherAlgorithm;
        public uint flags;
        public uint reserved;
    }
}
