using System.ComponentModel;

namespace QuadeDex.WizardPage
{
    // A page of the activation wizard: ActivateAlnoRexWizardViewModel calls Init when the page is shown,
    // OnPreviewNext (false keeps the page) and OnNext when the user goes on, OnPrev when the user goes back.
    public abstract class WizardPageViewModelBase : INotifyPropertyChanged
    {
        protected bool mIsInputValid;
        private string mErrorPrompt = string.Empty;
        private bool mIsCancelable = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public abstract void Init();

        public abstract void OnPrev();

        public abstract void OnNext();

        public abstract bool OnPreviewNext();

        public virtual string NextButtonTitle
        {
            get { return "Next"; }
        }

        public virtual bool IsNextValid()
        {
            return true;
        }

        public string ErrorPrompt
        {
            get { return mErrorPrompt; }
            set { mErrorPrompt = value; OnPropertyChanged("ErrorPrompt"); }
        }

        public bool IsCancelable
        {
            get { return mIsCancelable; }
            set { mIsCancelable = value; OnPropertyChanged("IsCancelable"); }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
