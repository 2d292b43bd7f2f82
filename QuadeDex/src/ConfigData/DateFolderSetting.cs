namespace ConfigData
{
    public enum DateFolderSetting
    {
        NoFolder = 0,
        YearMonthDay = 1
    }
}
