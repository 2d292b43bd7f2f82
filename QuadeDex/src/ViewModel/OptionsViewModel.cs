using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using AlnoRexCloud.Data;
using ConfigData;
using QuadeDex.Data;

namespace QuadeDex.ViewModel
{
    /// <summary>
    /// The options window's model: the cards' settings being edited, written to the settings by Commit().
    /// </summary>
    public class OptionsViewModel
    {
        private ObservableCollection<MobiCardSetting> mMobiCardSettings;

        public OptionsViewModel()
        {
            mMobiCardSettings = new ObservableCollection<MobiCardSetting>(ConfigDataManager.Instance.MobiCardList.Select(card => new MobiCardSetting(card)));
            ConfigDataManager.Instance.DeactivateMobiCardEvent += Instance_DeactivateMobiCardEvent;
        }

        private void Instance_DeactivateMobiCardEvent(object sender, DeactivateMobiCardEventArgs e)
        {
            MobiCardSetting setting = mMobiCardSettings.FirstOrDefault(item => item.MobiCardData == e.oldMobiCardData);
            if (setting != null)
            {
                mMobiCardSettings.Remove(setting);
            }
        }

        public ObservableCollection<MobiCardSetting> MobiCardSettings
        {
            get { return mMobiCardSettings; }
        }

        public FlashAirViewModel FlashAirViewModel { get; set; }

        public WifiCameraViewModel WifiCameraViewModel { get; set; }

        public string UserMail
        {
            get
            {
                UserInfoDataWrapper wrapper = CloudDataManager.Instance.UserInfoDataWrapper;
                return wrapper == null ? string.Empty : wrapper.UserInfoData.email;
            }
        }

        public string ExpireDate
        {
            get
            {
                UserInfoDataWrapper wrapper = CloudDataManager.Instance.UserInfoDataWrapper;
                return wrapper == null ? string.Empty : wrapper.ExpireDateTime.ToShortDateString();
            }
        }

        public void Commit()
        {
            foreach (MobiCardSetting setting in mMobiCardSettings)
            {
                setting.Commit();
            }
            ConfigDataHelper.Instance.SaveConfigData();
        }

        public void Dispose()
        {
            ConfigDataManager.Instance.DeactivateMobiCardEvent -= Instance_DeactivateMobiCardEvent;
        }

        /// <summary>
        /// One card's settings as the user edits them.
        /// </summary>
        public class MobiCardSetting : INotifyPropertyChanged
        {
            private string mPhotosDestination;
            private string mVideosDestination;
            private string mRAWDestination;

            public MobiCardSetting(MobiCardData data)
            {
                MobiCardData = data;
                mPhotosDestination = data.PhotosDestination;
                mVideosDestination = data.VideosDestination;
                mRAWDestination = data.RAWDestination;
                IsPhotoChecked = data.IsPhotoChecked;
                IsVideoChecked = data.IsVideoChecked;
                IsRAWChecked = data.IsRAWChecked;
                IsRAWEnable = data.IsRAWEnable;
                IsAutoConnect = data.IsAutoConnect;
                TimeOutOption = data.TimeOutOption;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public MobiCardData MobiCardData { get; private set; }

            public string PhotosDestination
            {
                get { return mPhotosDestination; }
                set { mPhotosDestination = value; OnPropertyChanged(); }
            }

            public string VideosDestination
            {
                get { return mVideosDestination; }
                set { mVideosDestination = value; OnPropertyChanged(); }
            }

            public string RAWDestination
            {
                get { return mRAWDestination; }
                set { mRAWDestination = value; OnPropertyChanged(); }
            }

            public bool IsPhotoChecked { get; set; }
            public bool IsVideoChecked { get; set; }
            public bool IsRAWChecked { get; set; }
            public bool IsRAWEnable { get; set; }
            public bool IsAutoConnect { get; set; }
            public int TimeOutOption { get; set; }

            public void Commit()
            {
                MobiCardData.PhotosDestination = mPhotosDestination;
                MobiCardData.VideosDestination = mVideosDestination;
                MobiCardData.RAWDestination = mRAWDestination;
                MobiCardData.IsPhotoChecked = IsPhotoChecked;
                MobiCardData.IsVideoChecked = IsVideoChecked;
                MobiCardData.IsRAWChecked = IsRAWChecked;
                MobiCardData.IsRAWEnable = IsRAWEnable;
                MobiCardData.IsAutoConnect = IsAutoConnect;
                MobiCardData.TimeOutOption = TimeOutOption;
            }

            private void OnPropertyChanged([CallerMemberName] string name = null)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(name));
                }
            }
        }
    }
}
