using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using AlnoRexCloud.Data;
using AlnoRexCloud.WebRequest;
using Logger;

namespace QuadeDex.Utilities
{
    // Keeps the cloud account that last logged in (mail, password, user info, token) in the user's settings folder.
    public sealed class UserPasswordHelper
    {
        [DataContract]
        private class SavedAccount
        {
            [DataMember]
            public string mail { get; set; }
            [DataMember]
            public string password { get; set; }
            [DataMember]
            public UserInfoData user_info { get; set; }
            [DataMember]
            public AuthorizationData authorization { get; set; }
        }

        private static readonly UserPasswordHelper mInstance = new UserPasswordHelper(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoRex", "Account.json"));

        public static UserPasswordHelper Instance { get { return mInstance; } }

        private readonly object mLocker = new object();
        private readonly string mFile;
        private SavedAccount mAccount;
        private bool mPreLogin;

        public UserPasswordHelper(string file)
        {
            mFile = file;
        }

        // True when the account handed over on the command line is not the one whose cloud data is on this machine.
        public bool bSwitchUser { get; private set; }

        public string UserMail
        {
            get { lock (mLocker) { return Account.mail; } }
        }

        public string UserPassword
        {
            get { lock (mLocker) { return Unprotect(Account.password); } }
        }

        // Set when the account was handed over on the command line (CloudDataManager already holds it).
        public void SetPreLoginInfo(bool preLogin)
        {
            mPreLogin = preLogin;
        }

        // Called when the account logged in. Another account than the last one must not inherit its cloud records:
        // the local databases are reset now, as the start does for an account handed over on the command line.
        public void SavePassword(string userMail, string password)
        {
            bool switchUser;
            lock (mLocker)
            {
                switchUser = !string.IsNullOrEmpty(Account.mail) && !string.Equals(Account.mail, userMail, StringComparison.OrdinalIgnoreCase);
                Account.mail = userMail;
                Account.password = Protect(password);
                Save();
            }
            if (switchUser)
            {
                LogHelper.Instance.LogInfo("Switch User");
                Utility.SwitchUser();
            }
        }

        public void SaveUserInfo(UserInfoData userInfo)
        {
            lock (mLocker)
            {
                Account.user_info = userInfo;
                Save();
            }
        }

        public void SaveAuthorization(AuthorizationData authorization)
        {
            lock (mLocker)
            {
                Account.authorization = authorization;
                Save();
            }
        }

        // Whether an account can be logged in at start: the one handed over on the command line, else the saved one.
        // Either way CloudDataManager holds it afterwards.
        public bool CheckUserLogin()
        {
            lock (mLocker)
            {
                CloudDataManager cloud = CloudDataManager.Instance;
                try
                {
                    if (mPreLogin && cloud.AuthorizationData != null && cloud.UserInfoDataWrapper != null)
                    {
                        string mail = cloud.UserInfoDataWrapper.UserInfoData.email;
                        if (!string.Equals(Account.mail, mail, StringComparison.OrdinalIgnoreCase))
                        {
                            bSwitchUser |= !string.IsNullOrEmpty(Account.mail);
                            Account.password = null;
                        }
                        Account.mail = mail;
                        Account.user_info = cloud.UserInfoDataWrapper.UserInfoData;
                        Account.authorization = cloud.AuthorizationData;
                        Save();
                        return true;
                    }

                    if (string.IsNullOrEmpty(Account.mail) || Account.user_info == null || Account.authorization == null)
                    {
                        return false;
                    }
                    cloud.UserInfoDataWrapper = new UserInfoDataWrapper(Account.user_info);
                    cloud.AuthorizationData = Account.authorization;
                    return true;
                }
                catch (Exception e)
                {
                    LogHelper.Instance.LogError("Check user login failed: " + e.Message);
                    return false;
                }
            }
        }

        private SavedAccount Account
        {
            get
            {
                if (mAccount == null)
                {
                    try
                    {
                        mAccount = File.Exists(mFile) ? JSON.parse<SavedAccount>(File.ReadAllText(mFile)) : null;
                    }
                    catch (Exception e)
                    {
                        LogHelper.Instance.LogError("Read saved account failed: " + e.Message);
                    }
                    mAccount = mAccount ?? new SavedAccount();
                }
                return mAccount;
            }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(mFile));
                File.WriteAllText(mFile, JSON.stringify(mAccount));
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError("Save account failed: " + e.Message);
            }
        }

        // The password is kept encrypted for the Windows user (DPAPI); elsewhere (tests) only encoded.
        private static string Protect(string password)
        {
            byte[] data = Encoding.UTF8.GetBytes(password ?? string.Empty);
            return Convert.ToBase64String(Environment.OSVersion.Platform == PlatformID.Win32NT ? Dpapi(data, true) : data);
        }

        private static string Unprotect(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return string.Empty;
            }
            byte[] data = Convert.FromBase64String(password);
            return Encoding.UTF8.GetString(Environment.OSVersion.Platform == PlatformID.Win32NT ? Dpapi(data, false) : data);
        }

        private static byte[] Dpapi(byte[] data, bool protect)
        {
            return protect ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)
                           : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }
    }
}
