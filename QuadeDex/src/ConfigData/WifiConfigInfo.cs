namespace ConfigData
{
    public class WifiConfigInfo
    {
        public string NetworkName { get; set; }
        public string CameraName { get; set; }
        public bool IsWifiProtected { get; set; }

        public WifiConfigInfo()
        {
            this.NetworkName = string.Empty;
            this.CameraName = string.Empty;
        }
    }
}
