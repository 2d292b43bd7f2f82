using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using AlnoRexCloud.Command;
using AlnoRexCloud.WebRequest;
using Logger;

namespace ConfigData.Command
{
    public class SignUpCommand
    {
        public class SignUpData
        {
            public string UserName { get; set; }
            public string UserEMail { get; set; }
            public string Password { get; set; }
            public string Language { get; set; }
        }

        public event ResponseSuccessDelegate OnResponseSuccessDelegate;
        public event ResponseErrorDelegate OnResponseErrorDelegate;

        // Creates the account off the calling thread; the delegates run on the caller's synchronization context.
        public void Execute(object parameter)
        {
            SignUpData data = (SignUpData)parameter;
            SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
            var parameters = new Dictionary<string, string> { { "name", data.UserName }, { "email", data.UserEMail }, { "password", data.Password }, { "language", data.Language } };
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string result = RefreshTokenHelper.Instance.Request("/api/users", parameters, RequestType.Post);
                    context.Post(delegate { if (OnResponseSuccessDelegate != null) OnResponseSuccessDelegate(result); }, null);
                }
                catch (Exception e)
                {
                    LogHelper.Instance.LogError("Sign up failed: " + e.Message);
                    HttpStatusCode status = RefreshTokenHelper.GetStatusCode(e);
                    context.Post(delegate { if (OnResponseErrorDelegate != null) OnResponseErrorDelegate(status); }, null);
                }
            });
        }
    }
}
