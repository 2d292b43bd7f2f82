namespace AlnoRexCloud.Data
{
    public enum CloudAccountStatus
    {
        CONNECTION_NOT_SET,
        Connecting,
        Login_Info_Error,
        Login_Success
    }
}
