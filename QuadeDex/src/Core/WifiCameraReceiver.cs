using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using AlnoRexCloud.Utilities;
using ConfigData;
using QuadeDex.CameraWifi;
using QuadeDex.Data;

namespace QuadeDex.Core
{
    // Receives the media of the Wi-Fi cameras of the settings: a GoPro through GoProCameraWrapper, the others
    // through the camera SDK (bsptpWrapper.dll). A camera is known by the MAC address of the network it hosts.
    public sealed class WifiCameraReceiver : WifiDeviceReceiver
    {
        private static readonly WifiCameraReceiver mInstance = new WifiCameraReceiver();
        public static WifiCameraReceiver Instance { get { return mInstance; } }

        private CameraMediaRecipientDelegate mCameraMediaRecipientDelegate;
        private GoProCameraWrapper mGoPro;

        [DllImport("iphlpapi.dll")]
        private static extern int SendARP(int destIp, int srcIp, byte[] macAddr, ref int macAddrLen);

        // The tray sets it at its start, which starts the receiver.
        public CameraMediaRecipientDelegate CameraMediaRecipientDelegate
        {
            get { return mCameraMediaRecipientDelegate; }
            set
            {
                mCameraMediaRecipientDelegate = value;
                Start();
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            GoProCameraWrapper goPro = mGoPro;
            if (goPro != null)
            {
                goPro.bRunning = false;
            }
        }

        protected override void VisitDevices()
        {
            foreach (WifiCamera camera in ConfigDataHelper.Instance.ConfigData.WifiCameras.ToArray())
            {
                string ssid = camera.WifiConfigInfo.NetworkName;
                Visit(ssid, WifiCameraInfoHelper.Instance.LoadCameraPassphrase(ssid), address => Receive(camera, address));
            }
        }

        private void Receive(WifiCamera camera, IPInterfaceProperties address)
        {
            if (string.IsNullOrEmpty(camera.MacAddress))
            {
                byte[] mac = new byte[6];
                int length = mac.Length;
                byte[] gateway = address.GatewayAddresses.First(item => item.Address.AddressFamily == AddressFamily.InterNetwork).Address.GetAddressBytes();
                if (SendARP(BitConverter.ToInt32(gateway, 0), 0, mac, ref length) != 0)
                {
                    return;
                }
                camera.MacAddress = BitConverter.ToString(mac, 0, length);
            }
            if (camera.BrandType == (int)BrandType.GoPro)
            {
                ReceiveGoPro(camera, LoadReceived(camera.MacAddress));
            }
            else
            {
                ReceiveSdk(camera, address.UnicastAddresses.First(item => item.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString());
            }
        }

        private void ReceiveGoPro(WifiCamera camera, HashSet<string> received)
        {
            mGoPro = new GoProCameraWrapper() { bRunning = !IsStopping };
            foreach (GoProFileEntry entry in mGoPro.GetFileList())
            {
                string key = string.Format("{0}/{1},{2},{3}", entry.Destination, entry.FileName, entry.Size, entry.TimeStamp);
                if (IsWanted(camera, entry.FileName, key, received))
                {
                    bool done = false;
                    entry.SpoolName = SpoolFile(camera.MacAddress, entry.FileName);
                    mGoPro.DownloadFileEntry(entry, (totalSize, receivedSize, status) => done |= status == 1);
                    if (done)
                    {
                        string timestamp = new DateTime(1970, 1, 1).AddSeconds(entry.TimeStamp).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        Deliver(mCameraMediaRecipientDelegate, camera.MacAddress, key, entry.SpoolName, timestamp);
                    }
                }
            }
        }

        // The SDK's session: Init, Start, SSDPScan from the adapter's address (finds the camera), Transfer (opens the
        // camera's transfer session), GetFileList and DownloadFileEntry, then Stop and Dispose.
        public void ReceiveSdk(WifiCamera camera, string localAddress)
        {
            HashSet<string> received = LoadReceived(camera.MacAddress);
            if (!WifiCameraWrapper.Init(CameraType.Sony))
            {
                return;
            }
            try
            {
                WifiCameraWrapper.Start();
                if (!WifiCameraWrapper.SSDPScan(localAddress) || !WifiCameraWrapper.Transfer())
                {
                    return;
                }
                List<FileEntryWrapper> files = new List<FileEntryWrapper>();
                IntPtr list = WifiCameraWrapper.GetFileList();
                for (IntPtr item = list; item != IntPtr.Zero; item = files[files.Count - 1].FileEntry.Next)
                {
                    FileEntry entry = (FileEntry)Marshal.PtrToStructure(item, typeof(FileEntry));
                    files.Add(new FileEntryWrapper() { FileEntry = entry, FileName = entry.FileName });
                }
                if (list != IntPtr.Zero)
                {
                    WifiCameraWrapper.ReleaseFileEntry(list);
                }
                foreach (FileEntryWrapper file in files)
                {
                    string key = file.FileName + "," + file.FileEntry.Size;
                    if (IsWanted(camera, file.FileName, key, received))
                    {
                        bool done = false;
                        FileEntry entry = file.FileEntry;
                        file.SpoolName = entry.SpoolName = SpoolFile(camera.MacAddress, file.FileName);
                        WifiCameraWrapper.DownloadFileEntry(ref entry, (totalSize, receivedSize, status) => done |= status == 1);
                        if (done)
                        {
                            Deliver(mCameraMediaRecipientDelegate, camera.MacAddress, key, file.SpoolName, string.Empty);
                        }
                    }
                }
            }
            finally
            {
                WifiCameraWrapper.Stop();
                WifiCameraWrapper.Dispose();
            }
        }

        // Not received yet, and not a video of a camera whose videos are not transferred.
        private bool IsWanted(WifiCamera camera, string fileName, string key, HashSet<string> received)
        {
            return !IsStopping && !received.Contains(key)
                && (camera.IsVideoTransfer || AlnoRexCloud.Utilities.Utility.GetMediaType(fileName) != MediaType.Video);
        }
    }
}
