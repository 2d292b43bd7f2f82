/*
 * Wraps one persisted Card record for the UI, reading and writing its settings straight through to
 * the Card, its ConfigInfo and its photo, video and optional RAW Media entries. Runtime state
 * (status flags, upload progress, thumbnail) lives only in this object, and each of those setters
 * raises its change event only when the value really changes. A 15-second timer, restarted by
 * StartLastphotoDetectTimer, fires once after calls stop, clearing the LastPhotoInRoll flag and
 * raising LastPhotoInRollEvent. Deactive drops the Card from the shared config's card list.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Timers;
using ConfigData;

namespace QuadeDex.Data
{
    public class MobiCardData : IMobiSourceData
    {
        #region Constants
        public const string DEFAULT_UPLOADKEY = "00000000000000000000000000000000";
        #endregion
        #region Members
        private int mUploadProgress;
        private MobiCardStatus mMobiCardStatus;
        private Card mCard;
        private ConfigInfo mConfigInfo;
        private int mIndex;
        private System.Drawing.Image mThumbImage;
        /// <summary>
        /// Starts as IntPtr.Zero; this class only stores and returns it.
        /// </summary>
        IntPtr mAlnoRexMobiProSetting = IntPtr.Zero;

        /// <summary>
        /// One timer per card; the constructor sets its 15 s interval and attaches its handler.
        /// </summary>
        System.Timers.Timer mLastphotoDetectTimer = new System.Timers.Timer();

        private Media mVideoMedia;
        private Media mPhotoMedia;
        private Media mRAWMedia;
        #endregion
        #region MobiCardData properties

        public bool IsRequestConnect { get; set; }
        public bool IsInfrastructureMode { get; set; }
        /// <summary>
        /// Cancelable only outside infrastructure mode; because the constructor turns
        /// infrastructure mode on, a new card reads false.
        /// </summary>
        public bool IsCancelable
        {
            get
            {
                return !IsInfrastructureMode;
            }
        }
        
        public bool IsMobiProCard
        {
            get
            {
                return mCard.IsMobiPro;
            }
            set
            {
                mCard.IsMobiPro = value;
            }
        }

        /// <summary>
        /// Checks only the Transferring bit: Transferring|LastPhotoInRoll gives false, while
        /// LastPhotoInRoll alone gives true.
        /// </summary>
        public bool IsConnectable
        {
            get { return (MobiCardStatus & MobiCardStatus.Transferring) == 0; }
        }

        public IntPtr AlnoRexMobiProSetting
        {
            get { return mAlnoRexMobiProSetting; }
            set { mAlnoRexMobiProSetting = value; }
        }

        public MobiCardStatus MobiCardStatus
        {
            get{ return mMobiCardStatus; }
            // Compares the old and new values so the event fires only on a change; compound writes
            // such as the &= in FireLastPhotoInRoll also pass through here.
            set
            {
                MobiCardStatus oldStatus = mMobiCardStatus;
                mMobiCardStatus = value;
                if (oldStatus != MobiCardStatus)
                {
                    RaiseMobiCardStatusChanged();
                }
            }
        }
        public string MacAddress
        {
            get { return mCard.MacAddress; }
        }
        public string SSIDName
        {
            get
            {
                return ConfigInfo.SSIDName;
            }
        }
        public string KeyInfo
        {
            get
            {
                return ConfigInfo.KeyInfo;
            }
        }
        public string DisplayName
        {
            get
            {
                return ConfigInfo.CustomName;
            }
        }
        public string UploadKey
        {
            get { return mCard.UploadKey; }
            set { mCard.UploadKey = value; }
        }
        public int UploadProgress
        {
            get { return mUploadProgress; }
            // Raises UploadProgressChanged only when the number differs, so repeated reports of
            // the same value raise nothing.
            set 
            {
                if (mUploadProgress != value)
                {
                    mUploadProgress = value;
                    RaiseUploadProgressChanged();
                }
            }
        }
        public System.Drawing.Image ThumbImage
        {
            get { return mThumbImage; }
            // Compares by reference: a new Image object raises ThumbImageChanged even if its
            // pixels match, while assigning the same instance again does not.
            set 
            {
                if (!object.ReferenceEquals(mThumbImage, value))
                {
                    mThumbImage = value;
                    RaiseThumbImageChanged();
                }
            }
        }
        public bool IsAutoConnect
        {
            get
            {
                return mCard.IsAutoConnected;
            }
            set
            {
                mCard.IsAutoConnected = value;
            }
        }
        public bool IsRAWEnable
        {
            get
            {
                return mCard.IsRAWEnable;
            }
            set
            {
                mCard.IsRAWEnable = value;
            }
        }
        /// <summary>
        /// Returns the ConfigInfo captured in the constructor; if the Card is later given another
        /// ConfigInfo, this property and SSIDName, KeyInfo and DisplayName keep the old one.
        /// </summary>
        public ConfigData.ConfigInfo ConfigInfo
        {
            get 
            {
                return mConfigInfo;
            }
        }
        public string VideosDestination
        {
            get
            {
                return mVideoMedia.Folder;
            }
            set
            {
                mVideoMedia.Folder = value;
            }
        }
        public string PhotosDestination
        {
            get
            {
                return mPhotoMedia.Folder;
            }
            set
            {
                mPhotoMedia.Folder = value;
            }
        }
        /// <summary>
        /// mRAWMedia is null when the Card has only two media entries; in that case reads return an
        /// empty string and writes are dropped.
        /// </summary>
        public string RAWDestination
        {
            get
            {
                if (mRAWMedia != null)
                {
                    return mRAWMedia.Folder;
                }
                return string.Empty;
            }
            set
            {
                if (mRAWMedia != null)
                {
                    mRAWMedia.Folder = value;
                }
            }
        }
        /// <summary>
        /// True only when AddDate is YearMonthDay; any other stored value reads as false, and
        /// setting overwrites it with YearMonthDay or NoFolder.
        /// </summary>
        public bool IsVideoChecked
        {
            get
            {
                return (mVideoMedia.AddDate == (int)DateFolderSetting.YearMonthDay) ? true : false;
            }
            set
            {
                mVideoMedia.AddDate = (value) ? (int)DateFolderSetting.YearMonthDay : (int)DateFolderSetting.NoFolder;
            }
        }
        public bool IsPhotoChecked
        {
            get
            {
                return (mPhotoMedia.AddDate == (int)DateFolderSetting.YearMonthDay) ? true : false;
            }
            set
            {
                mPhotoMedia.AddDate = (value) ? (int)DateFolderSetting.YearMonthDay : (int)DateFolderSetting.NoFolder;
            }
        }
        /// <summary>
        /// Same mapping as IsVideoChecked, but it reads false and ignores writes when the card has
        /// no RAW entry.
        /// </summary>
        public bool IsRAWChecked
        {
            get
            {
                if (mRAWMedia != null)
                {
                    return (mRAWMedia.AddDate == (int)DateFolderSetting.YearMonthDay) ? true : false;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                if (mRAWMedia != null)
                {
                    mRAWMedia.AddDate = (value) ? (int)DateFolderSetting.YearMonthDay : (int)DateFolderSetting.NoFolder;
                }
            }
        }
        public int TimeOutOption
        {
            get { return mCard.TimeOutOption; }
            set { mCard.TimeOutOption=value; }
        }
        #endregion
        #region Constructor
        /// <summary>
        /// MediaTypes order is fixed: index 0 is photo, 1 is video and an optional 2 is RAW, so the
        /// Card needs at least two entries. The settings properties then share these objects, so
        /// edits land in the Card itself.
        /// </summary>
        public MobiCardData(Card card)
        {
            mCard = card;
            mConfigInfo = card.ConfigInfo;
            mPhotoMedia = card.MediaTypes[0];
            mVideoMedia = card.MediaTypes[1];
            if ( card.MediaTypes.Count  > 2)
                mRAWMedia = card.MediaTypes[2];

            IsRequestConnect = false;
            IsInfrastructureMode = true;
            //Last Photo Detect Timer
            mLastphotoDetectTimer.Interval = 15000;
            // Removing the handler before adding it ensures it is attached only once.
            mLastphotoDetectTimer.Elapsed -= new System.Timers.ElapsedEventHandler(mLastphotoDetectTimer_Elapsed);
            mLastphotoDetectTimer.Elapsed += new System.Timers.ElapsedEventHandler(mLastphotoDetectTimer_Elapsed);
        }

        /// <summary>
        /// Stops the timer before firing so the auto-repeating timer raises the event once per
        /// start; it runs on a thread-pool thread, so LastPhotoInRollEvent and
        /// MobiCardStatusChanged handlers may be called off the UI thread.
        /// </summary>
        void mLastphotoDetectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            mLastphotoDetectTimer.Stop();
            FireLastPhotoInRoll();
        }

        /// <summary>
        /// Stop then Start restarts the 15 s countdown, so calls arriving less than 15 s apart keep
        /// pushing the event back; it fires 15 s after the last call.
        /// </summary>
        public void StartLastphotoDetectTimer()
        {
            StopLastphotoDetectTimer();
            mLastphotoDetectTimer.Start();
            
        }

        public void StopLastphotoDetectTimer()
        {
            mLastphotoDetectTimer.Stop();
        }
        #endregion

        #region Functions
        /// <summary>
        /// Removes the wrapped Card from the shared config's card list; this object, its timer and
        /// its event subscriptions are left as they are.
        /// </summary>
        public void Deactive()
        {
            ConfigData.ConfigDataHelper.Instance.ConfigData.Cards.Remove(mCard);
        }
        #endregion

        #region LastPhotoInROll Event
        public event EventHandler LastPhotoInRollEvent;

        /// <summary>
        /// Public, so it can also be called directly before the timer elapses; clearing
        /// LastPhotoInRoll raises MobiCardStatusChanged, only if that bit was set, before
        /// LastPhotoInRollEvent is raised.
        /// </summary>
        public void FireLastPhotoInRoll()
        {
            Logger.LogHelper.Instance.LogInfo("FireLastPhotoInRoll");
            MobiCardStatus &= ~MobiCardStatus.LastPhotoInRoll;
            if (LastPhotoInRollEvent != null)
            {
                LastPhotoInRollEvent(this, null);
            }
        }
        #endregion
        #region Events
        public event EventHandler MobiCardStatusChanged;
        public event EventHandler UploadProgressChanged;
        public event EventHandler ThumbImageChanged;
        #endregion

        #region Event wrappers
        /// <summary>
        /// All three wrappers pass null as the EventArgs, so handlers must not read e.
        /// </summary>
        private void RaiseMobiCardStatusChanged()
        {
            if (MobiCardStatusChanged != null)
            {
                MobiCardStatusChanged(this, null);
            }
        }
        private void RaiseUploadProgressChanged()
        {
            if (UploadProgressChanged != null)
            {
                UploadProgressChanged(this, null);
            }
        }
        private void RaiseThumbImageChanged()
        {
            if (ThumbImageChanged != null)
            {
                ThumbImageChanged(this, null);
            }
        }
        #endregion

    }
}
