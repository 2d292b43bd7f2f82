namespace AlnoRexCloud.Utilities
{
    // Values match ConfigData.Utility.settings_cAlnoRexMediaTypes; stored as int in AlnoRexCardUpload.MediaType.
    public enum MediaType
    {
        Other = 0,
        RAW = 1,
        JPG = 2,
        Video = 3
    }
}
