using AlnoRexCloud.Data;

namespace AlnoRexCloud.Command
{
    public interface ICloudLogin
    {
        string CurrentUserMail { get; }

        string CurrentUserPassword { get; }

        CloudAccountStatus CloudAccountStatus { get; set; }
    }
}
