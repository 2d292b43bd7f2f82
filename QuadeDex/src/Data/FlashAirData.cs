using System;
using System.Drawing;
using ConfigData;
using QuadeDex.Flash_Air;

namespace QuadeDex.Data
{
    // A FlashAir card of the settings as a source of media (the FlashAir twin of WiFiCameraData).
    public class FlashAirData : IMobiSourceData
    {
        private FlashAir mFlashAir;
        private MobiCardStatus mMobiCardStatus;

        public FlashAirData(FlashAir flashAir)
        {
            mFlashAir = flashAir;
            KeyInfo = FlashAirInfoHelper.Instance.LoadFlashAirPassphrase(SSIDName);
        }

        public string MacAddress
        {
            get { return mFlashAir.MacAddress; }
        }

        public string SSIDName
        {
            get { return mFlashAir.WifiConfigInfo.NetworkName; }
        }

        public string KeyInfo { get; set; }

        public string DisplayName
        {
            get { return mFlashAir.WifiConfigInfo.CameraName; }
        }

        public bool IsRequestConnect { get; set; }

        public bool IsInfrastructureMode
        {
            get { return false; }
        }

        public MobiCardStatus MobiCardStatus
        {
            get { return mMobiCardStatus; }
            set
            {
                MobiCardStatus oldStatus = mMobiCardStatus;
                mMobiCardStatus = value;
                if (oldStatus != value && MobiCardStatusChanged != null)
                {
                    MobiCardStatusChanged(this, null);
                }
            }
        }

        public int UploadProgress { get; set; }

        public Image ThumbImage { get; set; }

        public event EventHandler MobiCardStatusChanged;

        // a FlashAir card is read whole at each visit: when its connection ends, so does its transfer
        public void StartLastphotoDetectTimer()
        {
            MobiCardStatus &= ~MobiCardStatus.Transferring;
        }

        public void AddToFlashAirs()
        {
            ConfigDataHelper.Instance.ConfigData.FlashAirs.Add(mFlashAir);
        }
    }
}
