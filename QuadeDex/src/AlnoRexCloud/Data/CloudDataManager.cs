namespace AlnoRexCloud.Data
{
    public sealed class CloudDataManager
    {
        private static readonly CloudDataManager mInstance = new CloudDataManager();

        public static CloudDataManager Instance { get { return mInstance; } }

        public AuthorizationData AuthorizationData { get; set; }

        public UserInfoDataWrapper UserInfoDataWrapper { get; set; }
    }
}
