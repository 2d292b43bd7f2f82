namespace QuadeDex.Utilities
{
    public static class PusherHelper
    {
        // Set when the user info held by CloudDataManager may be stale; RefreshTokenHelper.CheckToken reloads it.
        public static bool bRequireUpdateUserInfo { get; set; }
    }
}
