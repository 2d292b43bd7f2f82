/*
 * Adapts a configured Wi-Fi camera to the IMobiSourceData interface, passing most properties
 * through to the camera object and its Media entries. Photo, video and optional RAW destinations
 * and date-folder flags read and write the Media objects taken from the camera's list at
 * construction. Status, upload progress and thumbnail are held locally and raise their change
 * events only when the value changes. AddToWifiCameras and Deactive add or remove the camera in
 * the shared configuration list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Logger;
using ConfigData;
using QuadeDex.CameraWifi;
using QuadeDex.Presenter;

namespace QuadeDex.Data
{
    public class WiFiCameraData : IMobiSourceData
    {
        private string mPassphrase = string.Empty;
        private WifiCamera mCamera;
        private WifiConfigInfo mConfigInfo;
        private MobiCardStatus mMobiCardStatus;
        private Image mThumbImage;
        private Int32 mUploadProgress = 0;
        private Media mVideoMedia;
        private Media mPhotoMedia;
        private Media mRAWMedia;

        /// <summary>
        /// Expects MediaTypes ordered photo, video, then an optional RAW entry, so it needs at
        /// least two entries. SSIDName reads ConfigInfo, so mConfigInfo must be set before the
        /// passphrase load.
        /// </summary>
        public WiFiCameraData(WifiCamera camera)
        {
            mCamera = camera;
            mConfigInfo = camera.WifiConfigInfo;
            mPhotoMedia = camera.MediaTypes[0];
            mVideoMedia = camera.MediaTypes[1];
            
            if(camera.MediaTypes.Count > 2)
            {
                mRAWMedia = camera.MediaTypes[2];
            }

            // Sony cameras get video transfer switched off on the camera object.
            if (mCamera.BrandType == (int)ConfigData.BrandType.Sony)
            {
                IsVideoTransfer = false;
            }

            KeyInfo = WifiCameraInfoHelper.Instance.LoadCameraPassphrase(SSIDName);
        }

        public string MacAddress
        {
            get
            {
                return mCamera.MacAddress;
            }
            set
            {
                mCamera.MacAddress = value;
            }
        }

        public int BrandType
        {
            get
            {
                return mCamera.BrandType;
            }
        }

        public int GoProType
        {
            get { return mCamera.GoProType; }
        }

        public bool IsWifiProtected
        {
            get
            {
                return mCamera.WifiConfigInfo.IsWifiProtected;
            }
        }

        public bool IsConnectable
        {
            get
            {
                // True when the Connected flag is clear; a status that includes Connected yields
                // false.
                return (MobiCardStatus & MobiCardStatus.Connected) == 0;
            }
        }

        public string IPAddress
        {
            get
            {
                return mCamera.IPAddress;
            }
            set
            {
                mCamera.IPAddress = value;
            }
        }

        public bool IsAutoConnect
        {
            get
            {
                return mCamera.IsAutoConnected;
            }
            set
            {
                mCamera.IsAutoConnected = value;
            }
        }

        public WifiConfigInfo ConfigInfo
        {
            get
            {
                return mConfigInfo;
            }
        }

        public bool IsVideoTransfer
        {
            get
            {
                return mCamera.IsVideoTransfer;
            }
            set
            {
                mCamera.IsVideoTransfer = value;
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
        /// With no RAW entry, reads return an empty string and writes are ignored.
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
                if(mRAWMedia != null)
                {
                    mRAWMedia.Folder = value;
                }
            }
        }

        public bool IsVideoChecked
        {
            get
            {
                // Checked means a year-month-day subfolder; unchecking stores NoFolder.
                return mVideoMedia.AddDate == (int)DateFolderSetting.YearMonthDay;
            }

            set
            {
                mVideoMedia.AddDate = value ? (int)DateFolderSetting.YearMonthDay : (int)DateFolderSetting.NoFolder;
            }
        }

        public bool IsPhotoChecked
        {
            get
            {
                return mPhotoMedia.AddDate == (int)DateFolderSetting.YearMonthDay;
            }

            set
            {
                mPhotoMedia.AddDate = value ? (int)DateFolderSetting.YearMonthDay : (int)DateFolderSetting.NoFolder;
            }
        }

        public bool IsRAWChecked
        {
            get
            {
                return mRAWMedia != null && mRAWMedia.AddDate == (int)DateFolderSetting.YearMonthDay;
            }

            set
            {
                if(mRAWMedia != null)
                {
                    mRAWMedia.AddDate = value ? (int)DateFolderSetting.YearMonthDay : (int)DateFolderSetting.NoFolder;
                }
            }
        }

        public void Deactive()
        {
            ConfigDataHelper.Instance.ConfigData.WifiCameras.Remove(mCamera);
        }

        public bool IsCancelable
        {
            get
            {
                return false;
            }
        }


        /// <summary>
        /// Compares the old and new status and raises MobiCardStatusChanged only when they differ,
        /// so setting the same flags twice fires once.
        /// </summary>
        public MobiCardStatus MobiCardStatus
        {
            get
            {
                return mMobiCardStatus;
            }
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

        public event EventHandler MobiCardStatusChanged;
        public event EventHandler UploadProgressChanged;
        public event EventHandler ThumbImageChanged;

        public string KeyInfo
        {
            get
            {
                return mPassphrase;
            }
            set
            {
                mPassphrase = value;
            }
        }

        public string SSIDName
        {
            get
            {
                return ConfigInfo.NetworkName;
            }
        }

        public string DisplayName
        {
            get
            {
                return ConfigInfo.CameraName;
            }
        }

        /// <summary>
        /// Raises UploadProgressChanged only when the number changes.
        /// </summary>
        public int UploadProgress
        {
            get
            {
                return mUploadProgress;
            }
            set
            {
                if (mUploadProgress != value)
                {
                    mUploadProgress = value;
                    RaiseUploadProgressChanged();
                }
            }
        }

        public Image ThumbImage
        {
            get
            {
                return mThumbImage;
            }
            set
            {
                // Reference comparison: setting the same image object again raises nothing.
                if (mThumbImage != value)
                {
                    mThumbImage = value;
                    RaiseThumbImageChanged();
                }
            }
        }

        public bool IsRequestConnect
        {
            get;
            set;
        }

        /// <summary>
        /// Always reports false; assignments are discarded.
        /// </summary>
        public bool IsInfrastructureMode
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public bool IsMobiProCard
        {
            get { return false; }
        }

        /// <summary>
        /// No-op for Wi-Fi cameras.
        /// </summary>
        public void StartLastphotoDetectTimer()
        {
        }

        public void FireLastPhotoInRoll()
        {
        }

        public void AddToWifiCameras()
        {
            ConfigDataHelper.Instance.ConfigData.WifiCameras.Add(mCamera);
        }

        /// <summary>
        /// Handlers receive a null EventArgs.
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
	
    }
}
