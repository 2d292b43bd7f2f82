using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using QuadeDex.ViewModel;
using QuadeDex.Upload;
using QuadeDex.Utilities;

namespace QuadeDex.View
{
    /// <summary>
    /// Interaction logic for ExpanderOptionsWindow.xaml
    /// </summary>
    public partial class ExpanderOptionsWindow : Window
    {
        public enum ExpanderType
        {
            WIRELESS_CAMERA,
            FLASHAIR,
            DRAGDROPS,
            UPLOADS,
            ACCOUNT
        }

        OptionsViewModel mOptionsViewModel = new OptionsViewModel();        
        private DragDropUploadThumbHelper mDragDropUploadThumbHelper = new DragDropUploadThumbHelper();

        public ExpanderOptionsWindow()
        {
            InitializeComponent();
            this.DataContext = mOptionsViewModel;

            //To avoid open multiple instance of Option Window
            App.CurrentOptionWindow = this;
            this.Closed += new EventHandler(OptionsWindow_Closed);

            mWiFiCameraSetting.Attach(mOptionsViewModel);
            mFlashAirSetting.Attach(mOptionsViewModel);
            // the upload thread changes the list: let the view follow it from there
            BindingOperations.EnableCollectionSynchronization(UploadManager.Instance.DragDropUploadItems, UploadManager.Instance.DragDropUploadItems);
            mDragDropItems.ItemsSource = UploadManager.Instance.DragDropUploadItems;
            mDragDropUploadThumbHelper.Start();
            mTransferState.Text = AlnoRexTransferManager.Instance.IsTransferring ? (AlnoRexTransferManager.Instance.IsPaused ? "Transfers are paused." : "Transferring...") : "No transfer is running.";
        }

        public ExpanderOptionsWindow(ExpanderType type) : this()
        {
            mCardsExpander.IsExpanded = false;
            switch (type)
            {
                case ExpanderType.WIRELESS_CAMERA:
                    mWifiCameraExpander.IsExpanded = true;
                    mWiFiCameraSetting.ActiveCamera();
                    break;
                case ExpanderType.FLASHAIR:
                    mFlashAirExpander.IsExpanded = true;
                    mFlashAirSetting.ActiveFlashAir();
                    break;
                case ExpanderType.DRAGDROPS:
                    mDragDropsExpander.IsExpanded = true;
                    break;
                case ExpanderType.UPLOADS:
                    mUploadsExpander.IsExpanded = true;
                    break;
                case ExpanderType.ACCOUNT:
                    mAccountExpander.IsExpanded = true;
                    break;
            }
        }

        void OptionsWindow_Closed(object sender, EventArgs e)
        {
            App.CurrentOptionWindow = null;
            mWiFiCameraSetting.Dispose();
            mFlashAirSetting.Dispose();
            mDragDropUploadThumbHelper.Dispose();
            mOptionsViewModel.Dispose();
        }

        private void DropArea_Drop(object sender, DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null)
            {
                return;
            }
            // a transfer that runs takes the new files in its count; otherwise one starts
            bool bTransferring;
            lock (UploadManager.Instance.DragDropUploadItems)
            {
                bTransferring = UploadManager.Instance.DragDropUploadItems.Count > 0;
                foreach (string file in files)
                {
                    UploadManager.Instance.DragDropUploadItems.Add(new DragDropUploadItem(file));
                }
            }
            mDragDropUploadThumbHelper.Start();
            if (bTransferring)
            {
                DragDropUploadHelper.Instance.Reset();
            }
            else
            {
                DragDropUploadHelper.Instance.StartDragDropTransfer();
            }
        }

        private void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            DragDropUploadHelper.Instance.DeleteDragDropItem((DragDropUploadItem)((Button)sender).DataContext);
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            DragDropUploadHelper.Instance.Pause();
        }

        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            DragDropUploadHelper.Instance.Resume();
        }

        private void CancelAll_Click(object sender, RoutedEventArgs e)
        {
            DragDropUploadHelper.Instance.Cancel();
        }

        private void CommandBinding_OK_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_OK_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.mOptionsViewModel.Commit();
            this.DialogResult = true;
        }

        private void CommandBinding_Cancel_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Cancel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void CommandBinding_Apply_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Apply_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.mOptionsViewModel.Commit();
        }
    }
}
