using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Xml.Serialization;
using ConfigData;
using QuadeDex.Data;

namespace QuadeDex.Utilities
{
    public enum CheckUpdateStatus
    {
        CheckUpdating,
        NewVersionAvaiable,
        NoUpdate,
        DownloadingBuild,
        DownloadedBuild
    }

    public enum DownloadResult
    {
        Success,
        Certificate_Failed,
        Failed
    }

    public delegate void UpdateArrivedEventHandle(bool bNewVersionAvailable);
    public delegate void DownloadProgressEventHandle(int progress);
    public delegate void DownloadCompleteEventHandle(DownloadResult result);

    /// <summary>
    /// Reads the update manifest (the BuildData XML at the UpdateHost setting), compares its version with the
    /// running one and downloads the installer it names. WebClient raises its events on the synchronization
    /// context of the caller, so the windows get them on the UI thread.
    /// </summary>
    public sealed class CheckUpdateHelper
    {
        private static readonly CheckUpdateHelper mInstance = new CheckUpdateHelper();
        private WebClient mWebClient;
        private Uri mManifestUri;
        private BuildData mBuildData;
        private string mInstallerPath;
        private CheckUpdateStatus mCheckUpdateStatus;

        public static CheckUpdateHelper Instance
        {
            get { return mInstance; }
        }

        public event UpdateArrivedEventHandle UpdateVersionArrivedEvent;
        public event DownloadProgressEventHandle DownloadProgressEvent;
        public event DownloadCompleteEventHandle DownloadCompleteEvent;
        public event EventHandler CheckUpdateStatusChangedEvent;

        public CheckUpdateStatus CheckUpdateStatus
        {
            get { return mCheckUpdateStatus; }
            set
            {
                mCheckUpdateStatus = value;
                if (CheckUpdateStatusChangedEvent != null)
                {
                    CheckUpdateStatusChangedEvent(this, EventArgs.Empty);
                }
            }
        }

        public void Start()
        {
            Cancel();
            try
            {
                mManifestUri = new Uri(ConfigDataHelper.Instance.ConfigData.UpdateHost);
                mWebClient = new WebClient();
                mWebClient.DownloadStringCompleted += mWebClient_DownloadStringCompleted;
                mWebClient.DownloadStringAsync(mManifestUri);
            }
            catch (Exception ex)
            {
                Logger.LogHelper.Instance.LogError("Check update failed: " + ex.Message);
                OnVersionArrived(false);
            }
        }

        private void mWebClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                return;
            }
            bool bNewVersionAvailable = false;
            try
            {
                if (e.Error != null)
                {
                    throw e.Error;
                }
                BuildData build = (BuildData)new XmlSerializer(typeof(BuildData)).Deserialize(new StringReader(e.Result));
                bNewVersionAvailable = new Version(build.Version) > Assembly.GetExecutingAssembly().GetName().Version;
                mBuildData = bNewVersionAvailable ? build : null;
            }
            catch (Exception ex)
            {
                Logger.LogHelper.Instance.LogError("Check update failed: " + ex.Message);
            }
            OnVersionArrived(bNewVersionAvailable);
        }

        private void OnVersionArrived(bool bNewVersionAvailable)
        {
            CheckUpdateStatus = bNewVersionAvailable ? CheckUpdateStatus.NewVersionAvaiable : CheckUpdateStatus.NoUpdate;
            if (UpdateVersionArrivedEvent != null)
            {
                UpdateVersionArrivedEvent(bNewVersionAvailable);
            }
        }

        public void Update()
        {
            Cancel();
            try
            {
                Uri installerUri = new Uri(mManifestUri, mBuildData.Path);
                mInstallerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(installerUri.LocalPath));
                mWebClient = new WebClient();
                mWebClient.DownloadProgressChanged += mWebClient_DownloadProgressChanged;
                mWebClient.DownloadFileCompleted += mWebClient_DownloadFileCompleted;
                mWebClient.DownloadFileAsync(installerUri, mInstallerPath);
            }
            catch (Exception ex)
            {
                Logger.LogHelper.Instance.LogError("Download update failed: " + ex.Message);
                OnDownloadComplete(DownloadResult.Failed);
            }
        }

        private void mWebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (DownloadProgressEvent != null)
            {
                DownloadProgressEvent(e.ProgressPercentage);
            }
        }

        private void mWebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                return;
            }
            DownloadResult result = DownloadResult.Success;
            if (e.Error != null)
            {
                Logger.LogHelper.Instance.LogError("Download update failed: " + e.Error.Message);
                WebException webError = e.Error as WebException;
                bool bCertificate = webError != null && (webError.Status == WebExceptionStatus.TrustFailure || webError.Status == WebExceptionStatus.SecureChannelFailure);
                result = bCertificate ? DownloadResult.Certificate_Failed : DownloadResult.Failed;
            }
            OnDownloadComplete(result);
        }

        private void OnDownloadComplete(DownloadResult result)
        {
            if (DownloadCompleteEvent != null)
            {
                DownloadCompleteEvent(result);
            }
        }

        public void LaunchUpdate()
        {
            if (mInstallerPath == null || !File.Exists(mInstallerPath))
            {
                return;
            }
            Process.Start(mInstallerPath);
            // after the window that launched it has closed
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
        }

        public void Cancel()
        {
            if (mWebClient != null)
            {
                mWebClient.CancelAsync();
                mWebClient.Dispose();
                mWebClient = null;
            }
        }

        public void Stop()
        {
            Cancel();
        }
    }
}
