using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using AlnoRexCloud.Data;
using AlnoRexCloud.Setting;
using AlnoRexCloud.WebRequest;
using ConfigData;
using Logger;
using NordaTor.Data;
using NordaTor.Utilities;
using QuadeDex.CloudTransfer;
using QuadeDex.FileUpload.NetworkSpecific;
using QuadeDex.Upload;

namespace QuadeDex.Utilities
{
    // The cloud transfers of the logged-in account, run one at a time off the UI thread. Upload sends the photos and
    // videos the cards delivered that are not in the cloud yet; Download puts the account's media that are not on
    // this machine into the CloudUserInfo download folders. Both go by the client database's upload_files table,
    // and record a file the account already holds (the same SHA-1 signature) instead of sending or fetching it.
    public sealed class AlnoRexTransferManager
    {
        private static readonly AlnoRexTransferManager mInstance = new AlnoRexTransferManager();
        public static AlnoRexTransferManager Instance { get { return mInstance; } }

        private readonly List<CloudOperationType> mOperations = new List<CloudOperationType>();
        private readonly ManualResetEvent mResumeEvent = new ManualResetEvent(true);
        private readonly HttpWebUploadAsyncHelper mUploader = new HttpWebUploadAsyncHelper();
        private readonly FileUploadHelper mFileUploadHelper = new FileUploadHelper();
        private volatile HttpWebRequest mRequest;
        private Thread mThread;
        private volatile bool bPaused = false;
        private volatile bool bStopped = false;

        public event EventHandler DragdropTransferChanged;

        public bool IsDragdropTransferring
        {
            get { return UploadManager.Instance.DragDropUploadItems.Count > 0; }
        }

        // An operation runs or waits (while paused too).
        public bool IsTransferring
        {
            get { lock (mOperations) { return mOperations.Count > 0; } }
        }

        public bool IsPaused
        {
            get { return bPaused; }
        }

        // A logged-in account, a network and a valid (or renewed) access token.
        public bool PreCloudCheck()
        {
            return CloudDataManager.Instance.AuthorizationData != null && AlnoRexCloud.Utilities.Utility.CheckNetworkConnecting() && RefreshTokenHelper.Instance.CheckToken();
        }

        // Queues the operation unless the same one already waits; the running one is not a waiting one.
        public void AddOperation(CloudOperationType operation)
        {
            lock (mOperations)
            {
                if (bStopped || mOperations.LastIndexOf(operation) > 0)
                {
                    return;
                }
                mOperations.Add(operation);
                if (mThread == null)
                {
                    mThread = new Thread(Run);
                    mThread.IsBackground = true;
                    mThread.Start();
                }
            }
        }

        public void FireDragdropTransferChangedEvent()
        {
            if (DragdropTransferChanged != null)
            {
                DragdropTransferChanged(this, EventArgs.Empty);
            }
        }

        // The running operation stops at once and runs again from the start on Resume.
        public void Pause()
        {
            bPaused = true;
            mResumeEvent.Reset();
            Abort();
            LogHelper.Instance.LogInfo("Pause cloud transfer");
        }

        public void Resume()
        {
            bPaused = false;
            mResumeEvent.Set();
        }

        // Resumes the paused transfers, this one's and the drag-and-drop upload, once a network is back.
        public void CheckNetworkStatus()
        {
            NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        }

