/*
 * A WPF user control for adding a FlashAir card. It binds to its own FlashAirViewModel, and Attach
 * hands that same instance to an OptionsViewModel. ActiveFlashAir turns on adding mode and resets
 * the view model. The OK handler builds a card record from the selected network, its protection
 * flag, the chosen model index and default media folders, adds it to the view model, saves the
 * passphrase and leaves adding mode. Each write to IsAddingFlashAirMode raises
 * AddingFlashAirModeChanged for the host.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using QuadeDex.Data;
using ConfigData;
using QuadeDex.Utilities;
using QuadeDex.ViewModel;
using QuadeDex.Flash_Air;
using NordaTor.Utilities;

namespace QuadeDex.View
{
    public partial class FlashAirSetting : UserControl
    {
        /// <summary>
        /// The default folders are computed once per control instance, when it is constructed, as
        /// subfolders of the user's Pictures folder named with localized strings.
        /// </summary>
        string mDefaultPhotoFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures), "AlnoRex " + StringResource.GetString("Photos_String"));
        string mDefaultRAWFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures), "AlnoRex " + StringResource.GetString("RAW"));
        string mDefaultVideoFolder               = DBFolderManager.GetDefaultVideoFolder();
        FlashAirViewModel mFlashAirViewModel = new FlashAirViewModel();

        public event EventHandler AddingFlashAirModeChanged;

        public FlashAirSetting()
        {
            InitializeComponent();

            DataContext = mFlashAirViewModel;
            // Choosing a different network clears the typed password, so a key entered for one
            // network is not carried over to another.
            mFlashAirViewModel.SelectedNetworkChanged += new EventHandler(mFlashAirViewModel_SelectedNetworkChanged);
        }

        void mFlashAirViewModel_SelectedNetworkChanged(object sender, EventArgs e)
        {
            mPassword.Text = string.Empty;
        }

        public void Attach(OptionsViewModel model)
        {
            model.FlashAirViewModel = mFlashAirViewModel;
        }

        public bool IsAddingFlashAirMode
        {
            get
            {
                return mFlashAirViewModel.IsAddingFlashAir;
            }
            set
            {
                mFlashAirViewModel.IsAddingFlashAir = value;
                // The event fires on every write, even when the value does not change, and is
                // raised with null event args.
                if (AddingFlashAirModeChanged != null)
                {
                    AddingFlashAirModeChanged.Invoke(this, null);
                }
            }
        }

        void OnEnterPasswordOKClick(object sender, RoutedEventArgs e)
        {
            FlashAir sdInfo = new FlashAir()
            {
                WifiConfigInfo = new WifiConfigInfo()
                {
                    NetworkName = mFlashAirViewModel.SelectedNetworkItem.Name,
                    IsWifiProtected = mFlashAirViewModel.IsWifiProtected
                },
                ModelType = mFlashAirViewModel.ModelSelectedIndex
            };

            // Each media entry pairs a type code with its default folder: photo uses 2, video 3
            // and RAW 1.
            Media photoMedia = new Media()
            {
                Type = "2",
                Folder = mDefaultPhotoFolder
            };
            Media videoMedia = new Media()
            {
                Type = "3",
                Folder = mDefaultVideoFolder
            };
            Media rawMedia = new Media()
            {
                Type = "1",
                Folder = mDefaultRAWFolder
            };
            sdInfo.MediaTypes.Add(photoMedia);
            sdInfo.MediaTypes.Add(videoMedia);
            sdInfo.MediaTypes.Add(rawMedia);

            FlashAirData data = new FlashAirData(sdInfo);
            data.KeyInfo = mPassword.Text;
            mFlashAirViewModel.AddFlashAir(data);
            // The passphrase is stored under the SSID name that FlashAirData derives from the new
            // record.
            FlashAirInfoHelper.Instance.SaveFlashAirPassphrase(data.SSIDName, data.KeyInfo);

            IsAddingFlashAirMode = false;
        }

        void OnCancelWifiClick(object sender, RoutedEventArgs e)
        {
            IsAddingFlashAirMode = false;
            mPassword.Text = string.Empty;
        }

        void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            mFlashAirViewModel.ScanWifi();
        }

        public void ActiveFlashAir()
        {
            IsAddingFlashAirMode = true;
            // Adding mode is set before Reset, so AddingFlashAirModeChanged handlers run before
            // the view model is reset.
            mFlashAirViewModel.Reset();
        }

        public void Dispose()
        {
            mFlashAirViewModel.Dispose();
        }
    }
}
