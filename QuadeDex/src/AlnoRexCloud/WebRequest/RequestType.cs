namespace AlnoRexCloud.WebRequest
{
    public enum RequestType
    {
        Get,
        Post
    }
}
