using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Windows.Input;
using AlnoRexCloud.Data;
using AlnoRexCloud.WebRequest;
using Logger;

namespace AlnoRexCloud.Command
{
    public delegate void ResponseSuccessDelegate(string result);

    public delegate void ResponseErrorDelegate(HttpStatusCode statusCode);

    public delegate void ResponseCancelDelegate();

    public class LoginCommand : ICommand
    {
        private ICloudLogin mLogin;
        private int mRequestId;

        public event EventHandler CanExecuteChanged;
        public event EventHandler OnStartEvent;
        public event ResponseSuccessDelegate OnResponseSuccessDelegate;
        public event ResponseErrorDelegate OnResponseErrorDelegate;
        public event ResponseCancelDelegate OnResponseCancelDelegate;

        // A button asks before its CommandParameter is bound, so only a running log-in disables it.
        public bool CanExecute(object parameter)
        {
            return mLogin == null;
        }

        // Logs in off the calling thread; the delegates run on the caller's synchronization context.
        public void Execute(object parameter)
        {
            if (!CanExecute(parameter) || !(parameter is ICloudLogin))
            {
                return;
            }

            mLogin = (ICloudLogin)parameter;
            mLogin.CloudAccountStatus = CloudAccountStatus.Connecting;
            FireCanExecuteChanged();
            if (OnStartEvent != null)
            {
                OnStartEvent(this, EventArgs.Empty);
            }

            SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
            int requestId = ++mRequestId;
            var grant = new Dictionary<string, string> { { "grant_type", "password" }, { "username", mLogin.CurrentUserMail }, { "password", mLogin.CurrentUserPassword } };
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    AuthorizationData authorization = RefreshTokenHelper.Instance.RequestToken(grant);
                    string userInfo = RefreshTokenHelper.Instance.GetUserInfo(authorization);
                    context.Post(delegate
                    {
                        if (requestId != mRequestId) return;
                        CloudDataManager.Instance.AuthorizationData = authorization;
                        Finish(CloudAccountStatus.Login_Success);
                        if (OnResponseSuccessDelegate != null) OnResponseSuccessDelegate(userInfo);
                    }, null);
                }
                catch (Exception e)
                {
                    LogHelper.Instance.LogError("Login failed: " + e.Message);
                    HttpStatusCode status = RefreshTokenHelper.GetStatusCode(e);
                    context.Post(delegate
                    {
                        if (requestId != mRequestId) return;
                        Finish(CloudAccountStatus.Login_Info_Error);
                        if (OnResponseErrorDelegate != null) OnResponseErrorDelegate(status);
                    }, null);
                }
            });
        }

        public void Cancel()
        {
            if (mLogin == null)
            {
                return;
            }

            Finish(CloudAccountStatus.CONNECTION_NOT_SET);
            if (OnResponseCancelDelegate != null)
            {
                OnResponseCancelDelegate();
            }
        }

        private void Finish(CloudAccountStatus status)
        {
            mRequestId++;
            mLogin.CloudAccountStatus = status;
            mLogin = null;
            FireCanExecuteChanged();
        }

        private void FireCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }
}
