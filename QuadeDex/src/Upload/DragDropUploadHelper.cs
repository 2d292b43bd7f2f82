/*
 * Runs a single queue that uploads the files in UploadManager.Instance.DragDropUploadItems one at
 * a time. A background thread waits on a shared AutoResetEvent and, when signalled, calls
 * UploadImpl. That starts an asynchronous upload of the item at mIndex, and each completion
 * callback advances mIndex and starts the next, so the queue moves forward from callback to
 * callback rather than in a loop. Pause, Resume, Cancel and DeleteDragDropItem steer that chain
 * through the bPause, bCancel and bDeleting flags and by cancelling the upload in flight. Close
 * saves the remaining paths to a file and Init reloads them; StartDragDropTransfer sets
 * mTotalCount and wakes the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuadeDex.FileUpload.NetworkSpecific;
using System.Windows.Controls;
using System.IO;
using QuadeDex.Upload;
using QuadeDex.Utilities;
using AlnoRexCloud.WebRequest;
using AlnoRexCloud.Utilities;
using Logger;
using NordaTor.Utilities;

namespace QuadeDex.Upload
{
    /// <summary>
    /// Reached only through Instance; the private constructor and static field give one queue state
    /// for the whole process.
    /// </summary>
    public class DragDropUploadHelper
    {
        /// <summary>
        /// File name, under the cloud location folder, that Close writes pending paths to and Init
        /// reads and then deletes.
        /// </summary>
        private const string DRAGDROP_FILE = "dragdroplist";
        /// <summary>
        /// Static, so signals from StartDragDropTransfer, Cancel, Close and Complete all reach the
        /// one upload thread; being auto-reset, each Set releases a single WaitOne.
        /// </summary>
        private static AutoResetEvent mDragdropUploadThreadResetEvent = new AutoResetEvent(false);
        private Thread mDragdropUploadThread;
        /// <summary>
        /// mTotalCount is the queue length cached by Reset and DeleteDragDropItem, and mIndex is
        /// the zero-based position of the current item; UploadImpl finishes when mIndex reaches
        /// mTotalCount.
        /// </summary>
        private int mTotalCount = 0;
        private int mIndex = 0;

        public event EventHandler DragDropUploadTransferChanged;
        public event AlnoRexSyncProgressChangedEventHandler AlnoRexSyncProgressChangedEvent;
        public event AlnoRexSyncCountChangedEventHandler AlnoRexSyncCountChangedEvent;

        private bool bPause = false;
        private bool bCancel = false;
        private bool bTransferring = false;

        private HttpWebUploadAsyncHelper mHttpWebUploadAsyncHelper = new HttpWebUploadAsyncHelper();
        private FileUploadHelper mFileUploadHelper = new FileUploadHelper();

        private DragDropUploadItem mCurrentDragDropUploadItem;

        private static DragDropUploadHelper mInstance = new DragDropUploadHelper();

        /// <summary>
        /// Set while a deleted current item's upload is being cancelled, so the completion callback
        /// leaves mIndex where it is, because the next item has slid into that slot.
        /// </summary>
        private bool bDeleting = false;

        public static DragDropUploadHelper Instance
        {
            get
            {
                return mInstance;
            }
        }

        private DragDropUploadHelper()
        {
            // Progress goes to the current item, and completion drives the next step of the queue.
            mHttpWebUploadAsyncHelper.AlnoRexSyncProgressChangedEvent += new AlnoRexSyncProgressChangedEventHandler(mHttpWebUploadAsyncHelper_AlnoRexSyncProgressChangedEvent);
            mHttpWebUploadAsyncHelper.AlnoRexUploadCompleteEvent += new AlnoRexUploadCompleteEventHandler(mHttpWebUploadAsyncHelper_AlnoRexUploadCompleteEvent);
        }

        /// <summary>
        /// Decides what follows each finished, failed or cancelled upload; the catch pauses the
        /// queue so an exception does not stop it silently.
        /// </summary>
        void mHttpWebUploadAsyncHelper_AlnoRexUploadCompleteEvent(Exception error, bool canceled, byte[] data)
        {
            try
            {
                // A Cancel issued during an upload lands here and clears the queue.
                if (bCancel)
                {
                    Complete();
                    return;
                }
                if (!canceled && error != null)
                {
                    LogHelper.Instance.LogError(string.Format("upload file {0} error: {1}", mCurrentDragDropUploadItem.FilePath, error.ToString()));
                    // Nothing retries the same item, Continue skips it, and any other result
                    // pauses the queue after checking whether the network is down.
                    switch (RefreshTokenHelper.Instance.HandleHttpException(error))
                    {
                        case RefreshTokenResult.Nothing:
                            UploadNextItem();
                            break;
                        case RefreshTokenResult.Continue:
                            mIndex += 1;
                            UploadImpl();
                            break;
                        default:
                            if (!AlnoRexCloud.Utilities.Utility.CheckNetworkConnecting())
                            {
                                QuadeDex.Utilities.AlnoRexTransferManager.Instance.CheckNetworkStatus();
                            }
                            Pause();
                            break;
                    }
                }
                else
                {
                    // A Pause cancels the upload and ends up here; returning keeps mIndex on the
                    // interrupted item so Resume restarts it.
                    if (bPause) return;

                    // A cancelled upload, such as one interrupted by deleting its item, is not
                    // reported as finished.
                    if (!canceled)
                    {
                        mFileUploadHelper.UploadComplete(data, mCurrentDragDropUploadItem.FilePath);
                    }

                    // Example: uploading B in [A, B, C] at mIndex 1 and deleting B leaves C at
                    // index 1, so mIndex must not advance.
                    if (!bDeleting)
                        mIndex += 1;
                    
                    UploadImpl();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError(ex.ToString());
                Pause();
            }
        }

        void mHttpWebUploadAsyncHelper_AlnoRexSyncProgressChangedEvent(int progress)
        {
            mCurrentDragDropUploadItem.ProgressValue = progress;
        }

        private void FireSyncCountChangedEvent()
        {
            if (AlnoRexSyncCountChangedEvent != null)
            {
                // The position is sent one-based: mIndex 0 with three items reports 3 and 1.
                AlnoRexSyncCountChangedEvent(mTotalCount, mIndex + 1);
            }
        }

        /// <summary>
        /// Ends a transfer: empties the queue, tells the transfer manager, and sets bCancel before
        /// signalling so the waiting thread wakes and exits.
        /// </summary>
        private void Complete()
        {
            lock (UploadManager.Instance.DragDropUploadItems)
            {
                UploadManager.Instance.DragDropUploadItems.Clear();
            }
            AlnoRexTransferManager.Instance.FireDragdropTransferChangedEvent();
            bCancel = true;
            mDragdropUploadThreadResetEvent.Set();
        }

        private void UploadNextItem()
        {
            // After deletions the list can be shorter than mTotalCount; for example, two items
            // left and mIndex 3 pulls mIndex back to 1, the last item.
            if (mIndex >= UploadManager.Instance.DragDropUploadItems.Count)
            {
                mIndex = UploadManager.Instance.DragDropUploadItems.Count - 1;
            }
            FireSyncCountChangedEvent();
            try
            {
                // An empty list leaves mIndex at -1 here; the exception is logged and handled like
                // a missing item.
                mCurrentDragDropUploadItem = UploadManager.Instance.DragDropUploadItems[mIndex];
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError(e.ToString());
                mCurrentDragDropUploadItem = null;
            }
            // Files no longer on disk are skipped rather than failing the transfer.
            if (mCurrentDragDropUploadItem != null && File.Exists(mCurrentDragDropUploadItem.FilePath))
            {
                bDeleting = false;
                mHttpWebUploadAsyncHelper.UploadFile(mCurrentDragDropUploadItem.FilePath);
            }
            else
            {
                mIndex += 1;
                UploadImpl();
            }
        }

        private void UploadImpl()
        {
            // Lets Cancel tell whether an upload may be in flight.
            bTransferring = true;
            if (mIndex < mTotalCount)
            {
                UploadNextItem();
            }
            else
            {
                Complete();
            }
        }

        /// <summary>
        /// Saves the queue so Init can restore it later, then signals the upload thread to exit.
        /// </summary>
        public void Close()
        {
            try
            {
                // One path per line, the format Init reads back.
                using (StreamWriter sw = new StreamWriter(System.IO.Path.Combine(DBFolderManager.GetCloudLocation(), DRAGDROP_FILE)))
                {
                    foreach(DragDropUploadItem item in UploadManager.Instance.DragDropUploadItems)
                    {
                        sw.WriteLine(item.FilePath);
                    }
                }
                LogHelper.Instance.LogInfo("Save Dragdrop file list");
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError(e.ToString());
            }
            bCancel = true;
            mDragdropUploadThreadResetEvent.Set();
        }

        /// <summary>
        /// Restores the list saved by Close, replacing the current queue only when the file exists,
        /// then deletes the file so it is loaded once.
        /// </summary>
        public void Init()
        {
            try
            {
                string savePath = System.IO.Path.Combine(DBFolderManager.GetCloudLocation(), DRAGDROP_FILE);
                if (!File.Exists(savePath))
                {
                    return;
                }
                UploadManager.Instance.DragDropUploadItems.Clear();
                using (StreamReader sr = new StreamReader(savePath))
                {
                    string filePath = null;
                    while ((filePath = sr.ReadLine()) != null)
                    {
                        UploadManager.Instance.DragDropUploadItems.Add(new DragDropUploadItem(filePath));
                    }
                }
                DBFolderManager.DeleteFile(savePath);
                LogHelper.Instance.LogInfo("Load Dragdrop file list");
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Clears position and flags for a fresh pass; without a valid token no new thread is
        /// started.
        /// </summary>
        private void Start()
        {
            mIndex = 0;
            IsPaused = false;
            bCancel = false;
            bTransferring = false;
            LogHelper.Instance.LogInfo("Begin Drag Drop file uploading");
            if (RefreshTokenHelper.Instance.CheckToken())
            {
                StartThread();
            }
        }

        private void StartThread()
        {
            // a thread still waiting on the event takes the new transfer
            if (mDragdropUploadThread == null || !mDragdropUploadThread.IsAlive)
            {
                mDragdropUploadThread = new Thread(new ThreadStart(ThreadImpl));
                mDragdropUploadThread.Start();
            }
        }

        /// <summary>
        /// Each wake-up either exits on bCancel or starts one pass over the queue; the rest of the
        /// pass runs from the upload callbacks.
        /// </summary>
        private void ThreadImpl()
        {
            while (true)
            {
                mDragdropUploadThreadResetEvent.WaitOne();
                if (bCancel) break;
                if (UploadManager.Instance.DragDropUploadItems.Count > 0)
                {
                    UploadImpl();
                }
            }
            return;
            
        }

        /// <summary>
        /// Every change raises DragDropUploadTransferChanged with null event arguments.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return bPause;
            }
            set
            {
                bPause = value;
                if (DragDropUploadTransferChanged != null)
                {
                    DragDropUploadTransferChanged(this, null);
                }
            }
        }

        private DragDropUploadItem CurrentDragDropUploadItem
        {
            get
            {
                return mCurrentDragDropUploadItem;
            }
        }

        /// <summary>
        /// Order matters: Reset fixes mTotalCount from the queued items, Start clears flags and
        /// ensures a thread exists, and only then does Set release it.
        /// </summary>
        public void StartDragDropTransfer()
        {
            LogHelper.Instance.LogDebug("StartDragDropTransfer");
            DragDropUploadHelper.Instance.Reset();
            DragDropUploadHelper.Instance.Start();
            mDragdropUploadThreadResetEvent.Set();
        }

        /// <summary>
        /// Keeps mIndex on the same upload after a removal and recomputes mTotalCount; an item not
        /// in the list is ignored.
        /// </summary>
        public void DeleteDragDropItem(DragDropUploadItem item)
        {
            int index = UploadManager.Instance.DragDropUploadItems.IndexOf(item);
            if (index == -1)
            {
                return;
            }
            UploadManager.Instance.DragDropUploadItems.Remove(item);
            if (index == mIndex)
            {
                // Deleting the current item when it is the last one ends the transfer.
                if (mIndex == mTotalCount - 1)
                {
                    Cancel();
                    return;
                }
                // While paused nothing is in flight, so mIndex already points at the item that
                // took the deleted one's place.
                if (!IsPaused)
                {
                    bDeleting = true;
                    mHttpWebUploadAsyncHelper.Cancel();
                }
            }
            else if (index < mIndex)
            {
                // An earlier item was removed, so the current one moved down one slot.
                mIndex--;
            }
            mTotalCount = UploadManager.Instance.DragDropUploadItems.Count();
            LogHelper.Instance.LogInfo("Delete Drag Drop file " + item.FilePath);
            FireSyncCountChangedEvent();
        }

        /// <summary>
        /// Caches the queue length that UploadImpl compares mIndex with; items added after this
        /// call are not uploaded in the current pass.
        /// </summary>
        public void Reset()
        {
            mTotalCount = UploadManager.Instance.DragDropUploadItems.Count();
            FireSyncCountChangedEvent();
        }

        /// <summary>
        /// The cancelled upload's callback sees bPause and returns without advancing.
        /// </summary>
        public void Pause()
        {
            IsPaused = true;
            mHttpWebUploadAsyncHelper.Cancel();
            LogHelper.Instance.LogInfo("Pause Drag Drop file uploading");
        }

        /// <summary>
        /// Restarts the item at mIndex from the beginning when the pre-cloud check passes;
        /// otherwise the queue stays paused.
        /// </summary>
        public void Resume()
        {
            if (QuadeDex.Utilities.AlnoRexTransferManager.Instance.PreCloudCheck())
            {
                IsPaused = false;
                UploadNextItem();
            }
            LogHelper.Instance.LogInfo("Resume Drag Drop file uploading");
        }

        public void Cancel()
        {
            // With nothing in flight no callback will arrive, so the queue is cleared here;
            // otherwise the callback calls Complete once it sees bCancel.
            if (bPause || !bTransferring)
            {
                Complete();
            }
            else
            {
                mHttpWebUploadAsyncHelper.Cancel();
            }
            bCancel = true;
            mDragdropUploadThreadResetEvent.Set();
            LogHelper.Instance.LogInfo("Cancel Drag Drop file uploading");
        }
    }
}
