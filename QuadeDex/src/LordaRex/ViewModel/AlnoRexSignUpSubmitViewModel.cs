/*
 * Drives the sign-up page of the wizard: Commit checks the entered name, mail and password
 * locally, then sends them through a SignUpCommand. A successful sign-up immediately starts a
 * LoginCommand with this view model, and a successful login stores the password, user info and
 * authorization, then switches to the cloud info view. IsProcessing is set while a request is in
 * flight and is cleared by the error handlers and the error-flag setters, so Commit ignores
 * repeated submissions until a response arrives. The error flags and ErrorPrompt tell the view
 * which field to highlight and which message to show.
 */
using System;
using System.Linq;
using System.Text;
using QuadeDex.WizardPage;
using ConfigData;
using System.Windows;
using AlnoRexCloud;
using AlnoRexCloud.Command;
using QuadeDex.Utilities;
using QuadeDex.Command;
using QuadeDex.Data;
using AlnoRexCloud.WebRequest;
using System.Net;
using AlnoRexCloud.Data;
using AlnoRexCloud.Utilities;
using ConfigData.Command;
using NordaTor.Utilities;

namespace QuadeDex.LordaRex.ViewModel
{
    public class AlnoRexSignUpSubmitViewModel : WizardPageViewModelBase, ICloudLogin
    {
        private string mUserName = string.Empty;
        private string mUserEmail = string.Empty;
        private string mPassword = string.Empty;
        private string mErrorPrompt = string.Empty;

        private bool isPasswordError;
        private bool isEmailError;
        private bool isUserNameError;
        private bool isProcessing;

        /// <summary>
        /// Both commands live as long as the view model, and their handlers are attached once in
        /// the constructor.
        /// </summary>
        private SignUpCommand mSignUpCommand = new SignUpCommand();
        private LoginCommand mLoginCommand = new LoginCommand();

