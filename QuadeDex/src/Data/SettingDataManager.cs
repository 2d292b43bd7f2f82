using System;
using ConfigData;
using ConfigData.Utility;

namespace QuadeDex.Data
{
    public sealed class SettingDataManager
    {
        private const int TRANSFER_MODE = 34;
        private const int RAW_TRANSFER_MODE = 546;

        private static readonly SettingDataManager mInstance = new SettingDataManager();
        public static SettingDataManager Instance { get { return mInstance; } }

        private Card mCard = NewCard();

        private SettingDataManager()
        {
        }

        public Card Card
        {
            get { return mCard; }
        }

        public string MACAddress
        {
            get { return mCard.MacAddress; }
        }

        public string UploadKey
        {
            get { return mCard.UploadKey; }
        }

        public bool IsMobiPro
        {
            get { return mCard.IsMobiPro; }
            set { mCard.IsMobiPro = value; }
        }

        public int TransferMode
        {
            get { return (mCard.IsRAWEnable && mCard.IsMobiPro) ? RAW_TRANSFER_MODE : TRANSFER_MODE; }
        }

        public long TransferModeTimestamp { get; private set; }

        public string PhotosPath
        {
            get { return FindMedia(settings_cAlnoRexMediaTypes.PHOTO).Folder; }
        }

        public string VideosPath
        {
            get { return FindMedia(settings_cAlnoRexMediaTypes.VIDEO).Folder; }
        }

        public string RAWPath
        {
            get { return FindMedia(settings_cAlnoRexMediaTypes.RAW).Folder; }
        }

        public bool IsOrganizePhotosByDate
        {
            get { return FindMedia(settings_cAlnoRexMediaTypes.PHOTO).AddDate == (int)DateFolderSetting.YearMonthDay; }
        }

        public bool IsOrganizeVideosByDate
        {
            get { return FindMedia(settings_cAlnoRexMediaTypes.VIDEO).AddDate == (int)DateFolderSetting.YearMonthDay; }
        }

        public bool IsOrganizeRAWByDate
        {
            get { return FindMedia(settings_cAlnoRexMediaTypes.RAW).AddDate == (int)DateFolderSetting.YearMonthDay; }
        }

        public void SetConfigInfo(string ssidName, string activationCode, string macAddress, string entropy)
        {
            Card card = NewCard();
            card.MacAddress = macAddress;
            card.UploadKey = entropy;
            card.ConfigInfo.SSIDName = ssidName;
            card.ConfigInfo.KeyInfo = activationCode;
            card.ConfigInfo.CustomName = ssidName;
            mCard = card;
            TransferModeTimestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private Media FindMedia(settings_cAlnoRexMediaTypes type)
        {
            return mCard.MediaTypes.Find(item => item.Type == ((int)type).ToString());
        }

        private static Card NewCard()
        {
            Card card = new Card();
            card.MediaTypes.Add(new Media() { Type = ((int)settings_cAlnoRexMediaTypes.PHOTO).ToString() });
            card.MediaTypes.Add(new Media() { Type = ((int)settings_cAlnoRexMediaTypes.VIDEO).ToString() });
            card.MediaTypes.Add(new Media() { Type = ((int)settings_cAlnoRexMediaTypes.RAW).ToString() });
            return card;
        }
    }
}
