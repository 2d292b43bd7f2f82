/*
 * Dialog that follows the shared CheckUpdateHelper through checking, offering, downloading and
 * launching an update. The constructor taking a status subscribes to every helper event and then
 * sets the shared status, which drives UpdateStatus to pick the visible panel and title. A
 * successful download launches the update and closes the dialog with a true result. A failed
 * download instead shows a title chosen by the failure kind. The parameterless constructor hooks
 * only the version-arrived handler and Closed, so the status it sets is not shown by this window.
 * Closing detaches every handler and cancels the helper's work.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuadeDex.Utilities;

namespace QuadeDex.About
{
    /// <summary>
    /// Description for UpdateWindow.
    /// </summary>
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Initialize constructors
        /// </summary>
        public UpdateWindow()
        {
            // Required to initialize variables
            InitializeComponent();

            // Removing before adding keeps at most one subscription of this handler for this
            // instance. Closed is hooked so that Detach and Cancel still run when the window
            // closes.
            CheckUpdateHelper.Instance.UpdateVersionArrivedEvent -= new UpdateArrivedEventHandle(mCheckUpdateHelper_UpdateVersionArrivedEvent);
            CheckUpdateHelper.Instance.UpdateVersionArrivedEvent += new UpdateArrivedEventHandle(mCheckUpdateHelper_UpdateVersionArrivedEvent);
            this.Closed += new EventHandler(UpdateWindow_Closed);
        }

        /// <summary>
        /// Initialize constructors.
        /// </summary>
        /// <param name="checkUpdateStatus"></param>
        public UpdateWindow(CheckUpdateStatus checkUpdateStatus)
        {
            // Required to initialize variables
            InitializeComponent();

            // Subscribing before assigning the status lets this window receive any status-changed
            // notification the assignment raises. That notification sets the starting layout.
            Attach();
            CheckUpdateHelper.Instance.CheckUpdateStatus = checkUpdateStatus;
        }

        /// <summary>
        /// Removes the same handler set that Attach adds. The parameterless constructor adds only
        /// part of that set, and the others are removed here as well.
        /// </summary>
        private void Detach()
        {
            CheckUpdateHelper.Instance.UpdateVersionArrivedEvent -= new UpdateArrivedEventHandle(mCheckUpdateHelper_UpdateVersionArrivedEvent);
            CheckUpdateHelper.Instance.CheckUpdateStatusChangedEvent -= new EventHandler(Instance_CheckUpdateStatusChangedEvent);
            CheckUpdateHelper.Instance.DownloadCompleteEvent -= Instance_DownloadCompleteEvent;
            CheckUpdateHelper.Instance.DownloadProgressEvent -= new DownloadProgressEventHandle(Instance_DownloadProgressEvent);
            this.Closed -= new EventHandler(UpdateWindow_Closed);
        }

        private void Attach()
        {
            CheckUpdateHelper.Instance.UpdateVersionArrivedEvent += new UpdateArrivedEventHandle(mCheckUpdateHelper_UpdateVersionArrivedEvent);
            CheckUpdateHelper.Instance.CheckUpdateStatusChangedEvent += new EventHandler(Instance_CheckUpdateStatusChangedEvent);
            CheckUpdateHelper.Instance.DownloadCompleteEvent += Instance_DownloadCompleteEvent;
            CheckUpdateHelper.Instance.DownloadProgressEvent += new DownloadProgressEventHandle(Instance_DownloadProgressEvent);
            this.Closed += new EventHandler(UpdateWindow_Closed);
        }

        /// <summary>
        /// Posts the value to the dispatcher because download progress may be reported off the UI
        /// thread.
        /// </summary>
        void Instance_DownloadProgressEvent(int progress)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                mProgressBar.Value = progress;
            }));
        }

        /// <summary>
        /// Success and failure both do their UI work through the dispatcher. The early return keeps
        /// a successful result from also getting an error title.
        /// </summary>
        void Instance_DownloadCompleteEvent(DownloadResult result)
        {
            if (result == DownloadResult.Success)
            {
                // The status is set right away, but the launch and closing the dialog wait until
                // the posted action runs on the UI thread.
                CheckUpdateHelper.Instance.CheckUpdateStatus = CheckUpdateStatus.DownloadedBuild;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CheckUpdateHelper.Instance.LaunchUpdate();
                    DialogResult = true;
                }));
                return;
            }
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Certificate_Failed gets its own title. Every other non-success result shares the
                // generic update error title.
                if (result == DownloadResult.Certificate_Failed)
                {
                    mTitle.Text = StringResource.GetString("Certificate_Error_Title");
                }
                else
                {
                    mTitle.Text = StringResource.GetString("Update_Error_Title");
                }
            }));
        }

        void Instance_CheckUpdateStatusChangedEvent(object sender, EventArgs e)
        {
            UpdateStatus();
        }

        /// <summary>
        /// Unhooks from the singleton helper so it stops calling into a closed window, then cancels
        /// any check or download still running.
        /// </summary>
        void UpdateWindow_Closed(object sender, EventArgs e)
        {
            Detach();
            StopUpdate();
        }

        /// <summary>
        /// Turns the check result into a shared status. In the attached case, the status-changed
        /// event then brings the window to UpdateStatus.
        /// </summary>
        void mCheckUpdateHelper_UpdateVersionArrivedEvent(bool bNewVersionAvailable)
        {
            CheckUpdateHelper.Instance.CheckUpdateStatus = bNewVersionAvailable ? CheckUpdateStatus.NewVersionAvaiable : CheckUpdateStatus.NoUpdate;
        }

        /// <summary>
        /// The shared status is read when the posted action runs. Unlike the About window, this one
        /// hides the title while checking or offering a new version. It shows the title with its
        /// own text while downloading or when there is no update. Statuses without a case leave the
        /// layout as it was.
        /// </summary>
        private void UpdateStatus()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    switch (CheckUpdateHelper.Instance.CheckUpdateStatus)
                    {
                        case CheckUpdateStatus.CheckUpdating:
                            mTitle.Visibility = Visibility.Collapsed;
                            mInstallUpdate.Visibility = Visibility.Collapsed;
                            mCheckingUpdate.Visibility = Visibility.Visible;
                            mNoUpdate.Visibility = Visibility.Collapsed;
                            mProgressBar.Visibility = Visibility.Collapsed;
                            break;
                        case CheckUpdateStatus.DownloadingBuild:
                            mTitle.Visibility = Visibility.Visible;
                            mTitle.Text = StringResource.GetString("Downloading_Title");
                            mInstallUpdate.Visibility = Visibility.Collapsed;
                            mCheckingUpdate.Visibility = Visibility.Collapsed;
                            mNoUpdate.Visibility = Visibility.Collapsed;
                            mProgressBar.Visibility = Visibility.Visible;
                            break;
                        case CheckUpdateStatus.NewVersionAvaiable:
                            mTitle.Visibility = Visibility.Collapsed;
                            mInstallUpdate.Visibility = Visibility.Visible;
                            mCheckingUpdate.Visibility = Visibility.Collapsed;
                            mNoUpdate.Visibility = Visibility.Collapsed;
                            mProgressBar.Visibility = Visibility.Collapsed;
                            break;
                        case CheckUpdateStatus.NoUpdate:
                            mTitle.Text = StringResource.GetString("No_Update_Title");
                            mTitle.Visibility = Visibility.Visible;
                            mInstallUpdate.Visibility = Visibility.Collapsed;
                            mCheckingUpdate.Visibility = Visibility.Collapsed;
                            mNoUpdate.Visibility = Visibility.Visible;
                            mProgressBar.Visibility = Visibility.Collapsed;
                            break;
                    }
                }
                catch (Exception)
                {

                }
            }));
        }

        private void StopUpdate()
        {
            CheckUpdateHelper.Instance.Cancel();
        }

        /// <summary>
        /// The OK command is enabled only while this flag is true.
        /// </summary>
        bool bDownloadSuccess;
        private void CommandBinding_OK_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = bDownloadSuccess;
        }

        /// <summary>
        /// Launches the update before setting the dialog result. Setting the result closes the
        /// window, so the Closed handler detaches and cancels afterwards.
        /// </summary>
        private void CommandBinding_OK_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CheckUpdateHelper.Instance.LaunchUpdate();
            DialogResult = true;
        }

        private void CommandBinding_Cancel_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Cancel is always available. A false dialog result closes the window and goes through
            // the same detach-and-cancel path on Closed.
            e.CanExecute = true;
        }

        private void CommandBinding_Cancel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
