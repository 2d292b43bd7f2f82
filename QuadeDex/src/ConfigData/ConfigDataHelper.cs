using System;
using System.IO;
using System.Xml.Serialization;
using OldConfig = QuadeDex.Data.OldVersion;

namespace ConfigData
{
    public sealed class ConfigDataHelper
    {
        private const string CONFIG_FILE_NAME = "Settings.xml";
        private const string OLD_CONFIG_FILE_NAME = "Config.xml";
        private const int OLD_RAW_TRANSFER_MODE = 546;

        private static readonly ConfigDataHelper mInstance = new ConfigDataHelper(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoRex"));
        public static ConfigDataHelper Instance { get { return mInstance; } }

        private readonly object mLocker = new object();
        private readonly string mFolder;
        private ConfigData mConfigData;

        public ConfigDataHelper(string folder)
        {
            mFolder = folder;
        }

        public ConfigData ConfigData
        {
            get
            {
                lock (mLocker)
                {
                    if (mConfigData == null)
                    {
                        mConfigData = LoadConfigData();
                    }
                    return mConfigData;
                }
            }
        }

        public void SaveConfigData()
        {
            lock (mLocker)
            {
                try
                {
                    Directory.CreateDirectory(mFolder);
                    using (FileStream stream = File.Create(Path.Combine(mFolder, CONFIG_FILE_NAME)))
                    {
                        new XmlSerializer(typeof(ConfigData)).Serialize(stream, this.ConfigData);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogHelper.Instance.LogError("SaveConfigData error = " + ex.ToString());
                }
            }
        }

        private ConfigData LoadConfigData()
        {
            string path = Path.Combine(mFolder, CONFIG_FILE_NAME);
            string oldPath = Path.Combine(mFolder, OLD_CONFIG_FILE_NAME);
            try
            {
                if (File.Exists(path))
                {
                    using (FileStream stream = File.OpenRead(path))
                    {
                        return (ConfigData)new XmlSerializer(typeof(ConfigData)).Deserialize(stream);
                    }
                }
                if (File.Exists(oldPath))
                {
                    using (FileStream stream = File.OpenRead(oldPath))
                    {
                        return FromOldVersion((OldConfig.ConfigData)new XmlSerializer(typeof(OldConfig.ConfigData)).Deserialize(stream));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogHelper.Instance.LogError("LoadConfigData error = " + ex.ToString());
                // the next save writes over the settings file: keep the one that could not be read beside it
                if (File.Exists(path))
                {
                    try
                    {
                        File.Copy(path, path + ".bak", true);
                    }
                    catch (Exception copyEx)
                    {
                        Logger.LogHelper.Instance.LogError("Keeping the unreadable settings failed: " + copyEx.Message);
                    }
                }
            }
            return new ConfigData();
        }

        private static ConfigData FromOldVersion(OldConfig.ConfigData oldConfigData)
        {
            Logger.LogHelper.Instance.LogInfo("Carry over the cards of config version " + oldConfigData.version);
            ConfigData configData = new ConfigData();
            foreach (OldConfig.Card oldCard in oldConfigData.Cards)
            {
                Card card = new Card();
                card.MacAddress = oldCard.MacAddress;
                card.UploadKey = oldCard.UploadKey;
                card.IsRAWEnable = oldCard.TransferMode == OLD_RAW_TRANSFER_MODE;
                string[] mac = oldCard.MacAddress.Split('-');
                if (mac.Length == 6)
                {
                    card.ConfigInfo.SSIDName = "AlnoRex Card " + (mac[3] + mac[4] + mac[5]).ToLower();
                    card.ConfigInfo.CustomName = card.ConfigInfo.SSIDName;
                }
                foreach (OldConfig.Media oldMedia in oldCard.MediaTypes)
                {
                    card.MediaTypes.Add(new Media() { Type = oldMedia.Type, Folder = oldMedia.Folder ?? string.Empty, AddDate = oldMedia.AddDate });
                }
                configData.Cards.Add(card);
            }
            return configData;
        }
    }
}
