using System;
using System.Collections.Generic;
using System.Net;
using AlnoRexCloud.Data;
using ConfigData;
using Logger;
using QuadeDex.Utilities;

namespace AlnoRexCloud.WebRequest
{
    // What DragDropUploadHelper does after a failed upload.
    public enum RefreshTokenResult
    {
        Nothing,   // the access token had expired and is renewed: nothing else is wrong, upload the same file again
        Continue,  // the service refused this file: skip it and go on with the next one
        Pause      // no answer, a service failure or the token can't be renewed: pause the transfer
    }

    public sealed class RefreshTokenHelper
    {
        private static readonly RefreshTokenHelper mInstance = new RefreshTokenHelper();

        public static RefreshTokenHelper Instance { get { return mInstance; } }

        private readonly object mLocker = new object();

        // True when the access token is accepted by the service, renewing it with the refresh token if it has expired.
        public bool CheckToken()
        {
            AuthorizationData authorization = CloudDataManager.Instance.AuthorizationData;
            if (authorization == null)
            {
                return false;
            }

            try
            {
                string userInfo;
                try
                {
                    userInfo = GetUserInfo(authorization);
                }
                catch (WebException e) when (GetStatusCode(e) == HttpStatusCode.Unauthorized)
                {
                    e.Response.Close();
                    if (!Renew(authorization))
                    {
                        return false;
                    }
                    userInfo = GetUserInfo(CloudDataManager.Instance.AuthorizationData);
                }

                if (PusherHelper.bRequireUpdateUserInfo)
                {
                    UserInfoData data = JSON.parse<UserInfoData>(userInfo);
                    CloudDataManager.Instance.UserInfoDataWrapper = new UserInfoDataWrapper(data);
                    UserPasswordHelper.Instance.SaveUserInfo(data);
                    PusherHelper.bRequireUpdateUserInfo = false;
                }
                return true;
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError("Check token failed: " + e.Message);
                return false;
            }
        }

        public RefreshTokenResult HandleHttpException(Exception error)
        {
            HttpStatusCode status = GetStatusCode(error);
            if (status == HttpStatusCode.Unauthorized)
            {
                return Renew(CloudDataManager.Instance.AuthorizationData) ? RefreshTokenResult.Nothing : RefreshTokenResult.Pause;
            }

            return (int)status >= 400 && (int)status < 500 ? RefreshTokenResult.Continue : RefreshTokenResult.Pause;
        }

        // The HTTP status of a failed request; ServiceUnavailable when no answer came.
        internal static HttpStatusCode GetStatusCode(Exception error)
        {
            WebException webError = error as WebException;
            HttpWebResponse response = webError == null ? null : webError.Response as HttpWebResponse;
            return response == null ? HttpStatusCode.ServiceUnavailable : response.StatusCode;
        }

        internal string Request(string path, IDictionary<string, string> parameters, RequestType requestType)
        {
            string url = ConfigDataHelper.Instance.ConfigData.ApiHost.TrimEnd('/') + path;
            return new HttpWebRequestHelper().Execute(url, parameters, requestType, null);
        }

        internal AuthorizationData RequestToken(IDictionary<string, string> grant)
        {
            return JSON.parse<AuthorizationData>(Request("/oauth/token", grant, RequestType.Post));
        }

        internal string GetUserInfo(AuthorizationData authorization)
        {
            return Request("/api/user", new Dictionary<string, string> { { "access_token", authorization.access_token } }, RequestType.Get);
        }

        private bool Renew(AuthorizationData expired)
        {
            lock (mLocker)
            {
                AuthorizationData current = CloudDataManager.Instance.AuthorizationData;
                if (current == null || current != expired)
                {
                    return current != null;
                }

                try
                {
                    AuthorizationData renewed = RequestToken(new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", expired.refresh_token } });
                    CloudDataManager.Instance.AuthorizationData = renewed;
                    UserPasswordHelper.Instance.SaveAuthorization(renewed);
                    LogHelper.Instance.LogInfo("Access token renewed");
                    return true;
                }
                catch (Exception e)
                {
                    LogHelper.Instance.LogError("Renew token failed: " + e.Message);
                    return false;
                }
            }
        }
    }
}
