namespace ConfigData
{
    public class ConfigInfo
    {
        public string SSIDName { get; set; }
        public string KeyInfo { get; set; }
        public string CustomName { get; set; }

        public ConfigInfo()
        {
            this.SSIDName = string.Empty;
            this.KeyInfo = string.Empty;
            this.CustomName = string.Empty;
        }
    }
}
