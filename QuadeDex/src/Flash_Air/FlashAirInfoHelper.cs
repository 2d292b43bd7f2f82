using System;
using System.IO;
using QuadeDex.CameraWifi;

namespace QuadeDex.Flash_Air
{
    // Keeps the passphrase of each FlashAir card network (by SSID) beside the settings, in the cameras' way.
    public sealed class FlashAirInfoHelper
    {
        private static readonly FlashAirInfoHelper mInstance = new FlashAirInfoHelper(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoRex", "FlashAirPassphrases.json"));
        public static FlashAirInfoHelper Instance { get { return mInstance; } }

        private readonly WifiCameraInfoHelper mStore;

        public FlashAirInfoHelper(string file)
        {
            mStore = new WifiCameraInfoHelper(file);
        }

        public void SaveFlashAirPassphrase(string ssidName, string passphrase)
        {
            mStore.SaveCameraPassphrase(ssidName, passphrase);
        }

        public string LoadFlashAirPassphrase(string ssidName)
        {
            return mStore.LoadCameraPassphrase(ssidName);
        }
    }
}
