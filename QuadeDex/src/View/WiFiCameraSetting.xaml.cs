/*
 * Panel for adding a Wi-Fi camera, backed by its own WifiCameraViewModel, which Attach also hands
 * to an OptionsViewModel so both share one state. ActiveCamera enters adding mode and resets the
 * view model. The user then picks a network, types a password and confirms or cancels. Confirming
 * builds a camera config with photo, video and RAW entries pointing at default folders. It adds
 * the camera to the view model, stores the passphrase by SSID, and leaves adding mode. Dispose is
 * passed on to the view model.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using QuadeDex.Utilities;
using QuadeDex.CameraWifi;
using QuadeDex.ViewModel;
using QuadeDex.Data;
using System.IO;
using ConfigData;
using ConfigData.Utility;
using NordaTor.Utilities;

namespace QuadeDex.View
{
    /// <summary>
    /// Interaction logic for WiFiCameraSetting.xaml
    /// </summary>
    public partial class WiFiCameraSetting : UserControl
    {
        /// <summary>
        /// Default folders are worked out once per instance under My Pictures with localized names;
        /// the video folder comes from DBFolderManager instead.
        /// </summary>
        private string mDefaultPhotoFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "AlnoRex " + StringResource.GetString("Photos_String"));
        private string mDefaultRAWFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            "AlnoRex " + StringResource.GetString("RAW"));
        private string mDefaultVideoFolder = DBFolderManager.GetDefaultVideoFolder();
        private WifiCameraViewModel mWifiCameraViewModel = new WifiCameraViewModel();
        

        public WiFiCameraSetting()
        {
            this.InitializeComponent();
            this.DataContext = mWifiCameraViewModel;
            // The password box is cleared on each network change, so a key typed for one network
            // is not carried over to the next.
            mWifiCameraViewModel.SelectedNetworkChanged += new EventHandler(mWifiCameraViewModel_SelectedNetworkChanged);
        }

        void mWifiCameraViewModel_SelectedNetworkChanged(object sender, EventArgs e)
        {
            this.mPassword.Text = string.Empty;
        }

        public void Attach(OptionsViewModel model)
        {
            model.WifiCameraViewModel = mWifiCameraViewModel;
        }

        public bool IsAddingCameraMode
        {
            get { return mWifiCameraViewModel.IsAddingCamera; }
            // Every assignment raises AddingCameraModeChanged, even when the value is unchanged,
            // with null event args.
            set 
            { 
                mWifiCameraViewModel.IsAddingCamera = value;
                if (AddingCameraModeChanged != null)
                {
                    AddingCameraModeChanged(this, null);
                }
            }                
        }

        public event EventHandler AddingCameraModeChanged;

        private void OnEnterPasswordOKClick(object sender, RoutedEventArgs e)
        {
            // A network must be selected first; a null SelectedNetworkItem throws here.
            ConfigData.WifiCamera newCamera = new WifiCamera();
            newCamera.WifiConfigInfo = new WifiConfigInfo
            {
                NetworkName = mWifiCameraViewModel.SelectedNetworkItem.Name,
                IsWifiProtected = mWifiCameraViewModel.IsWifiProtected
               
            };
            // The selected list index is stored as the brand, so the brand list order must match
            // the BrandType enum values.
            newCamera.BrandType = mWifiCameraViewModel.BrandSelectedIndex;
          

            if (newCamera.BrandType == (int)BrandType.GoPro)
            {
                //Only support Internal default
                newCamera.GoProType = (int)GoProCameraType.Hero_Internal;
            }           

            // Media types are stored as the enum's integer value in text form.
            ConfigData.Media photoMedia = new ConfigData.Media
                {
                    Type = ((int)settings_cAlnoRexMediaTypes.PHOTO).ToString(),
                    Folder = mDefaultPhotoFolder
                };
            ConfigData.Media videoMedia = new ConfigData.Media
            {
                Type = ((int)settings_cAlnoRexMediaTypes.VIDEO).ToString(),
                Folder = mDefaultVideoFolder
            };
            ConfigData.Media rawMedia = new ConfigData.Media
            {
                Type = ((int)settings_cAlnoRexMediaTypes.RAW).ToString(),
                Folder = mDefaultRAWFolder
            };

            newCamera.MediaTypes.Add(photoMedia);
            newCamera.MediaTypes.Add(videoMedia);
            newCamera.MediaTypes.Add(rawMedia);

            WiFiCameraData newWifiCamera = new WiFiCameraData(newCamera);          
            newWifiCamera.KeyInfo = mPassword.Text;
            mWifiCameraViewModel.AddCamera(newWifiCamera);
            // The passphrase is stored under the wrapper's SSIDName after the camera has been
            // added.
            WifiCameraInfoHelper.Instance.SaveCameraPassphrase(newWifiCamera.SSIDName, newWifiCamera.KeyInfo);
            // Adding mode is left last, so listeners of AddingCameraModeChanged see the camera
            // already added and saved.
            IsAddingCameraMode = false;
        }

        private void OnCancelWifiClick(object sender, RoutedEventArgs e)
        {
            // Cancelling saves nothing; the typed password is discarded.
            IsAddingCameraMode = false;
            mPassword.Text = string.Empty;
        }
       
        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            mWifiCameraViewModel.ScanWifi();
        }

        public void ActiveCamera()
        {
            IsAddingCameraMode = true;
            // Adding mode is switched on, and its event raised, before the view model is reset.
            mWifiCameraViewModel.Reset();
        }

        public void Dispose()
        {
            mWifiCameraViewModel.Dispose();
        }
    }
}
