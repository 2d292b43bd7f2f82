namespace ConfigData
{
    public enum BrandType
    {
        Sony = 0,
        GoPro = 1
    }
}
