using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ConfigData;
using Logger;
using QuadeDex.CloudTransfer;
using QuadeDex.Utilities;

namespace QuadeDex.Upload
{
    // Watches the activated cards' media folders from its first use on: files delivered there while an account is
    // logged in queue an Upload operation (which sends the delivered files not yet in the cloud) once the
    // deliveries pause for a moment, so that the receiver has recorded them.
    public sealed class FileWatcherUploader : IDisposable
    {
        private static readonly FileWatcherUploader mInstance = new FileWatcherUploader();
        public static FileWatcherUploader Instance { get { return mInstance; } }

        private const int UPLOAD_DELAY = 3000;

        private readonly List<FileSystemWatcher> mWatchers = new List<FileSystemWatcher>();
        private readonly Timer mUploadTimer;

        private FileWatcherUploader()
        {
            mUploadTimer = new Timer(QueueUpload);
            foreach (Card card in ConfigDataHelper.Instance.ConfigData.Cards)
            {
                foreach (Media media in card.MediaTypes)
                {
                    // an empty folder is the one CardMediaRecipientDelegate delivers to
                    string folder = media.Folder.Length > 0 ? media.Folder : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AlnoRex " + StringResource.GetString("Photos_String"));
                    if (!Directory.Exists(folder) || mWatchers.Exists(item => item.Path == folder))
                    {
                        continue;
                    }
                    FileSystemWatcher watcher = new FileSystemWatcher(folder);
                    watcher.IncludeSubdirectories = true;
                    watcher.Created += new FileSystemEventHandler(FileCreated);
                    watcher.EnableRaisingEvents = true;
                    mWatchers.Add(watcher);
                }
            }
        }

        private void FileCreated(object sender, FileSystemEventArgs e)
        {
            LogHelper.Instance.LogDebug("Delivered " + e.FullPath);
            mUploadTimer.Change(UPLOAD_DELAY, Timeout.Infinite);
        }

        private void QueueUpload(object state)
        {
            if (AlnoRexCloud.Data.CloudDataManager.Instance.AuthorizationData != null)
            {
                AlnoRexTransferManager.Instance.AddOperation(CloudOperationType.Upload);
            }
        }

        public void Dispose()
        {
            foreach (FileSystemWatcher watcher in mWatchers)
            {
                watcher.Dispose();
            }
            mWatchers.Clear();
            mUploadTimer.Dispose();
        }
    }
}
