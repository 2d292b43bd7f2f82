using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using Logger;

namespace QuadeDex.Upload
{
    // A file dropped for upload, with its upload progress and a small thumbnail for the drag-and-drop list.
    public class DragDropUploadItem : INotifyPropertyChanged
    {
        private const int THUMB_WIDTH = 64;

        private int mProgressValue;
        private object mThumb;

        public event PropertyChangedEventHandler PropertyChanged;

        public DragDropUploadItem(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; private set; }

        public int ProgressValue
        {
            get { return mProgressValue; }
            set
            {
                mProgressValue = value;
                OnPropertyChanged("ProgressValue");
            }
        }

        // A frozen BitmapImage once LoadThumb has run (object, so that the item stays free of WPF until then).
        public object Thumb
        {
            get { return mThumb; }
        }

        public void LoadThumb()
        {
            if (mThumb != null)
            {
                return;
            }
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = THUMB_WIDTH;
                image.UriSource = new Uri(FilePath);
                image.EndInit();
                image.Freeze();
                mThumb = image;
                OnPropertyChanged("Thumb");
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogWarn(string.Format("No thumbnail for {0}: {1}", FilePath, e.Message));
            }
        }

        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
