using NordaTor.Utilities;
using NordaTor;
namespace NordaTor.Data
{
    public class AlnoRexCardReceiver
    {
        public const int ALNOREX_UPLOAD_FLAG_SELECTED_ITEM = (1<<0);
        public const int ALNOREX_UPLOAD_FLAG_DELIVER_ONLINE = (1<<1);
        public const int ALNOREX_UPLOAD_FLAG_DELIVER_DESKTOP = (1 << 2);
        public const int ALNOREX_UPLOAD_FLAG_DELIVER_ALNOREX_VIEW = (1 << 3);
    }
}
