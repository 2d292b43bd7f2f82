/*
 * Carries the MobiCardData being activated to event handlers; the property stays settable after
 * construction.
 */
using System;

namespace QuadeDex.Data
{
    public class ActivateMobiCardEventArgs : EventArgs
    {
        #region Constructor
        public ActivateMobiCardEventArgs(MobiCardData newMobiCardData)
        {
            this.newMobiCardData = newMobiCardData;
        }
        #endregion

        #region Properties
        public MobiCardData newMobiCardData { get; set; }
        #endregion
    }
}
