using System;
using System.IO;
using System.Net;
using System.Threading;
using AlnoRexCloud.Data;
using ConfigData;

namespace QuadeDex.FileUpload.NetworkSpecific
{
    public delegate void AlnoRexSyncProgressChangedEventHandler(int progress);

    public delegate void AlnoRexSyncCountChangedEventHandler(int totalCount, int currentIndex);

    public delegate void AlnoRexUploadCompleteEventHandler(Exception error, bool canceled, byte[] data);

    // Sends one file at a time to the cloud's media service with the logged-in account's access token.
    public class HttpWebUploadAsyncHelper
    {
        private const int BUFFER_SIZE = 64 * 1024;

        private volatile HttpWebRequest mRequest;
        private volatile bool bCancel = false;

        public event AlnoRexSyncProgressChangedEventHandler AlnoRexSyncProgressChangedEvent;
        public event AlnoRexUploadCompleteEventHandler AlnoRexUploadCompleteEvent;

        // Uploads off the calling thread, then raises AlnoRexUploadCompleteEvent with the service's answer, or with
        // the error (the WebException of the request) or canceled = true after Cancel().
        public void UploadFile(string filePath)
        {
            bCancel = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Exception error = null;
                byte[] data = null;
                try
                {
                    data = bCancel ? null : Upload(filePath);
                }
                catch (Exception e)
                {
                    error = e;
                }
                if (AlnoRexUploadCompleteEvent != null)
                {
                    AlnoRexUploadCompleteEvent(error, bCancel, data);
                }
            });
        }

        // Uploads on the calling thread and returns the service's answer (the JSON of an UploadResponseData).
        public byte[] Upload(string filePath)
        {
            string url = string.Format("{0}/api/media?name={1}", ConfigDataHelper.Instance.ConfigData.ApiHost.TrimEnd('/'), Uri.EscapeDataString(Path.GetFileName(filePath)));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/octet-stream";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + CloudDataManager.Instance.AuthorizationData.access_token;
            request.AllowWriteStreamBuffering = false;
            mRequest = request;

            using (FileStream file = File.OpenRead(filePath))
            {
                request.ContentLength = file.Length;
                using (Stream body = request.GetRequestStream())
                {
                    byte[] buffer = new byte[BUFFER_SIZE];
                    long sent = 0;
                    int read, progress = -1;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        body.Write(buffer, 0, read);
                        sent += read;
                        if (AlnoRexSyncProgressChangedEvent != null && progress != (int)(sent * 100 / file.Length))
                        {
                            progress = (int)(sent * 100 / file.Length);
                            AlnoRexSyncProgressChangedEvent(progress);
                        }
                    }
                }
            }
            using (WebResponse response = request.GetResponse())
            using (MemoryStream answer = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(answer);
                return answer.ToArray();
            }
        }

        public void Cancel()
        {
            bCancel = true;
            HttpWebRequest request = mRequest;
            if (request != null)
            {
                request.Abort();
            }
        }
    }
}
