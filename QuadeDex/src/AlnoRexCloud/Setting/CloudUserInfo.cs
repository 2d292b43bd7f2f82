namespace AlnoRexCloud.Setting
{
    public class CloudUserInfo
    {
        public string PhotoDownloadFolder { get; set; }
        public string VideoDownloadFolder { get; set; }
        public string RAWDownloadFolder { get; set; }
    }
}
