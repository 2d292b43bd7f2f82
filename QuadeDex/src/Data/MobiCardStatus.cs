using System;

namespace QuadeDex.Data
{
    [Flags]
    public enum MobiCardStatus
    {
        Available = 1,
        UnAvailable = 2,
        Connected = 4,
        Transferring = 8,
        LastPhotoInRoll = 16
    }
}
