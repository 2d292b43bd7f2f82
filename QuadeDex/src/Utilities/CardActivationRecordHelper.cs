using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ConfigData;
using NordaTor.Utilities;

namespace QuadeDex.Utilities
{
    /// <summary>
    /// Keeps the record of the cards activated on this machine while no cloud account is logged in: each card of
    /// the settings, by MAC address, with the time it was first recorded, in the cloud data folder.
    /// </summary>
    public sealed class CardActivationRecordHelper
    {
        private const string RECORD_FILE_NAME = "activation.record";
        private static readonly CardActivationRecordHelper mInstance = new CardActivationRecordHelper();
        private Thread mRecordThread;

        public static CardActivationRecordHelper Instance
        {
            get { return mInstance; }
        }

        public void UpdateActivationRecord()
        {
            List<string> macAddresses = ConfigDataHelper.Instance.ConfigData.Cards.Select(card => card.MacAddress).ToList();
            mRecordThread = new Thread(() => WriteActivationRecord(macAddresses));
            mRecordThread.IsBackground = true;
            mRecordThread.Start();
        }

        private static void WriteActivationRecord(List<string> macAddresses)
        {
            try
            {
                string path = Path.Combine(DBFolderManager.GetCloudLocation(), RECORD_FILE_NAME);
                HashSet<string> recorded = new HashSet<string>(File.Exists(path) ? File.ReadAllLines(path).Select(line => line.Split('\t')[0]) : new string[0]);
                File.AppendAllLines(path, macAddresses.Where(mac => !recorded.Contains(mac)).Select(mac => mac + "\t" + DateTime.Now.ToString("s")));
            }
            catch (Exception ex)
            {
                Logger.LogHelper.Instance.LogError("Update activation record failed: " + ex.Message);
            }
        }

        public void Dispose()
        {
            if (mRecordThread != null)
            {
                mRecordThread.Join();
                mRecordThread = null;
            }
        }
    }
}
