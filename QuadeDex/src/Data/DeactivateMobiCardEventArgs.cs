/*
 * Event data carrying the MobiCardData being deactivated to handlers; the public setter lets
 * handlers replace it.
 */
using System;

namespace QuadeDex.Data
{
    public class DeactivateMobiCardEventArgs : EventArgs
    {
        #region Constructor
        public DeactivateMobiCardEventArgs(MobiCardData oldMobiCardData)
        {
            this.oldMobiCardData = oldMobiCardData;
        }
        #endregion

        #region Properties
        public MobiCardData oldMobiCardData { get; set; }
        #endregion
    }
}
