using System.Collections.ObjectModel;

namespace QuadeDex.Upload
{
    public sealed class UploadManager
    {
        private static readonly UploadManager mInstance = new UploadManager();
        public static UploadManager Instance { get { return mInstance; } }

        private readonly ObservableCollection<DragDropUploadItem> mDragDropUploadItems = new ObservableCollection<DragDropUploadItem>();

        // The files dropped for upload, in upload order (DragDropUploadHelper uploads them, saves and reloads the list).
        public ObservableCollection<DragDropUploadItem> DragDropUploadItems
        {
            get { return mDragDropUploadItems; }
        }
    }
}
