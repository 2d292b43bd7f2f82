using System;
using System.ComponentModel;
using AlnoRexCloud.Command;
using AlnoRexCloud.Data;
using QuadeDex.CloudTransfer;
using QuadeDex.Upload;
using QuadeDex.Utilities;

namespace QuadeDex.ViewModel
{
    // The tray's cloud panel (LoginMenuItemView): the account that logs in and the state of its cloud transfers.
    public class CloudTrayViewModel : INotifyPropertyChanged, ICloudLogin
    {
        private string mCurrentUserMail = string.Empty;
        private string mCurrentUserPassword = string.Empty;
        private bool mIsEmailError;
        private bool mIsPasswordError;
        private CloudAccountStatus mCloudAccountStatus = CloudAccountStatus.CONNECTION_NOT_SET;
        private DateTime mExpireDataTime = DateTime.Now;
        private bool mIsTransferring;
        private bool mIsPaused;
        private FileWatcherUploader mFileWatcherUploader;

        public event PropertyChangedEventHandler PropertyChanged;

        // The password box is not bound: it follows CurrentUserPassword through this event.
        public event EventHandler PasswordChangedEvent;

        public string CurrentUserMail
        {
            get { return mCurrentUserMail; }
            set { mCurrentUserMail = value; OnPropertyChanged("CurrentUserMail"); }
        }

        public string CurrentUserPassword
        {
            get { return mCurrentUserPassword; }
            set
            {
                mCurrentUserPassword = value;
                if (PasswordChangedEvent != null)
                {
                    PasswordChangedEvent(this, EventArgs.Empty);
                }
            }
        }

        public bool IsEmailError
        {
            get { return mIsEmailError; }
            set { mIsEmailError = value; OnPropertyChanged("IsEmailError"); }
        }

        public bool IsPasswordError
        {
            get { return mIsPasswordError; }
            set { mIsPasswordError = value; OnPropertyChanged("IsPasswordError"); }
        }

        public CloudAccountStatus CloudAccountStatus
        {
            get { return mCloudAccountStatus; }
            set
            {
                mCloudAccountStatus = value;
                OnPropertyChanged("CloudAccountStatus");
                OnPropertyChanged("IsConnecting");
                OnPropertyChanged("IsLoggedIn");
                OnPropertyChanged("IsLoggedOut");
            }
        }

        // The panel's states, for its Visibility bindings.
        public bool IsConnecting
        {
            get { return mCloudAccountStatus == CloudAccountStatus.Connecting; }
        }

        public bool IsLoggedIn
        {
            get { return mCloudAccountStatus == CloudAccountStatus.Login_Success; }
        }

        public bool IsLoggedOut
        {
            get { return !IsConnecting && !IsLoggedIn; }
        }

        // The end of the account's paid subscription.
        public DateTime ExpireDataTime
        {
            get { return mExpireDataTime; }
            set { mExpireDataTime = value; OnPropertyChanged("ExpireDataTime"); }
        }

        public bool IsTransferring
        {
            get { return mIsTransferring; }
        }

        public bool IsPaused
        {
            get { return mIsPaused; }
        }

        // After a log-in: the errors are cleared, the delivered files go up, the account's media come down and
        // new deliveries are watched.
        public void Start()
        {
            IsEmailError = false;
            IsPasswordError = false;
            mFileWatcherUploader = FileWatcherUploader.Instance;
            AlnoRexTransferManager.Instance.Resume();
            AlnoRexTransferManager.Instance.AddOperation(CloudOperationType.Upload);
            AlnoRexTransferManager.Instance.AddOperation(CloudOperationType.Download);
            UpdateManualMode();
        }

        public void Pause()
        {
            AlnoRexTransferManager.Instance.Pause();
            UpdateManualMode();
        }

        public void Resume()
        {
            if (AlnoRexTransferManager.Instance.PreCloudCheck())
            {
                AlnoRexTransferManager.Instance.Resume();
            }
            UpdateManualMode();
        }

        // The program ends: the transfers stop.
        public void Close()
        {
            AlnoRexTransferManager.Instance.Stop();
        }

        // The account is forgotten: its token here and on disk, the password; the transfers pause and the
        // drag-and-drop list is saved until the next log-in. A log-in that failed or was cancelled ends here too.
        public void Logout()
        {
            if (CloudDataManager.Instance.AuthorizationData != null)
            {
                AlnoRexTransferManager.Instance.Pause();
                DragDropUploadHelper.Instance.Close();
                CloudDataManager.Instance.AuthorizationData = null;
                CloudDataManager.Instance.UserInfoDataWrapper = null;
                UserPasswordHelper.Instance.SaveAuthorization(null);
            }
            CurrentUserPassword = string.Empty;
            CloudAccountStatus = CloudAccountStatus.CONNECTION_NOT_SET;
            UpdateManualMode();
        }

        // Reads whether the cloud transfers run or were paused, for the panel (called when the tray menu opens).
        public void UpdateManualMode()
        {
            mIsTransferring = AlnoRexTransferManager.Instance.IsTransferring;
            mIsPaused = AlnoRexTransferManager.Instance.IsPaused;
            OnPropertyChanged("IsTransferring");
            OnPropertyChanged("IsPaused");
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
