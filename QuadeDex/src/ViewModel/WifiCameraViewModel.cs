using ConfigData;
using QuadeDex.Data;

namespace QuadeDex.ViewModel
{
    // What WiFiCameraSetting shows while a Wi-Fi camera is added.
    public class WifiCameraViewModel : WifiScanViewModel
    {
        private bool mIsAddingCamera;
        private int mBrandSelectedIndex;

        public bool IsAddingCamera
        {
            get { return mIsAddingCamera; }
            set
            {
                mIsAddingCamera = value;
                OnPropertyChanged("IsAddingCamera");
            }
        }

        // A ConfigData.BrandType value.
        public int BrandSelectedIndex
        {
            get { return mBrandSelectedIndex; }
            set
            {
                mBrandSelectedIndex = value;
                OnPropertyChanged("BrandSelectedIndex");
            }
        }

        // Puts the new camera into the settings and saves them.
        public void AddCamera(WiFiCameraData camera)
        {
            camera.AddToWifiCameras();
            ConfigDataHelper.Instance.SaveConfigData();
        }
    }
}
