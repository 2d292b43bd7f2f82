namespace ConfigData.Utility
{
    public enum settings_cAlnoRexMediaTypes
    {
        RAW = 1,
        PHOTO = 2,
        VIDEO = 3
    }
}
