namespace ConfigData
{
    public enum GoProCameraType
    {
        Hero_Internal = 0
    }
}
