using QuadeDex.Data;
using QuadeDex.Utilities;
using QuadeDex.WizardPage;

namespace QuadeDex.LordaRex.ViewModel
{
    public delegate void PreviewImageUpdateEventHandler(string path);

    // The page that shows the first photo the card sent while it was being activated.
    public class PreviewPageViewModel : WizardPageViewModelBase
    {
        private PreviewImageUpdateEventHandler mPreviewImageUpdateEvent;
        private string mPreviewPath;
        private bool mIsSuccess;

        // A view that joins after the photo arrived is given it at once.
        public event PreviewImageUpdateEventHandler PreviewImageUpdateEvent
        {
            add
            {
                mPreviewImageUpdateEvent += value;
                if (mPreviewPath != null)
                {
                    value(mPreviewPath);
                }
            }
            remove { mPreviewImageUpdateEvent -= value; }
        }

        // Set by the view once it shows the photo.
        public bool IsSuccess
        {
            get { return mIsSuccess; }
            set { mIsSuccess = value; OnPropertyChanged("IsSuccess"); }
        }

        // A card that is not a MobiPro card is done after its preview.
        public override string NextButtonTitle
        {
            get { return SettingDataManager.Instance.IsMobiPro ? base.NextButtonTitle : StringResource.GetString("Finish_String"); }
        }

        public void ShowPreview(string path)
        {
            mPreviewPath = path;
            if (mPreviewImageUpdateEvent != null)
            {
                mPreviewImageUpdateEvent(path);
            }
        }

        public override void Init()
        {
            IsSuccess = false;
        }

        public override void OnPrev()
        {
        }

        public override void OnNext()
        {
        }

        public override bool OnPreviewNext()
        {
            return mPreviewPath != null;
        }
    }
}