        private string mDefaultPhotoFolder = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures), "AlnoRex " + StringResource.GetString("Photos_String"));
        private string mDefaultVideoFolder = DBFolderManager.GetDefaultVideoFolder();

        public AlnoRexSignUpSubmitViewModel()
        {
            mSignUpCommand.OnResponseErrorDelegate += new ResponseErrorDelegate(mSignUpCommand_OnResponseErrorDelegate);
            mSignUpCommand.OnResponseSuccessDelegate += new ResponseSuccessDelegate(mSignUpCommand_OnResponseSuccessDelegate);

            mLoginCommand.OnResponseCancelDelegate += new ResponseCancelDelegate(mLoginCommand_OnResponseCancelDelegate);
            mLoginCommand.OnResponseErrorDelegate += new ResponseErrorDelegate(mLoginCommand_OnResponseErrorDelegate);
            mLoginCommand.OnResponseSuccessDelegate += new ResponseSuccessDelegate(mLoginCommand_OnResponseSuccessDelegate);
        }

        /// <summary>
        /// Saves the credentials typed on this page, then the user info parsed from the JSON
        /// response and the current authorization, before publishing the user info to
        /// CloudDataManager and leaving the page.
        /// </summary>
        void mLoginCommand_OnResponseSuccessDelegate(string result)
        {
            UserPasswordHelper.Instance.SavePassword(this.CurrentUserMail, this.CurrentUserPassword);

            UserInfoData userInfo = JSON.parse<UserInfoData>(result);

            UserPasswordHelper.Instance.SaveUserInfo(userInfo);
            UserPasswordHelper.Instance.SaveAuthorization(CloudDataManager.Instance.AuthorizationData);

            CloudDataManager.Instance.UserInfoDataWrapper = new UserInfoDataWrapper(userInfo);

            IsProcessing = false;

            Commands.SwitchCloudInfoCommand.Execute(null, null);
        }

        void mLoginCommand_OnResponseErrorDelegate(HttpStatusCode statusCode)
        {
            IsProcessing = false;
            this.ErrorPrompt = StringResource.GetString("Login_Error");
        }

        void mLoginCommand_OnResponseCancelDelegate()
        {
        }

        /// <summary>
        /// Sign-up alone does not log the user in: on success the same credentials are used to log
        /// in, and IsProcessing stays set until the login responds.
        /// </summary>
        void mSignUpCommand_OnResponseSuccessDelegate(string result)
        {
            mLoginCommand.Execute(this);
        }

        void mSignUpCommand_OnResponseErrorDelegate(HttpStatusCode statusCode)
        {
            IsProcessing = false;

            // 409 Conflict is the one status that marks the mail field, with its own message; 400
            // and every other status share the generic sign-up failure text.
            switch (statusCode)
            { 
                case HttpStatusCode.BadRequest:
                    ErrorPrompt = StringResource.GetString("Error_SignUp_Failed1");
                    break;
                case HttpStatusCode.Conflict:
                    ErrorPrompt = StringResource.GetString("Error_SignUp_Failed2");
                    IsEmailError = true;
                    break;
                default:
                    ErrorPrompt = StringResource.GetString("Error_SignUp_Failed1");
                    break;
            }
        }

        public string UserName
        {
            get { return mUserName; }
            set
            {
                mUserName = value;
                OnPropertyChanged("UserName");
                // IsReady is recomputed from the three inputs, so each input setter raises it.
                OnPropertyChanged("IsReady");
            }
        }

        public string CurrentUserMail
        {
            get { return mUserEmail; }
            set
            {
                mUserEmail = value;
                OnPropertyChanged("CurrentUserMail");
                OnPropertyChanged("IsReady");
            }
        }

        public string CurrentUserPassword
        {
            get { return mPassword; }
            set
            {
                // Only IsReady is raised here, not a change of the password property itself.
                mPassword = value;
                OnPropertyChanged("IsReady");
            }
        }

        public bool IsPasswordError
        {
            get
            {
                return isPasswordError;
            }
            set
            {
                isPasswordError = value;
                // Flagging an error also ends the processing state, so the busy indicator clears
                // whenever a field is marked wrong.
                if (value == true)
                {
                    IsProcessing = false;
                }

                OnPropertyChanged("IsPasswordError");
            }
        }

        public bool IsEmailError
        {
            get
            {
                return isEmailError;
            }
            set
            {
                isEmailError = value;
                if (value == true)
                {
                    IsProcessing = false;
                }

                OnPropertyChanged("IsEmailError");
            }
        }

        public bool IsInputValid
        {
            get { return mIsInputValid; }
            set { mIsInputValid = value; OnPropertyChanged("IsInputValid"); }
        }

        public bool IsProcessing
        {
            get
            {
                return this.isProcessing;
            }
            set
            {
                this.isProcessing = value;
                OnPropertyChanged("IsProcessing");
            }
        }

        public bool IsUserNameError
        {
            get
            {
                return isUserNameError;
            }
            set
            {
                isUserNameError = value;
                OnPropertyChanged("IsUserNameError");
            }
        }

        /// <summary>
        /// True only when user name, mail and password are all non-empty; it does not apply the
        /// rules that Commit checks.
        /// </summary>
        public bool IsReady
        {
            get
            {
                bool isReady = false;
                if (string.IsNullOrEmpty(this.UserName))
                {
                    return isReady;
                }

                if (string.IsNullOrEmpty(this.CurrentUserMail))
                {
                    return isReady;
                }

                if (string.IsNullOrEmpty(this.CurrentUserPassword))
                {
                    return isReady;
                }

                isReady = true;

                return isReady;
            }
        }

        public CloudAccountStatus CloudAccountStatus
        {
            get;
            set;
        }

        public void Commit()
        {
            // Ignores calls while a sign-up or login request is still pending, so one click cannot
            // send two requests.
            if (IsProcessing==true)
            {
                return;
            }

            // Clears the previous outcome before validating, so an old message cannot stop this
            // attempt at the length check below.
            this.ErrorPrompt = string.Empty;
            this.IsPasswordError = false;
            this.IsUserNameError = false;
            this.IsEmailError = false;

            // The checks form an else-if chain, so only the first failing rule is reported: a
            // five-character password gets the length message even if the mail is also malformed.
            if (this.CurrentUserPassword.Length < 6)
            {
                this.ErrorPrompt = StringResource.GetString("Error_Password_Length");
                this.IsPasswordError = true;
            }
            else
                if (this.CurrentUserPassword.Contains(UserName)
                || this.CurrentUserPassword.Contains(CurrentUserMail))
                {
                    // A password containing the user name or mail is rejected; because
                    // string.Contains returns true for an empty string, an empty name or mail also
                    // lands here.
                    this.ErrorPrompt = StringResource.GetString("Password_Rule2");
                    this.IsPasswordError = true;
                }
                else
                    if (!QuadeDex.Utilities.Utility.CheckEmail(CurrentUserMail))
                    {
                        this.ErrorPrompt = StringResource.GetString("Error_SignUp_Failed3");
                        this.IsEmailError = true;
                    }

            // Any failed check above left a message, and that message is what stops the request.
            if (this.ErrorPrompt.Length > 0)
            {
                return;
            }

            // Set before Execute so the guard at the top rejects further commits until a handler
            // clears it.
            IsProcessing = true;

            SignUpCommand.SignUpData signUpData = new SignUpCommand.SignUpData();
            signUpData.UserName = this.UserName;
            signUpData.UserEMail = this.CurrentUserMail;
            signUpData.Password = this.CurrentUserPassword;
            // The current UI language goes with the request as a two-letter ISO code, for example
            // en.
            signUpData.Language = LanguageHelper.Instance.TwoLetterISOLanguageName;

            mSignUpCommand.Execute(signUpData);
        }

        /// <summary>
        /// Resets every input and flag each time the page is initialised, so nothing from an
        /// earlier visit remains.
        /// </summary>
        public override void Init()
        {
            CurrentUserMail = string.Empty;
            CurrentUserPassword = string.Empty;
            UserName = string.Empty;
            IsEmailError = false;
            IsUserNameError = false;
            IsPasswordError = false;
            ErrorPrompt = string.Empty;
            IsProcessing = false;
        }

        public override void OnPrev()
        {
        }

        public override void OnNext()
        {
        }

        /// <summary>
        /// Always lets the wizard move on; nothing here depends on whether sign-up has completed.
        /// </summary>
        public override bool OnPreviewNext()
        {
            return true;
        }
    }
}
