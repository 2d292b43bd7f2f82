using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Logger;
using NordaTor.Utilities;
using QuadeDex.Data;

namespace QuadeDex.Core
{
    // Base of the receivers of Wi-Fi cameras and FlashAir cards: once started, a background thread looks now and then
    // for the networks of the known devices, joins each one in range (one at a time, the adapter is shared), lets the
    // receiver fetch the files not received yet, and leaves the network again.
    public abstract class WifiDeviceReceiver
    {
        private const int LOOK_INTERVAL = 20000;
        private const int SCAN_WAIT = 4000;
        private const int ADDRESS_WAIT = 15000;
        private static readonly TimeSpan VISIT_INTERVAL = TimeSpan.FromMinutes(2);
        private static readonly object mWifiLock = new object();

        private readonly ManualResetEvent mStopEvent = new ManualResetEvent(false);
        private readonly Dictionary<string, DateTime> mLastVisits = new Dictionary<string, DateTime>();
        private Thread mThread;
        private HashSet<string> mNetworksInRange;

        protected bool IsStopping
        {
            get { return mStopEvent.WaitOne(0); }
        }

        public virtual void Dispose()
        {
            mStopEvent.Set();
        }

        protected void Start()
        {
            lock (mStopEvent)
            {
                if (mThread == null)
                {
                    mThread = new Thread(Run) { IsBackground = true, Name = GetType().Name };
                    mThread.Start();
                }
            }
        }

        // Calls Visit for each device of the settings.
        protected abstract void VisitDevices();

        private void Run()
        {
            do
            {
                try
                {
                    // never take the adapter away from a card that is connected
                    IMobiSourceData card = ConfigDataManager.Instance.CurrentMobiCardData;
                    if (card == null || (card.MobiCardStatus & MobiCardStatus.Connected) == 0)
                    {
                        lock (mWifiLock)
                        {
                            WlanClient.Instance.Scan();
                            if (mStopEvent.WaitOne(SCAN_WAIT))
                            {
                                break;
                            }
                            mNetworksInRange = new HashSet<string>(WlanClient.Instance.GetAvailableNetworkList().Select(network => WlanClient.GetSsidName(network.dot11Ssid)));
                            VisitDevices();
                        }
                    }
                }
                catch (WlanClientException)
                {
                    LogHelper.Instance.LogDebug(GetType().Name + ": no Wi-Fi adapter");
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.LogError(GetType().Name + " error = " + ex.ToString());
                }
            } while (!mStopEvent.WaitOne(LOOK_INTERVAL));
        }

        // Joins the network of a device in range that was not visited lately, runs receive with the adapter's
        // address on it, and leaves the network again if it was not on it before.
        protected void Visit(string ssid, string passphrase, Action<IPInterfaceProperties> receive)
        {
            DateTime last;
            if (IsStopping || !mNetworksInRange.Contains(ssid) || (mLastVisits.TryGetValue(ssid, out last) && DateTime.Now - last < VISIT_INTERVAL))
            {
                return;
            }
            mLastVisits[ssid] = DateTime.Now;
            WlanClient wlan = WlanClient.Instance;
            bool joined = wlan.CurrentSsid != ssid;
            try
            {
                IPInterfaceProperties address;
                if (joined && !wlan.Connect(ssid, passphrase))
                {
                    LogHelper.Instance.LogWarn("Could not join " + ssid);
                }
                else if ((address = WaitForAddress()) != null)
                {
                    receive(address);
                }
            }
            catch (SaveProfileException ex)
            {
                // the network was never joined: the computer stays on its own
                joined = false;
                LogHelper.Instance.LogError(string.Format("Joining {0} failed: {1}", ssid, ex.Message));
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError(string.Format("Receiving from {0} failed: {1}", ssid, ex));
            }
            finally
            {
                if (joined)
                {
                    wlan.Disconnect();
                }
            }
        }

        // The Wi-Fi adapter's addresses once it has an IPv4 gateway on the network joined (null after 15 s).
        private IPInterfaceProperties WaitForAddress()
        {
            for (int waited = 0; waited < ADDRESS_WAIT && !IsStopping; waited += 500)
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && adapter.OperationalStatus == OperationalStatus.Up
                        && properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork))
                    {
                        return properties;
                    }
                }
                Thread.Sleep(500);
            }
            return null;
        }

        // What was received from a device: one key a line, in a file of its own beside the cloud data.
        protected static HashSet<string> LoadReceived(string macAddress)
        {
            string path = ReceivedListPath(macAddress);
            return new HashSet<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
        }

        protected static string SpoolFile(string macAddress, string fileName)
        {
            return Path.Combine(DBFolderManager.GetIncomingFolder(macAddress), Path.GetFileName(fileName));
        }

        // Hands a downloaded file to the delegate, which files it (without one it stays in the spool folder),
        // and remembers it as received; false when the delegate could not file it.
        protected static bool Deliver(CardMediaRecipientDelegate recipient, string macAddress, string key, string spoolFile, string dateTimeStr)
        {
            if (recipient != null && recipient.CardDeliveredMedia(spoolFile, spoolFile, macAddress, 0, dateTimeStr).Length == 0)
            {
                return false;
            }
            File.AppendAllText(ReceivedListPath(macAddress), key + Environment.NewLine);
            return true;
        }

        private static string ReceivedListPath(string macAddress)
        {
            return Path.Combine(DBFolderManager.GetCloudLocation(), "Received " + macAddress + ".txt");
        }
    }
}
