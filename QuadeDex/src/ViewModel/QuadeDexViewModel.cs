using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using AlnoRexCloud.Utilities;
using NordaTor.Utilities;
using QuadeDex.Data;
using QuadeDex.Utilities;

namespace QuadeDex.ViewModel
{
    public class QuadeDexViewModel : INotifyPropertyChanged
    {
        public delegate void MobiCardsStatusChangedDelegate(MobiCardData data);

        private int mUploadProgress;
        private ImageSource mThumbSource;
        private bool mShowThumbnailPreview;
        private string mCurrentPhotoFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AlnoRex " + StringResource.GetString("Photos_String"));
        private string mCurrentVideoFolder = DBFolderManager.GetDefaultVideoFolder();

        public QuadeDexViewModel()
        {
            EventHandlerHelper.Instance.RecentFolderChangedEvent += RecentFolderChanged;
            WatchMobiCards();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event MobiCardsStatusChangedDelegate MobiCardsStatusChangedEvent;
        public event EventHandler AvailableCardViewsChanged;

        public int UploadProgress
        {
            get { return mUploadProgress; }
            set { mUploadProgress = value; OnPropertyChanged("UploadProgress"); }
        }

        public ImageSource ThumbSource
        {
            get { return mThumbSource; }
            set { mThumbSource = value; OnPropertyChanged("ThumbSource"); }
        }

        public bool ShowThumbnailPreview
        {
            get { return mShowThumbnailPreview; }
            set { mShowThumbnailPreview = value; OnPropertyChanged("ShowThumbnailPreview"); }
        }

        public string CurrentPhotoFolder
        {
            get { return mCurrentPhotoFolder; }
        }

        public string CurrentVideoFolder
        {
            get { return mCurrentVideoFolder; }
        }

        public void FireAvailableCardViewsChanged()
        {
            // cards activated since the last call join the watched registry
            WatchMobiCards();
            if (AvailableCardViewsChanged != null)
            {
                AvailableCardViewsChanged(this, EventArgs.Empty);
            }
        }

        private void WatchMobiCards()
        {
            foreach (MobiCardData card in ConfigDataManager.Instance.MobiCardList)
            {
                card.MobiCardStatusChanged -= MobiCardStatusChanged;
                card.MobiCardStatusChanged += MobiCardStatusChanged;
            }
        }

        private void MobiCardStatusChanged(object sender, EventArgs e)
        {
            if (MobiCardsStatusChangedEvent != null)
            {
                MobiCardsStatusChangedEvent((MobiCardData)sender);
            }
        }

        private void RecentFolderChanged(string folderPath, MediaType mediaType)
        {
            if (mediaType == MediaType.Video)
            {
                mCurrentVideoFolder = folderPath;
                OnPropertyChanged("CurrentVideoFolder");
            }
            else
            {
                mCurrentPhotoFolder = folderPath;
                OnPropertyChanged("CurrentPhotoFolder");
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
