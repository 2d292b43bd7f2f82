/*
 * Loads thumbnails for a snapshot of the drag-and-drop queue on a background thread started by the
 * constructor. Start copies the current items into an array and signals the thread, which calls
 * LoadThumb on each; Dispose sets the cancel flag and signals so the thread leaves its loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace QuadeDex.Upload
{
    class DragDropUploadThumbHelper
    {
        private AutoResetEvent mThumbResetEvent = new AutoResetEvent(false);
        private Thread mThumbLoadThread;

        private bool bCancel = false;

        /// <summary>
        /// Copy taken by Start, so changes to the shared list during loading do not affect the
        /// loop.
        /// </summary>
        private DragDropUploadItem[] mDragDropUploadItems;

        public DragDropUploadThumbHelper()
        {
            mThumbLoadThread = new Thread(new ThreadStart(UploadThumbImpl));
            mThumbLoadThread.Start();
        }

        public void Start()
        {
            mDragDropUploadItems = new DragDropUploadItem[UploadManager.Instance.DragDropUploadItems.Count];
            UploadManager.Instance.DragDropUploadItems.CopyTo(mDragDropUploadItems, 0);

            mThumbResetEvent.Set();
        }

        private void Cancel()
        {
            bCancel = true;
            mThumbResetEvent.Set();
        }

        public void Dispose()
        {
            Cancel();
        }

        private void UploadThumbImpl()
        {
            while (true)
            {
                mThumbResetEvent.WaitOne();
                if (bCancel) break;
                for(int i = 0; i < mDragDropUploadItems.Count(); i++)
                {
                    mDragDropUploadItems[i].LoadThumb();
                }
            }
        }
    }
}