        public void Stop()
        {
            bStopped = true;
            NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
            Abort();
            mResumeEvent.Set();
        }

        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable && PreCloudCheck())
            {
                NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
                LogHelper.Instance.LogInfo("Network is back: resume cloud transfer");
                Resume();
                if (DragDropUploadHelper.Instance.IsPaused)
                {
                    DragDropUploadHelper.Instance.Resume();
                }
            }
        }

        private void Abort()
        {
            mUploader.Cancel();
            HttpWebRequest request = mRequest;
            if (request != null)
            {
                request.Abort();
            }
        }

        private void Run()
        {
            while (true)
            {
                mResumeEvent.WaitOne();
                CloudOperationType operation;
                lock (mOperations)
                {
                    if (bStopped || mOperations.Count == 0)
                    {
                        mThread = null;
                        return;
                    }
                    operation = mOperations[0];
                }
                LogHelper.Instance.LogInfo("Cloud " + operation + " begins");
                try
                {
                    if (operation == CloudOperationType.Upload)
                    {
                        Upload();
                    }
                    else
                    {
                        Download();
                    }
                }
                catch (Exception e)
                {
                    LogHelper.Instance.LogError(e.ToString());
                }
                lock (mOperations)
                {
                    if (!bPaused)
                    {
                        mOperations.RemoveAt(0);
                    }
                }
            }
        }

        private void Upload()
        {
            AlnoRexCardUploadManager.Instance.Init();
            List<string> deliveries = mFileUploadHelper.GetUnrecordedDeliveries();
            // a file the account holds already (its records were reset at a log-out) is recorded, not sent again
            List<UploadResponseData> media = deliveries.Count > 0 ? ListMedia() : null;
            if (media == null) // nothing to send, or no answer
            {
                return;
            }
            Dictionary<string, UploadResponseData> held = new Dictionary<string, UploadResponseData>(StringComparer.OrdinalIgnoreCase);
            media.ForEach(medium => held[medium.signature] = medium);
            foreach (string signature in deliveries)
            {
                AlnoRexCardUpload cardUpload = AlnoRexCardUploadManager.Instance.CardUploadBySignature(signature);
                if (bPaused || bStopped)
                {
                    return;
                }
                if (cardUpload == null || !File.Exists(cardUpload.FilePath))
                {
                    continue;
                }
                UploadResponseData heldMedium;
                byte[] answer = null;
                if (held.TryGetValue(GetSignature(cardUpload.FilePath), out heldMedium))
                {
                    mFileUploadHelper.Record(heldMedium, cardUpload.FilePath);
                }
                else if (Send(() => answer = mUploader.Upload(cardUpload.FilePath)))
                {
                    mFileUploadHelper.UploadComplete(answer, cardUpload.FilePath);
                }
                else
                {
                    continue;
                }
                cardUpload.Flags |= AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_ONLINE;
                AlnoRexCardUploadManager.Instance.UpdateWithCardUpload(cardUpload);
            }
        }

        private void Download()
        {
            List<UploadResponseData> list = ListMedia();
            if (list == null)
            {
                return;
            }
            foreach (UploadResponseData media in list)
            {
                if (bPaused || bStopped)
                {
                    return;
                }
                if (mFileUploadHelper.IsRecorded(long.Parse(media.id)))
                {
                    continue;
                }
                string folder = GetDownloadFolder(media.name);
                DBFolderManager.CreateDirectory(folder);
                // an earlier download of the medium (under its name or a numbered one) is recorded, not fetched again
                string path = DBFolderManager.GetUniqueFileName(Path.Combine(folder, Path.GetFileName(media.name)),
                    file => string.Equals(GetSignature(file), media.signature, StringComparison.OrdinalIgnoreCase));
                if (File.Exists(path))
                {
                    mFileUploadHelper.Record(media, path);
                    continue;
                }
                string temp = path + ".download";
                if (Send(() => { using (FileStream file = File.Create(temp)) { Get(media.media, file); } }))
                {
                    File.Move(temp, path);
                    mFileUploadHelper.Record(media, path);
                }
                DBFolderManager.DeleteFile(temp);
            }
        }

        // The account's media, or null when the service did not answer.
        private List<UploadResponseData> ListMedia()
        {
            MemoryStream list = new MemoryStream();
            return Send(() => Get("/api/media", list)) ? JSON.parse<List<UploadResponseData>>(Encoding.UTF8.GetString(list.ToArray())) : null;
        }

        // The cloud's signature of a file: the SHA-1 of its bytes.
        private static string GetSignature(string path)
        {
            using (SHA1 sha1 = SHA1.Create())
            using (FileStream file = File.OpenRead(path))
            {
                return BitConverter.ToString(sha1.ComputeHash(file)).Replace("-", string.Empty);
            }
        }

        private static string GetDownloadFolder(string name)
        {
            CloudUserInfo folders = ConfigDataHelper.Instance.ConfigData.CloudUserInfo;
            switch (AlnoRexCloud.Utilities.Utility.GetMediaType(name))
            {
                case AlnoRexCloud.Utilities.MediaType.Video:
                    return folders.VideoDownloadFolder;
                case AlnoRexCloud.Utilities.MediaType.RAW:
                    return folders.RAWDownloadFolder;
                default:
                    return folders.PhotoDownloadFolder;
            }
        }

        // GET of a path of the cloud service with the access token, written to output.
        private void Get(string path, Stream output)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigDataHelper.Instance.ConfigData.ApiHost.TrimEnd('/') + path);
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + CloudDataManager.Instance.AuthorizationData.access_token;
            mRequest = request;
            using (WebResponse response = request.GetResponse())
            {
                response.GetResponseStream().CopyTo(output);
            }
        }

        // Runs a request, once more when the token had expired and is renewed. False when it failed: the service
        // refused it or a file could not be read or written (skip it), or it got no answer (pause; the network
        // check resumes when a network is back).
        private bool Send(Action request)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    request();
                    return true;
                }
                catch (Exception e)
                {
                    if (bPaused || bStopped)
                    {
                        return false;
                    }
                    LogHelper.Instance.LogError("Cloud request failed: " + e.Message);
                    RefreshTokenResult result = e is WebException ? RefreshTokenHelper.Instance.HandleHttpException(e) : RefreshTokenResult.Continue;
                    if (result == RefreshTokenResult.Continue)
                    {
                        return false;
                    }
                    if (result != RefreshTokenResult.Nothing)
                    {
                        Pause();
                        if (!AlnoRexCloud.Utilities.Utility.CheckNetworkConnecting())
                        {
                            CheckNetworkStatus();
                        }
                        return false;
                    }
                }
            }
            return false;
        }
    }
}
