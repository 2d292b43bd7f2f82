using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using ConfigData;
using QuadeDex.Data;
using QuadeDex.Flash_Air;

namespace QuadeDex.Core
{
    // Receives the media of the FlashAir cards of the settings through the card's own web interface
    // (command.cgi op=100 lists a folder, op=106 tells the card's MAC address, a GET of a path fetches the file).
    public sealed class FlashAirReceiver : WifiDeviceReceiver
    {
        private const int ATTRIBUTE_DIRECTORY = 0x10;
        private const int ATTRIBUTE_HIDDEN_SYSTEM_VOLUME = 0x0E;

        private static readonly FlashAirReceiver mInstance = new FlashAirReceiver();
        public static FlashAirReceiver Instance { get { return mInstance; } }

        private FlashAirMediaRecipientDelegate mFlashAirMediaRecipientDelegate;

        // The tray sets it at its start, which starts the receiver.
        public FlashAirMediaRecipientDelegate FlashAirMediaRecipientDelegate
        {
            get { return mFlashAirMediaRecipientDelegate; }
            set
            {
                mFlashAirMediaRecipientDelegate = value;
                Start();
            }
        }

        protected override void VisitDevices()
        {
            foreach (FlashAir flashAir in ConfigDataHelper.Instance.ConfigData.FlashAirs.ToArray())
            {
                string ssid = flashAir.WifiConfigInfo.NetworkName;
                Visit(ssid, FlashAirInfoHelper.Instance.LoadFlashAirPassphrase(ssid), address => Receive(flashAir));
            }
        }

        // Lists the card's folders from /DCIM down, downloads the files not received yet into the spool folder and
        // hands each to the delegate; returns how many were received.
        public int Receive(FlashAir flashAir)
        {
            int count = 0;
            string host = "http://" + flashAir.IPAddress;
            using (WebClient client = new WebClient())
            {
                client.Proxy = null;
                client.Encoding = Encoding.UTF8;
                if (string.IsNullOrEmpty(flashAir.MacAddress))
                {
                    flashAir.MacAddress = client.DownloadString(host + "/command.cgi?op=106").Trim().Replace(':', '-');
                }
                string mac = flashAir.MacAddress;
                HashSet<string> received = LoadReceived(mac);
                Queue<string> folders = new Queue<string>();
                folders.Enqueue("/DCIM");
                while (folders.Count > 0 && !IsStopping)
                {
                    // "WLANSD_FILELIST", then a line "dir,name,size,attributes,date,time" an entry (a name may hold commas)
                    string list = client.DownloadString(host + "/command.cgi?op=100&DIR=" + folders.Dequeue());
                    foreach (string line in list.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] fields = line.Split(',');
                        int last = fields.Length - 1;
                        if (last < 5 || IsStopping)
                        {
                            continue;
                        }
                        string path = fields[0] + "/" + string.Join(",", fields, 1, last - 4);
                        int attributes = int.Parse(fields[last - 2]);
                        if ((attributes & ATTRIBUTE_DIRECTORY) != 0)
                        {
                            folders.Enqueue(path);
                        }
                        else if ((attributes & ATTRIBUTE_HIDDEN_SYSTEM_VOLUME) == 0 && !received.Contains(line))
                        {
                            string spoolFile = SpoolFile(mac, path);
                            client.DownloadFile(host + path, spoolFile);
                            if (Deliver(mFlashAirMediaRecipientDelegate, mac, line, spoolFile, FatDateTime(int.Parse(fields[last - 1]), int.Parse(fields[last]))))
                            {
                                count++;
                            }
                        }
                    }
                }
            }
            return count;
        }

        // The FAT date and time of a list entry as the delegate reads them (empty when they are no date).
        private static string FatDateTime(int date, int time)
        {
            try
            {
                return new DateTime((date >> 9) + 1980, (date >> 5) & 0x0F, date & 0x1F, time >> 11, (time >> 5) & 0x3F, (time & 0x1F) * 2)
                    .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch (ArgumentOutOfRangeException)
            {
                return string.Empty;
            }
        }
    }
}
