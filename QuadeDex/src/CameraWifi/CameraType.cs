namespace QuadeDex.CameraWifi
{
    // The camera kinds that bsptpWrapper.dll's Init() takes; the values follow the SDK.
    // Only the kind this program drives through the SDK is named (GoPro goes through GoProCameraWrapper).
    public enum CameraType
    {
        Sony = 0
    }
}
