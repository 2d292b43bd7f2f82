using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using ConfigData;
using QuadeDex.CameraWifi;
using QuadeDex.Core;
using QuadeDex.Data;
using QuadeDex.Flash_Air;
using Xunit;

namespace QuadeDex.Tests
{
    // A FlashAir card's files listed and downloaded over its HTTP interface and handed to the tray's delegate.
    public class FlashAirTests : IDisposable
    {
        // FlashAirMediaRecipientDelegate.CardDeliveredMedia calls System.Windows.Application, which
        // cannot load here: this one takes its place and records what the receiver hands it (a name in Refuse is not filed).
        private class RecordingDelegate : FlashAirMediaRecipientDelegate
        {
            public readonly List<string> Delivered = new List<string>();
            public readonly HashSet<string> Refuse = new HashSet<string>();

            public RecordingDelegate() : base(null)
            {
            }

            public override string CardDeliveredMedia(string cardDeliveredMedia, string spoolFilePath, string macAddress, int deliveryFlags, string dateTimeStr)
            {
                string name = Path.GetFileName(spoolFilePath);
                Delivered.Add(name + "|" + File.ReadAllText(spoolFilePath) + "|" + macAddress + "|" + dateTimeStr);
                return Refuse.Remove(name) ? string.Empty : spoolFilePath;
            }
        }

        // 2023-05-17 10:30:20 as FAT date and time
        private const string DATE_TIME = "22193,21450";

