using System;
using System.IO;
using Logger;

namespace QuadeDex.Utilities
{
    // The AlnoRex cards that sit in a card reader: removable drives holding the card's activation code.
    public class MobiCardDeviceMap
    {
        // A card keeps its activation code in this text file at the root of its storage.
        private const string ACTIVATION_CODE_FILE = "ActivationCode.txt";

        // The activation code of the first card found in a card reader, empty when there is none.
        public string LoadCardAndAttemptActivationCodeRetreival()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    string path = Path.Combine(drive.RootDirectory.FullName, ACTIVATION_CODE_FILE);
                    if (drive.DriveType == DriveType.Removable && drive.IsReady && File.Exists(path))
                    {
                        string code = File.ReadAllText(path).Trim();
                        if (code.Length > 0)
                        {
                            return code;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogHelper.Instance.LogWarn("Reading the activation code on " + drive.Name + " failed: " + e.Message);
                }
            }
            return string.Empty;
        }
    }
}
