using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using AlnoRexCloud.Command;
using AlnoRexCloud.Data;
using AlnoRexCloud.WebRequest;
using ConfigData;
using ConfigData.Command;
using QuadeDex.FileUpload.NetworkSpecific;
using QuadeDex.Utilities;
using Xunit;

namespace QuadeDex.Tests
{
    // The cloud account against the cloud service's stand-in (token lifetime 2 s).
    public class CloudAccountTests : IDisposable
    {
        private class CloudLogin : ICloudLogin
        {
            public string CurrentUserMail { get; set; }
            public string CurrentUserPassword { get; set; }
            public CloudAccountStatus CloudAccountStatus { get; set; }
        }

        private readonly Process mService;
        private readonly string mHost;
        private readonly string mOldHost = ConfigDataHelper.Instance.ConfigData.ApiHost;
        private readonly AuthorizationData mOldAuthorization = CloudDataManager.Instance.AuthorizationData;
        private readonly UserInfoDataWrapper mOldUserInfo = CloudDataManager.Instance.UserInfoDataWrapper;

        public CloudAccountTests()
        {
            int port;
            mService = TestEnvironment.StartStandIn("CloudService.dll", out port, "2");
            mHost = "http://127.0.0.1:" + port;
            ConfigDataHelper.Instance.ConfigData.ApiHost = mHost;
        }

        public void Dispose()
        {
            mService.Kill();
            ConfigDataHelper.Instance.ConfigData.ApiHost = mOldHost;
            CloudDataManager.Instance.AuthorizationData = mOldAuthorization;
            CloudDataManager.Instance.UserInfoDataWrapper = mOldUserInfo;
            UserPasswordHelper.Instance.SaveUserInfo(null);   // renewals and user-info refreshes save here
            UserPasswordHelper.Instance.SaveAuthorization(null);
            PusherHelper.bRequireUpdateUserInfo = false;
        }

        // Runs the command; the delegates come back on another thread. Returns the error status, null on success.
        private static HttpStatusCode? Wait(Action<ResponseSuccessDelegate, ResponseErrorDelegate> execute)
        {
            HttpStatusCode? error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            execute(result => done.Set(), status => { error = status; done.Set(); });
            Assert.True(done.Wait(10000));
            return error;
        }

        private static HttpStatusCode? SignUp(string name, string mail, string password)
        {
            SignUpCommand command = new SignUpCommand();
            return Wait((ok, fail) =>
            {
                command.OnResponseSuccessDelegate += ok;
                command.OnResponseErrorDelegate += fail;
                command.Execute(new SignUpCommand.SignUpData { UserName = name, UserEMail = mail, Password = password, Language = "en" });
            });
        }

        // Logs in; on success reads the UserInfoData as LoginPageViewModel and AlnoRexSignUpSubmitViewModel do.
        private static HttpStatusCode? Login(CloudLogin login)
        {
            LoginCommand command = new LoginCommand();
            bool started = false;
            command.OnStartEvent += (s, e) => started = true;
            command.OnResponseSuccessDelegate += result => CloudDataManager.Instance.UserInfoDataWrapper = new UserInfoDataWrapper(JSON.parse<UserInfoData>(result));
            HttpStatusCode? status = Wait((ok, fail) =>
            {
                command.OnResponseSuccessDelegate += ok;
                command.OnResponseErrorDelegate += fail;
                command.Execute(login);
            });
            Assert.True(started);
            return status;
        }

        private CloudLogin NewAccount()
        {
            CloudLogin login = new CloudLogin { CurrentUserMail = Guid.NewGuid().ToString("N") + "@example.com", CurrentUserPassword = "secret1" };
            Assert.Null(SignUp("Ann", login.CurrentUserMail, login.CurrentUserPassword));
            Assert.Null(Login(login));
            return login;
        }

        private static RefreshTokenResult Handle(string url, Dictionary<string, string> parameters, RequestType type)
        {
            WebException error = Assert.Throws<WebException>(() => new HttpWebRequestHelper().Execute(url, parameters, type, null));
            return RefreshTokenHelper.Instance.HandleHttpException(error);
        }

        // A signed-up account logs in and its UserInfoData comes back.
        [Fact]
        public void SignedUpAccountLogsIn()
        {
            CloudLogin login = NewAccount();

            Assert.Equal(CloudAccountStatus.Login_Success, login.CloudAccountStatus);
            Assert.NotNull(CloudDataManager.Instance.AuthorizationData.access_token);
            Assert.Equal(login.CurrentUserMail, CloudDataManager.Instance.UserInfoDataWrapper.UserInfoData.email);
        }

        // Error paths: wrong password, taken e-mail (any case), invalid sign-up, no service.
        [Fact]
        public void FailuresComeBackAsTheirHttpStatus()
        {
            CloudLogin login = NewAccount();
            CloudDataManager.Instance.AuthorizationData = null;

            CloudLogin wrong = new CloudLogin { CurrentUserMail = login.CurrentUserMail, CurrentUserPassword = "secret2" };
            Assert.Equal(HttpStatusCode.Unauthorized, Login(wrong));
            Assert.Equal(CloudAccountStatus.Login_Info_Error, wrong.CloudAccountStatus);
            Assert.Null(CloudDataManager.Instance.AuthorizationData);

            Assert.Equal(HttpStatusCode.Conflict, SignUp("Bob", login.CurrentUserMail.ToUpperInvariant(), "secret3"));
            Assert.Equal(HttpStatusCode.BadRequest, SignUp("Bob", "bob@example.com", "short"));

            ConfigDataHelper.Instance.ConfigData.ApiHost = "http://127.0.0.1:" + TestEnvironment.FreePort();
            Assert.Equal(HttpStatusCode.ServiceUnavailable, Login(login));
        }

