using System.Windows;
using QuadeDex.NativeWifi.Wlan;

namespace QuadeDex.CameraWifi
{
    public class WifiNetwork : DependencyObject
    {
        private string mName = string.Empty;
        private uint mRSSI;
        private Dot11AuthAlgorithm mAuthAlgorithm;
        string mPassphrase = string.Empty;

        /// <summary>
        /// WifiNetwork Class
        /// </summary>
        public WifiNetwork(WlanAvailableNetwork network)
        {
            mName = GetStringForSSID(network.dot11Ssid);
            mRSSI = network.wlanSignalQuality;
            mAuthAlgorithm = network.dot11DefaultAuthAlgorithm;
        }

        /// <summary>
        /// Name property
        /// </summary>
        public string Name
        {
            get { return mName; }
        }

        /// <summary>
        /// AuthAlgorithm property
        /// </summary>
        public Dot11AuthAlgorithm AuthAlgorithm
        {
            get { return mAuthAlgorithm; }
        }

        /// <summary>
        /// RSSI property
        /// </summary>
        public uint RSSI
        {
            get { return mRSSI; }
        }

        /// <summary>
        /// Property used to store the passphrase of the current WifiNetwork object.
        /// </summary>
        public string Passphrase
        {
            get { return mPassphrase; }
            set { mPassphrase = value; }
        }

        private string GetStringForSSID(Dot11Ssid ssid)
        {
            return System.Text.Encoding.UTF8.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }
    }
}
