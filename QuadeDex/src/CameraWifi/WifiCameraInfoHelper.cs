using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace QuadeDex.CameraWifi
{
    // Keeps the passphrase of each camera network (by SSID) in a file beside the settings, protected for the user on Windows.
    public sealed class WifiCameraInfoHelper
    {
        private static readonly WifiCameraInfoHelper mInstance = new WifiCameraInfoHelper(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoRex", "CameraPassphrases.json"));
        public static WifiCameraInfoHelper Instance { get { return mInstance; } }

        private readonly object mLocker = new object();
        private readonly string mFile;
        private Dictionary<string, string> mPassphrases;

        public WifiCameraInfoHelper(string file)
        {
            mFile = file;
        }

        public void SaveCameraPassphrase(string ssidName, string passphrase)
        {
            lock (mLocker)
            {
                Passphrases[ssidName ?? string.Empty] = Protect(passphrase);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(mFile));
                    File.WriteAllText(mFile, JsonConvert.SerializeObject(mPassphrases));
                }
                catch (Exception ex)
                {
                    Logger.LogHelper.Instance.LogError("SaveCameraPassphrase error = " + ex.ToString());
                }
            }
        }

        public string LoadCameraPassphrase(string ssidName)
        {
            lock (mLocker)
            {
                string passphrase;
                return Passphrases.TryGetValue(ssidName ?? string.Empty, out passphrase) ? Unprotect(passphrase) : string.Empty;
            }
        }

        private Dictionary<string, string> Passphrases
        {
            get
            {
                if (mPassphrases == null)
                {
                    try
                    {
                        if (File.Exists(mFile))
                        {
                            mPassphrases = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(mFile));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogHelper.Instance.LogError("LoadCameraPassphrase error = " + ex.ToString());
                    }
                    mPassphrases = mPassphrases ?? new Dictionary<string, string>();
                }
                return mPassphrases;
            }
        }

        private static string Protect(string passphrase)
        {
            byte[] data = Encoding.UTF8.GetBytes(passphrase ?? string.Empty);
            return Convert.ToBase64String(Environment.OSVersion.Platform == PlatformID.Win32NT ? Dpapi(data, true) : data);
        }

        private static string Unprotect(string passphrase)
        {
            byte[] data = Convert.FromBase64String(passphrase);
            return Encoding.UTF8.GetString(Environment.OSVersion.Platform == PlatformID.Win32NT ? Dpapi(data, false) : data);
        }

        private static byte[] Dpapi(byte[] data, bool protect)
        {
            return protect ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)
                           : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }
    }
}
