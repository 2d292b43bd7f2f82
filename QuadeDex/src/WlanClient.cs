/*
 * Drives the first wireless adapter through wlanapi.dll. The lazily built singleton opens a client
 * handle and records the first interface GUID, and every later call passes both. SaveProfile
 * builds profile XML from the security the network in range announces, and Connect saves that
 * profile, asks to connect and polls CurrentSsid until the adapter reports the network. Native
 * buffers are copied into managed structures and freed with WlanFreeMemory, and failed calls raise
 * Win32Exception or one of the two exception types below.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using QuadeDex.NativeWifi.Wlan;

namespace QuadeDex
{
    /// <summary>
    /// Thrown by the constructor when the client handle cannot be opened or no interface is found.
    /// </summary>
    public class WlanClientException : Exception
	{
        public WlanClientException()
        {
        } 
	}

    /// <summary>
    /// Thrown by SaveProfile after the failing result and reason code are logged.
    /// </summary>
    public class SaveProfileException : Exception
    {
        public SaveProfileException()
        {
        } 
    }

    // The Wi-Fi client over Windows' native Wi-Fi API (wlanapi.dll), on the first wireless adapter.
    public class WlanClient
    {
        private const int ERROR_SUCCESS = 0;
        /// <summary>
        /// Milliseconds Connect waits in 500 ms steps, at most 40 checks of CurrentSsid.
        /// </summary>
        private const int CONNECT_TIMEOUT = 20000;
        /// <summary>
        /// {0} is the escaped SSID used as both profile name and SSID, {1} and {2} the
        /// authentication and encryption words, {3} the shared-key element or an empty string.
        /// </summary>
        private const string PROFILE_XML = "<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\"><name>{0}</name><SSIDConfig><SSID><name>{0}</name></SSID></SSIDConfig><connectionType>ESS</connectionType><connectionMode>manual</connectionMode><MSM><security><authEncryption><authentication>{1}</authentication><encryption>{2}</encryption><useOneX>false</useOneX></authEncryption>{3}</security></MSM></WLANProfile>";
        /// <summary>
        /// protected is false, so keyMaterial carries the key in plain text; {0} is networkKey for
        /// WEP and passPhrase otherwise.
        /// </summary>
        private const string SHARED_KEY_XML = "<sharedKey><keyType>{0}</keyType><protected>false</protected><keyMaterial>{1}</keyMaterial></sharedKey>";

        private static readonly object mLock = new object();
        private static WlanClient mInstance;
        /// <summary>
        /// Client handle from WlanOpenHandle, passed with mInterfaceGuid to every native call.
        /// </summary>
        private IntPtr mHandle;
        private Guid mInterfaceGuid;

        // Throws WlanClientException when Windows has no wireless adapter (or its Wi-Fi service is off).
        public static WlanClient Instance
        {
            get
            {
                // If the constructor throws, mInstance stays null, so a later access tries again.
                lock (mLock)
                {
                    if (mInstance == null)
                    {
                        mInstance = new WlanClient();
                    }
                    return mInstance;
                }
            }
        }

        private WlanClient()
        {
            uint version;
            IntPtr list;
            int count = 0;
            if (WlanOpenHandle(2, IntPtr.Zero, out version, out mHandle) != ERROR_SUCCESS)
            {
                throw new WlanClientException();
            }
            // The interface list starts with a 4-byte count and a 4-byte index, so the first
            // entry, whose first field is the GUID, begins at offset 8.
            if (WlanEnumInterfaces(mHandle, IntPtr.Zero, out list) == ERROR_SUCCESS)
            {
                count = Marshal.ReadInt32(list);
                if (count > 0)
                {
                    mInterfaceGuid = (Guid)Marshal.PtrToStructure(new IntPtr(list.ToInt64() + 8), typeof(Guid));
                }
                WlanFreeMemory(list);
            }
            if (count == 0)
            {
                // Reached when enumeration failed or returned no entries; the handle is closed
                // before throwing.
                WlanCloseHandle(mHandle, IntPtr.Zero);
                throw new WlanClientException();
            }
        }

        // Asks the adapter to scan; the list is refreshed a few seconds later.
        public void Scan()
        {
            Check(WlanScan(mHandle, ref mInterfaceGuid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
        }

        public WlanAvailableNetwork[] GetAvailableNetworkList()
        {
            IntPtr list;
            Check(WlanGetAvailableNetworkList(mHandle, ref mInterfaceGuid, 0, IntPtr.Zero, out list));
            try
            {
                int size = Marshal.SizeOf(typeof(WlanAvailableNetwork));
                // The list uses the same 8-byte header; entry i is read at offset 8 + i * size,
                // e.g. the third entry at 8 + 2 * size.
                WlanAvailableNetwork[] networks = new WlanAvailableNetwork[Marshal.ReadInt32(list)];
                for (int i = 0; i < networks.Length; i++)
                {
                    networks[i] = (WlanAvailableNetwork)Marshal.PtrToStructure(new IntPtr(list.ToInt64() + 8 + i * size), typeof(WlanAvailableNetwork));
                }
                return networks;
            }
            finally
            {
                // The entries were copied into managed structs, so the native list is freed even
                // if copying throws.
                WlanFreeMemory(list);
            }
        }

        // Saves a profile named after the network, secured as the network in range announces it
        // (WPA2-PSK/AES when it is not in range and a key is given).
        public void SaveProfile(string ssid, string key)
        {
            // Defaults used when the SSID is not in range: open with no cipher without a key,
            // WPA2-PSK with CCMP when a key is given.
            Dot11AuthAlgorithm auth = string.IsNullOrEmpty(key) ? Dot11AuthAlgorithm.IEEE80211_Open : Dot11AuthAlgorithm.RSNA_PSK;
            Dot11CipherAlgorithm cipher = string.IsNullOrEmpty(key) ? Dot11CipherAlgorithm.None : Dot11CipherAlgorithm.CCMP;
            foreach (WlanAvailableNetwork network in GetAvailableNetworkList())
            {
                if (GetSsidName(network.dot11Ssid) == ssid)
                {
                    auth = network.dot11DefaultAuthAlgorithm;
                    cipher = network.dot11DefaultCipherAlgorithm;
                    break;
                }
            }
            bool wep = cipher == Dot11CipherAlgorithm.WEP40 || cipher == Dot11CipherAlgorithm.WEP104 || cipher == Dot11CipherAlgorithm.WEP;
            // Any authentication other than open, shared or WPA-PSK is written as WPA2PSK, and any
            // cipher other than none, WEP or TKIP as AES; for example, WPA-PSK with TKIP gives
            // "WPAPSK" and "TKIP" with a passPhrase key.
            string authentication = auth == Dot11AuthAlgorithm.IEEE80211_Open ? "open" : auth == Dot11AuthAlgorithm.IEEE80211_SharedKey ? "shared" : auth == Dot11AuthAlgorithm.WPA_PSK ? "WPAPSK" : "WPA2PSK";
            string encryption = cipher == Dot11CipherAlgorithm.None ? "none" : wep ? "WEP" : cipher == Dot11CipherAlgorithm.TKIP ? "TKIP" : "AES";
            string sharedKey = cipher == Dot11CipherAlgorithm.None ? string.Empty : string.Format(SHARED_KEY_XML, wep ? "networkKey" : "passPhrase", SecurityElement.Escape(key));
            // SecurityElement.Escape replaces XML special characters, so an SSID or key containing
            // < or & keeps the profile XML well formed.
            string xml = string.Format(PROFILE_XML, SecurityElement.Escape(ssid), authentication, encryption, sharedKey);
            uint reason;
            // overwrite is true, so an existing profile with the same name is replaced.
            int result = WlanSetProfile(mHandle, ref mInterfaceGuid, 0, xml, null, true, IntPtr.Zero, out reason);
            if (result != ERROR_SUCCESS)
            {
                Logger.LogHelper.Instance.LogError(string.Format("WlanSetProfile {0} failed: {1}, reason {2}", ssid, result, reason));
                throw new SaveProfileException();
            }
        }

        // Saves the network's profile and joins it; true once the adapter is on the network (20 s at most).
        public bool Connect(string ssid, string key)
        {
            SaveProfile(ssid, key);
            WlanConnectionParameters parameters = new WlanConnectionParameters();
            parameters.profile = ssid;
            // dot11BssType 1 is an infrastructure network; connectionMode is left 0, connecting by
            // the profile named in profile.
            parameters.dot11BssType = 1;
            Check(WlanConnect(mHandle, ref mInterfaceGuid, ref parameters, IntPtr.Zero));
            // Blocks the calling thread for up to 20 s; returns true on the first check that
            // reports ssid, false when the loop runs out.
            for (int waited = 0; waited < CONNECT_TIMEOUT; waited += 500)
            {
                if (CurrentSsid == ssid)
                {
                    return true;
                }
                Thread.Sleep(500);
            }
            return false;
        }

        public void Disconnect()
        {
            Check(WlanDisconnect(mHandle, ref mInterfaceGuid, IntPtr.Zero));
        }

        // The network the adapter is on, null when it is not connected.
        public string CurrentSsid
        {
            get
            {
                int size;
                int type;
                IntPtr data;
                // Queries the current connection attributes; a failing call, e.g. while the
                // adapter is disconnected, yields null.
                if (WlanQueryInterface(mHandle, ref mInterfaceGuid, 7, IntPtr.Zero, out size, out data, out type) != ERROR_SUCCESS)
                {
                    return null;
                }
                try
                {
                    // The first field is the interface state, and only state 1, connected, carries
                    // an SSID worth reading.
                    if (Marshal.ReadInt32(data) != 1)
                    {
                        return null;
                    }
                    // 520 is 4 (state) + 4 (mode) + 512 (256-character profile name), where the
                    // association attributes begin with the SSID.
                    return GetSsidName((Dot11Ssid)Marshal.PtrToStructure(new IntPtr(data.ToInt64() + 520), typeof(Dot11Ssid)));
                }
                finally
                {
                    WlanFreeMemory(data);
                }
            }
        }

        public static string GetSsidName(Dot11Ssid ssid)
        {
            // Only the first SSIDLength bytes are decoded; e.g. a length of 4 reads 4 bytes of the
            // 32-byte buffer and ignores the rest.
            return Encoding.UTF8.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }

        private static void Check(int result)
        {
            // Any nonzero result becomes a Win32Exception whose message is the system text for
            // that error code.
            if (result != ERROR_SUCCESS)
            {
                throw new Win32Exception(result);
            }
        }

        #region wlanapi.dll

        /// <summary>
        /// Field order and Unicode layout follow the native connection-parameters structure, so the
        /// struct can be passed by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WlanConnectionParameters
        {
            public int connectionMode;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string profile;
            public IntPtr dot11Ssid;
            public IntPtr desiredBssidList;
            public int dot11BssType;
            public uint flags;
        }

        [DllImport("wlanapi.dll")]
        private static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        private static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr memory);

        [DllImport("wlanapi.dll")]
        private static extern int WlanScan(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr dot11Ssid, IntPtr ieData, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanGetAvailableNetworkList(IntPtr clientHandle, ref Guid interfaceGuid, uint flags, IntPtr reserved, out IntPtr availableNetworkList);

        /// <summary>
        /// Unicode marshaling passes the profile XML as the wide string the native call expects.
        /// </summary>
        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
        private static extern int WlanSetProfile(IntPtr clientHandle, ref Guid interfaceGuid, uint flags, string profileXml, string allUserProfileSecurity, bool overwrite, IntPtr reserved, out uint reasonCode);

        [DllImport("wlanapi.dll")]
        private static extern int WlanConnect(IntPtr clientHandle, ref Guid interfaceGuid, ref WlanConnectionParameters connectionParameters, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanDisconnect(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanQueryInterface(IntPtr clientHandle, ref Guid interfaceGuid, int opCode, IntPtr reserved, out int dataSize, out IntPtr data, out int opcodeValueType);

        #endregion
    }
}
