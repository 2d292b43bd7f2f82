using System;
using System.ComponentModel;
using QuadeDex.Data;
using QuadeDex.Utilities;

namespace QuadeDex.View
{
    // One card row: the card, its status text and its connect/disconnect button.
    public class MobiCardView : INotifyPropertyChanged
    {
        protected string mMobiCardName;
        private string mMobiCardDesc = string.Empty;
        private MobiCardData mMobiCardData;

        public MobiCardView(MobiCardData mobiCardData)
        {
            mMobiCardData = mobiCardData;
            mMobiCardName = mobiCardData.DisplayName;
            mMobiCardData.MobiCardStatusChanged += new EventHandler(mMobiCardData_MobiCardStatusChanged);
            mMobiCardData.UploadProgressChanged += new EventHandler(mMobiCardData_UploadProgressChanged);
            MobiCardStatus = mobiCardData.MobiCardStatus;
        }

        private void mMobiCardData_MobiCardStatusChanged(object sender, EventArgs e)
        {
            MobiCardStatus = mMobiCardData.MobiCardStatus;
        }

        private void mMobiCardData_UploadProgressChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("UploadProgress");
        }

        // A row that is replaced stops following its card, which outlives it.
        public void Release()
        {
            mMobiCardData.MobiCardStatusChanged -= new EventHandler(mMobiCardData_MobiCardStatusChanged);
            mMobiCardData.UploadProgressChanged -= new EventHandler(mMobiCardData_UploadProgressChanged);
        }

        public MobiCardData MobiCardData
        {
            get { return mMobiCardData; }
        }

        public virtual MobiCardStatus MobiCardStatus
        {
            get { return mMobiCardData.MobiCardStatus; }
            set
            {
                mMobiCardData.MobiCardStatus = value;
                if ((value & MobiCardStatus.Transferring) != 0)
                {
                    MobiCardDesc = StringResource.GetString("Transfering_Title");
                }
                else if ((value & MobiCardStatus.Connected) != 0)
                {
                    MobiCardDesc = StringResource.GetString("Connected_Title");
                }
                else if ((value & MobiCardStatus.Available) != 0)
                {
                    MobiCardDesc = StringResource.GetString("Available_Title");
                }
                else
                {
                    MobiCardDesc = StringResource.GetString("Unavailable_Title");
                }
                ResetTransfer();
                OnPropertyChanged("MobiCardStatus");
                OnPropertyChanged("IsTransferring");
                OnPropertyChanged("ActionButtonContent");
            }
        }

        public string MobiCardDesc
        {
            get { return mMobiCardDesc; }
            set
            {
                mMobiCardDesc = value;
                OnPropertyChanged("MobiCardDesc");
            }
        }

        public bool IsTransferring
        {
            get { return (MobiCardStatus & MobiCardStatus.Transferring) != 0; }
        }

        public int UploadProgress
        {
            get { return mMobiCardData.UploadProgress; }
        }

        public string ActionButtonContent
        {
            get { return (MobiCardStatus & MobiCardStatus.Connected) != 0 ? "Disconnect" : "Connect"; }
        }

        // A row whose card no longer transfers shows no progress.
        public void ResetTransfer()
        {
            if ((MobiCardStatus & MobiCardStatus.Transferring) == 0)
            {
                mMobiCardData.UploadProgress = 0;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