        private readonly HttpListener mListener = new HttpListener();
        private readonly Dictionary<string, string> mLists = new Dictionary<string, string>();
        private readonly Dictionary<string, byte[]> mFiles = new Dictionary<string, byte[]>();
        private readonly List<string> mFetched = new List<string>();
        private readonly string mMac = string.Join(":", Guid.NewGuid().ToByteArray().Take(6).Select(b => b.ToString("X2")));
        private readonly FieldInfo mDelegateField = typeof(FlashAirReceiver).GetField("mFlashAirMediaRecipientDelegate", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly object mOldDelegate;
        private readonly FlashAir mFlashAir;
        private readonly RecordingDelegate mDelegate = new RecordingDelegate();
        private readonly int mPort = TestEnvironment.FreePort();

        public FlashAirTests()
        {
            mListener.Prefixes.Add("http://127.0.0.1:" + mPort + "/");
            mListener.Start();
            mListener.BeginGetContext(Answer, null);

            mFlashAir = new FlashAir { IPAddress = "127.0.0.1:" + mPort };
            mFlashAir.WifiConfigInfo.NetworkName = "flashair_test";

            // the tray's delegate, set as the field: the property would also start the Wi-Fi thread
            mOldDelegate = mDelegateField.GetValue(FlashAirReceiver.Instance);
            mDelegateField.SetValue(FlashAirReceiver.Instance, mDelegate);
        }

        public void Dispose()
        {
            mDelegateField.SetValue(FlashAirReceiver.Instance, mOldDelegate);
            mListener.Close();
        }

        // The card: op=106 tells its MAC, op=100 lists a folder, any other GET is a file.
        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = mListener.EndGetContext(result);
                mListener.BeginGetContext(Answer, null);
            }
            catch (Exception)
            {
                return;
            }
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            byte[] body;
            lock (mFetched)
            {
                if (path == "/command.cgi")
                {
                    string op = context.Request.QueryString["op"];
                    string list;
                    body = Encoding.UTF8.GetBytes(op == "106" ? mMac + "\n"
                        : "WLANSD_FILELIST\r\n" + (mLists.TryGetValue(context.Request.QueryString["DIR"], out list) ? list : string.Empty));
                }
                else if (mFiles.TryGetValue(path, out body))
                {
                    mFetched.Add(path);
                }
                else
                {
                    context.Response.StatusCode = 404;
                    body = new byte[0];
                }
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private void PutFile(string folder, string name, int attributes, byte[] content)
        {
            lock (mFetched)
            {
                string list;
                mLists.TryGetValue(folder, out list);
                mLists[folder] = list + folder + "," + name + "," + content.Length + "," + attributes + "," + DATE_TIME + "\r\n";
                if (content.Length > 0)
                {
                    mFiles[folder + "/" + name] = content;
                }
            }
        }

        private string[] FetchedOnce()
        {
            lock (mFetched)
            {
                string[] fetched = mFetched.OrderBy(path => path).ToArray();
                mFetched.Clear();
                return fetched;
            }
        }

        // Sub-folders are walked, hidden/system entries and folders are not fetched, a name may hold a comma;
        // each file goes to the delegate with the card's MAC and its FAT date; what was filed never comes again,
        // what the delegate could not file comes again on the next visit.
        [Fact]
        public void NewFilesAreReceivedOnceAndHandedToTheDelegate()
        {
            PutFile("/DCIM", "100__TSB", 0x10, new byte[0]);
            PutFile("/DCIM", "FA000001.JPG", 0x02, Encoding.ASCII.GetBytes("hidden"));
            PutFile("/DCIM/100__TSB", "IMG_0001.JPG", 0x20, Encoding.ASCII.GetBytes("photo"));
            PutFile("/DCIM/100__TSB", "MOV,0002.MP4", 0x20, Encoding.ASCII.GetBytes("video"));
            mDelegate.Refuse.Add("MOV,0002.MP4");

            Assert.Equal(1, FlashAirReceiver.Instance.Receive(mFlashAir));
            string mac = mMac.Replace(':', '-');
            Assert.Equal(mac, mFlashAir.MacAddress);
            Assert.Equal(new[] { "/DCIM/100__TSB/IMG_0001.JPG", "/DCIM/100__TSB/MOV,0002.MP4" }, FetchedOnce());
            Assert.Equal(new[] { "IMG_0001.JPG|photo|" + mac + "|2023-05-17 10:30:20", "MOV,0002.MP4|video|" + mac + "|2023-05-17 10:30:20" }, mDelegate.Delivered);

            // the next visit fetches the refused file and the one new on the card, the one after nothing
            mDelegate.Delivered.Clear();
            PutFile("/DCIM/100__TSB", "IMG_0003.JPG", 0x20, Encoding.ASCII.GetBytes("second"));
            Assert.Equal(2, FlashAirReceiver.Instance.Receive(mFlashAir));
            Assert.Equal(new[] { "/DCIM/100__TSB/IMG_0003.JPG", "/DCIM/100__TSB/MOV,0002.MP4" }, FetchedOnce());
            Assert.Equal(0, FlashAirReceiver.Instance.Receive(mFlashAir));
            Assert.Empty(FetchedOnce());
        }

        // Each network's passphrase is kept in the helper's file and read back by a later run.
        [Fact]
        public void PassphrasesAreKeptPerNetwork()
        {
            string folder = TestEnvironment.NewFolder();
            WifiCameraInfoHelper cameras = new WifiCameraInfoHelper(Path.Combine(folder, "cameras.json"));
            cameras.SaveCameraPassphrase("GoPro-1", "first");
            cameras.SaveCameraPassphrase("Sony-2", "second");
            cameras.SaveCameraPassphrase("GoPro-1", "changed");
            FlashAirInfoHelper cards = new FlashAirInfoHelper(Path.Combine(folder, "flashairs.json"));
            cards.SaveFlashAirPassphrase("flashair_1", "card key");

            WifiCameraInfoHelper camerasLater = new WifiCameraInfoHelper(Path.Combine(folder, "cameras.json"));
            Assert.Equal("changed", camerasLater.LoadCameraPassphrase("GoPro-1"));
            Assert.Equal("second", camerasLater.LoadCameraPassphrase("Sony-2"));
            Assert.Equal(string.Empty, camerasLater.LoadCameraPassphrase("flashair_1"));
            FlashAirInfoHelper cardsLater = new FlashAirInfoHelper(Path.Combine(folder, "flashairs.json"));
            Assert.Equal("card key", cardsLater.LoadFlashAirPassphrase("flashair_1"));
            Assert.Equal(string.Empty, cardsLater.LoadFlashAirPassphrase("GoPro-1"));
        }
    }
}
