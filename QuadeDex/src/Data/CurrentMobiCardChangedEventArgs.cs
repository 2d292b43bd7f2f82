/*
 * Event data for a change of current source, holding the previous and new IMobiSourceData; the
 * constructor takes the old value first and does not check either for null.
 */
using System;

namespace QuadeDex.Data
{
    public class CurrentMobiCardChangedEventArgs : EventArgs
    {
        #region Properties
        public IMobiSourceData OldMobiCardData{get;set;}
        public IMobiSourceData CurrentMobiCardData { get; set; }
        #endregion

        #region Constructor
        public CurrentMobiCardChangedEventArgs(IMobiSourceData oldMobiCardData, IMobiSourceData currentMobiCardData)
        {
            OldMobiCardData = oldMobiCardData;
            CurrentMobiCardData = currentMobiCardData;
        }
        #endregion
    }
}
