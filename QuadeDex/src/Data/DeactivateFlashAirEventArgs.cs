/*
 * Event data holding the FlashAirData being deactivated, set by the constructor and still
 * settable.
 */
using System;

namespace QuadeDex.Data
{
    public class DeactivateFlashAirEventArgs : EventArgs
    {
        public DeactivateFlashAirEventArgs(FlashAirData old)
        {
            oldFlashAirData = old;
        }
        public FlashAirData oldFlashAirData { get; set; }
    }
}
