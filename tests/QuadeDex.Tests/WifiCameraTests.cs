using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ConfigData;
using QuadeDex.Core;
using QuadeDex.Data;
using Xunit;

namespace QuadeDex.Tests
{
    // A Wi-Fi camera other than a GoPro received through the camera SDK, which stubs/bsptpWrapper stands in for
    // (built beside the tests): its camera is the folder that BSPTP_CAMERA_FOLDER names.
    public class WifiCameraTests : IDisposable
    {
        // CameraMediaRecipientDelegate files into the camera's folders of the settings: this one records what the
        // receiver hands it instead.
        private class RecordingDelegate : CameraMediaRecipientDelegate
        {
            public readonly List<string> Delivered = new List<string>();

            public RecordingDelegate() : base(null)
            {
            }

            public override string CardDeliveredMedia(string cardDeliveredMedia, string spoolFilePath, string macAddress, int deliveryFlags, string dateTimeStr)
            {
                Delivered.Add(Path.GetFileName(spoolFilePath) + "|" + File.ReadAllText(spoolFilePath).Length + "|" + macAddress);
                return spoolFilePath;
            }
        }

        // The stand-in reads the native environment, which Environment.SetEnvironmentVariable leaves as it is here.
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        private readonly FieldInfo mDelegateField = typeof(WifiCameraReceiver).GetField("mCameraMediaRecipientDelegate", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly object mOldDelegate;
        private readonly RecordingDelegate mDelegate = new RecordingDelegate();

        public WifiCameraTests()
        {
            // the tray's delegate, set as the field: the property would also start the Wi-Fi thread
            mOldDelegate = mDelegateField.GetValue(WifiCameraReceiver.Instance);
            mDelegateField.SetValue(WifiCameraReceiver.Instance, mDelegate);
        }

        public void Dispose()
        {
            mDelegateField.SetValue(WifiCameraReceiver.Instance, mOldDelegate);
        }

        private string[] ReceiveSdk(WifiCamera camera)
        {
            mDelegate.Delivered.Clear();
            WifiCameraReceiver.Instance.ReceiveSdk(camera, "127.0.0.1");
            return mDelegate.Delivered.ToArray();
        }

        // The photos are received whole (one larger than the SDK's blocks) and handed to the delegate with the
        // camera's MAC; the video only once the camera's videos are transferred; nothing twice; a camera that is not
        // found gives nothing.
        [Fact]
        public void NewPhotosAreReceivedOnceAndVideosOnlyWhenTransferred()
        {
            string folder = TestEnvironment.NewFolder();
            File.WriteAllText(Path.Combine(folder, "DSC00001.JPG"), new string('p', 200000));
            File.WriteAllText(Path.Combine(folder, "DSC00002.JPG"), "photo");
            File.WriteAllText(Path.Combine(folder, "MAH00003.MP4"), "video");
            string mac = string.Join("-", Guid.NewGuid().ToByteArray().Take(6).Select(b => b.ToString("X2")));
            WifiCamera camera = new WifiCamera { MacAddress = mac, IsVideoTransfer = false };
            setenv("BSPTP_CAMERA_FOLDER", folder, 1);

            Assert.Equal(new[] { "DSC00001.JPG|200000|" + mac, "DSC00002.JPG|5|" + mac }, ReceiveSdk(camera));
            camera.IsVideoTransfer = true;
            Assert.Equal(new[] { "MAH00003.MP4|5|" + mac }, ReceiveSdk(camera));
            Assert.Empty(ReceiveSdk(camera));

            File.WriteAllText(Path.Combine(folder, "DSC00004.JPG"), "later");
            Directory.Move(folder, folder + "-away");
            Assert.Empty(ReceiveSdk(camera));
        }
    }
}
