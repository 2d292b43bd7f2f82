/*
 * Event data holding the WiFiCameraData being deactivated, set by the constructor and still
 * settable.
 */
using System;

namespace QuadeDex.Data
{
    public class DeactivateCameraEventArgs : EventArgs
    {
        public DeactivateCameraEventArgs(WiFiCameraData old)
        {
            oldWiFiCameraData = old;
        }
        public WiFiCameraData oldWiFiCameraData { get; set; }
    }
}
