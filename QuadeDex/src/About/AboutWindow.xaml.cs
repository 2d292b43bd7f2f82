/*
 * Shows the application version and, on opening, starts an update check on the shared
 * CheckUpdateHelper singleton. It follows that check through the helper's events. The
 * version-arrived handler turns the check result into a status on the helper. The helper's
 * status-changed event then drives UpdateStatus, which shows one of the panels on the UI thread.
 * Download progress fills the progress bar, and a successful download closes the dialog and
 * launches the update. Every subscription is made in the constructor and removed on Closed, which
 * also cancels any check or download still running.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Reflection;
using QuadeDex.Utilities;
using System.Configuration;

namespace QuadeDex.About
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the text is ready when the
        /// constructor assigns the title. The Version_String resource format gets the executing
        /// assembly's version as its first argument and the gitCommit app setting as its second.
        /// </summary>
        string mCurrentVersion = String.Format(StringResource.GetString("Version_String"), Assembly.GetExecutingAssembly().GetName().Version.ToString(),ConfigurationSettings.AppSettings["gitCommit"]);

        public AboutWindow()
        {            
            InitializeComponent();
            mTitle.Text = mCurrentVersion;
            Attach();
            // Reuses the button handler, so opening the window starts a check the same way a click
            // does. It runs after Attach so that no status or result event from the helper is
            // missed.
            CheckUpdateButton_Click(null, null);
        }

        private void Detach()
        {
            // Each removal builds a new delegate, which still matches the one added in Attach
            // because delegates compare by target and method.
            CheckUpdateHelper.Instance.UpdateVersionArrivedEvent -= new UpdateArrivedEventHandle(mCheckUpdateHelper_UpdateVersionArrivedEvent);
            CheckUpdateHelper.Instance.CheckUpdateStatusChangedEvent -= new EventHandler(Instance_CheckUpdateStatusChangedEvent);
            CheckUpdateHelper.Instance.DownloadCompleteEvent -= Instance_DownloadCompleteEvent;
            CheckUpdateHelper.Instance.DownloadProgressEvent -= new DownloadProgressEventHandle(Instance_DownloadProgressEvent);
            this.Closed -= new EventHandler(AboutWindow_Closed);
        }

        private void Attach()
        {
            CheckUpdateHelper.Instance.UpdateVersionArrivedEvent += new UpdateArrivedEventHandle(mCheckUpdateHelper_UpdateVersionArrivedEvent);
            CheckUpdateHelper.Instance.CheckUpdateStatusChangedEvent += new EventHandler(Instance_CheckUpdateStatusChangedEvent);
            CheckUpdateHelper.Instance.DownloadCompleteEvent += Instance_DownloadCompleteEvent;
            CheckUpdateHelper.Instance.DownloadProgressEvent += new DownloadProgressEventHandle(Instance_DownloadProgressEvent);
            this.Closed += new EventHandler(AboutWindow_Closed);
        }

        /// <summary>
        /// Progress may be reported off the UI thread, so the value is posted to the dispatcher
        /// before it touches the bar.
        /// </summary>
        void Instance_DownloadProgressEvent(int progress)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                mProgressBar.Value = progress;
            }));
        }

        /// <summary>
        /// Only Success is handled here. Any other result leaves the window in its current state.
        /// </summary>
        void Instance_DownloadCompleteEvent(DownloadResult result)
        {
            if (result == DownloadResult.Success)
            {
                // Sets the shared status first, then closes the dialog with a true result, then
                // starts the downloaded update.
                CheckUpdateHelper.Instance.CheckUpdateStatus = CheckUpdateStatus.DownloadedBuild;
                DialogResult = true;
                CheckUpdateHelper.Instance.LaunchUpdate();
            }
        }

        void Instance_CheckUpdateStatusChangedEvent(object sender, EventArgs e)
        {
            UpdateStatus();
        }

        /// <summary>
        /// Maps the check result onto the shared status. The status-changed event then leads back
        /// to UpdateStatus.
        /// </summary>
        void mCheckUpdateHelper_UpdateVersionArrivedEvent(bool bNewVersionAvailable)
        {
            CheckUpdateHelper.Instance.CheckUpdateStatus = bNewVersionAvailable ? CheckUpdateStatus.NewVersionAvaiable : CheckUpdateStatus.NoUpdate;            
        }

        /// <summary>
        /// Reads the shared status when the posted action runs, not when the event fired. Statuses
        /// without a case, such as DownloadedBuild, leave the layout unchanged. Each case shows
        /// exactly one of the checking, install, no-update or progress elements.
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
                            mTitle.Text = mCurrentVersion;
                            mInstallUpdate.Visibility = Visibility.Collapsed;
                            mCheckingUpdate.Visibility = Visibility.Visible;
                            mNoUpdate.Visibility = Visibility.Collapsed;
                            mProgressBar.Visibility = Visibility.Collapsed;
                            break;
                        case CheckUpdateStatus.DownloadingBuild:
                            mTitle.Text = StringResource.GetString("Downloading_Title");
                            mInstallUpdate.Visibility = Visibility.Collapsed;
                            mCheckingUpdate.Visibility = Visibility.Collapsed;
                            mNoUpdate.Visibility = Visibility.Collapsed;
                            mProgressBar.Visibility = Visibility.Visible;
                            break;
                        case CheckUpdateStatus.NewVersionAvaiable:
                            mTitle.Text = mCurrentVersion;
                            mInstallUpdate.Visibility = Visibility.Visible;
                            mCheckingUpdate.Visibility = Visibility.Collapsed;
                            mNoUpdate.Visibility = Visibility.Collapsed;
                            mProgressBar.Visibility = Visibility.Collapsed;
                            break;
                        case CheckUpdateStatus.NoUpdate:
                            mTitle.Text = mCurrentVersion;
                            mInstallUpdate.Visibility = Visibility.Collapsed;
                            mCheckingUpdate.Visibility = Visibility.Collapsed;
                            mNoUpdate.Visibility = Visibility.Visible;
                            mProgressBar.Visibility = Visibility.Collapsed;
                            break;
                    }
                }
                catch
                {

                }
            }));
        }

        /// <summary>
        /// Unsubscribing here stops the singleton from calling into a closed window. Cancel then
        /// stops any work the window started.
        /// </summary>
        private void AboutWindow_Closed(object sender, EventArgs e)
        {
            Detach();
            StopUpdate();
        }

        private void StopUpdate()
        {
            CheckUpdateHelper.Instance.Cancel();
        }

        /// <summary>
        /// Opens the link through Utility.BrowserUrl. Marking the event handled keeps WPF from
        /// navigating as well.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Utility.BrowserUrl(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // The status is set before Start, so the checking panel is shown before any result can
            // arrive.
            CheckUpdateHelper.Instance.CheckUpdateStatus = CheckUpdateStatus.CheckUpdating;
            CheckUpdateHelper.Instance.Start();
        }
    }
}