        // The expiry is the one the service sent (also after PusherHelper's user-info refresh); unpaid = creation date.
        [Fact]
        public void ExpiryIsTheOneTheServiceSent()
        {
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            CloudLogin login = NewAccount();
            DateTime expiry = CloudDataManager.Instance.UserInfoDataWrapper.ExpireDateTime.ToUniversalTime();
            Assert.InRange(expiry, before, DateTime.UtcNow);

            var paid = new Dictionary<string, string> { { "email", login.CurrentUserMail }, { "date", "2031-05-06T07:08:09Z" } };
            new HttpWebRequestHelper().Execute(mHost + "/test/plus_expiration_date", paid, RequestType.Post, null);
            PusherHelper.bRequireUpdateUserInfo = true;
            Assert.True(RefreshTokenHelper.Instance.CheckToken());
            Assert.False(PusherHelper.bRequireUpdateUserInfo);
            Assert.Equal(new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc), CloudDataManager.Instance.UserInfoDataWrapper.ExpireDateTime.ToUniversalTime());
        }

        // The transfers' pre-check: an expired access token is renewed once with its refresh token.
        [Fact]
        public void ExpiredTokenIsRenewed()
        {
            NewAccount();
            AuthorizationData expired = CloudDataManager.Instance.AuthorizationData;
            Thread.Sleep(2500);

            Assert.True(RefreshTokenHelper.Instance.CheckToken());
            Assert.NotEqual(expired.access_token, CloudDataManager.Instance.AuthorizationData.access_token);

            CloudDataManager.Instance.AuthorizationData = expired;   // its refresh token is spent
            Assert.False(RefreshTokenHelper.Instance.CheckToken());
            CloudDataManager.Instance.AuthorizationData = null;
            Assert.False(RefreshTokenHelper.Instance.CheckToken());
        }

        // The result of a failed upload decides retry (Nothing), skip (Continue) or pause (Pause).
        [Fact]
        public void FailedRequestsChooseRetrySkipOrPause()
        {
            CloudLogin login = NewAccount();
            AuthorizationData old = CloudDataManager.Instance.AuthorizationData;
            var badToken = new Dictionary<string, string> { { "access_token", "expired" } };
            Assert.Equal(RefreshTokenResult.Nothing, Handle(mHost + "/api/user", badToken, RequestType.Get));
            Assert.NotEqual(old.access_token, CloudDataManager.Instance.AuthorizationData.access_token);
            CloudDataManager.Instance.AuthorizationData = old;   // spent refresh token: renewal fails
            Assert.Equal(RefreshTokenResult.Pause, Handle(mHost + "/api/user", badToken, RequestType.Get));

            var taken = new Dictionary<string, string> { { "name", "Ann" }, { "email", login.CurrentUserMail }, { "password", "secret1" } };
            Assert.Equal(RefreshTokenResult.Continue, Handle(mHost + "/api/users", taken, RequestType.Post));

            string other = "http://127.0.0.1:" + TestEnvironment.FreePort() + "/";
            Assert.Equal(RefreshTokenResult.Pause, Handle(other, null, RequestType.Get));   // no answer
            using (HttpListener failing = new HttpListener())
            {
                failing.Prefixes.Add(other);
                failing.Start();
                failing.BeginGetContext(r => { HttpListenerContext c = failing.EndGetContext(r); c.Response.StatusCode = 503; c.Response.Close(); }, null);
                Assert.Equal(RefreshTokenResult.Pause, Handle(other, null, RequestType.Get));
            }
        }

        // The saved account restores CloudDataManager after a restart; logging out or
        // another user changes that, and another user does not inherit the cloud records.
        [Fact]
        public void SavedAccountLogsInAgainAfterRestart()
        {
            CloudLogin login = NewAccount();
            string file = Path.Combine(TestEnvironment.NewFolder(), "Account.json");
            UserPasswordHelper saved = new UserPasswordHelper(file);
            saved.SavePassword(login.CurrentUserMail, login.CurrentUserPassword);
            saved.SaveUserInfo(CloudDataManager.Instance.UserInfoDataWrapper.UserInfoData);
            saved.SaveAuthorization(CloudDataManager.Instance.AuthorizationData);
            string token = CloudDataManager.Instance.AuthorizationData.access_token;
            CloudDataManager.Instance.AuthorizationData = null;
            CloudDataManager.Instance.UserInfoDataWrapper = null;

            UserPasswordHelper restarted = new UserPasswordHelper(file);
            Assert.True(restarted.CheckUserLogin());
            Assert.Equal(token, CloudDataManager.Instance.AuthorizationData.access_token);
            Assert.Equal(login.CurrentUserMail, CloudDataManager.Instance.UserInfoDataWrapper.UserInfoData.email);
            Assert.Equal(login.CurrentUserMail, restarted.UserMail);
            Assert.Equal(login.CurrentUserPassword, restarted.UserPassword);
            Assert.False(restarted.bSwitchUser);
            Assert.True(RefreshTokenHelper.Instance.CheckToken());

            FileUploadHelper records = new FileUploadHelper();
            records.Record(new UploadResponseData { id = "7" }, "/a.jpg");
            restarted.SavePassword(login.CurrentUserMail, login.CurrentUserPassword);
            Assert.True(records.IsRecorded(7));
            restarted.SavePassword("other@example.com", "secret9");   // another account's log-in resets the records
            Assert.False(records.IsRecorded(7));
            restarted.SaveAuthorization(null);   // log out
            Assert.False(new UserPasswordHelper(file).CheckUserLogin());
        }
    }
}
