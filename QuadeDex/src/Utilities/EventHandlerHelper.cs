using System;
using AlnoRexCloud.Utilities;

namespace QuadeDex.Utilities
{
    public sealed class EventHandlerHelper
    {
        private static readonly EventHandlerHelper mInstance = new EventHandlerHelper();
        public static EventHandlerHelper Instance { get { return mInstance; } }

        private EventHandlerHelper()
        {
        }

        public event Action<string, MediaType> RecentFolderChangedEvent;

        public void FireRecentFolderChangedEvent(string folderPath, MediaType mediaType)
        {
            Action<string, MediaType> handler = RecentFolderChangedEvent;
            if (handler != null)
            {
                handler(folderPath, mediaType);
            }
        }
    }
}
