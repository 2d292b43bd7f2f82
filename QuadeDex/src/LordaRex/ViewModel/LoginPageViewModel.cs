/*
 * Backs the login page: the view binds to LoginCommand and the input properties, and the command's
 * events drive the page state. The start event marks the page busy, an error or a cancel marks
 * both fields as wrong, and success stores the password, user info and authorization before
 * switching to the cloud info view. IsProcessing is cleared on every outcome, both directly and
 * through the error-flag setters.
 */
using System;
using System.Text;
using QuadeDex.WizardPage;
using AlnoRexCloud.Command;
using ConfigData;
using System.Windows.Input;
using System.Net;
using AlnoRexCloud.WebRequest;
using QuadeDex.Utilities;
using AlnoRexCloud.Utilities;
using AlnoRexCloud.Data;

namespace QuadeDex.LordaRex.ViewModel
{
    public class LoginPageViewModel : WizardPageViewModelBase, ICloudLogin
    {
        private string mUserEmail = string.Empty;
        private string mPassword = string.Empty;
        private string mErrorPrompt = string.Empty;

        private bool isPasswordError;
        private bool isEmailError;
        private bool isUserNameError;
        private bool isProcessing;
        private LoginCommand mLoginCommand = new LoginCommand();

        public LoginPageViewModel()
        {
            // Each handler is removed before being added, so it is attached at most once to this
            // command.
            mLoginCommand.OnStartEvent -=new EventHandler(mLoginCommand_OnStartEvent);
            mLoginCommand.OnResponseCancelDelegate -= new ResponseCancelDelegate(mLoginCommand_OnResponseCancelDelegate);
            mLoginCommand.OnResponseErrorDelegate -= new ResponseErrorDelegate(mLoginCommand_OnResponseErrorDelegate);
            mLoginCommand.OnResponseSuccessDelegate -= new ResponseSuccessDelegate(mLoginCommand_OnResponseSuccessDelegate);

            mLoginCommand.OnStartEvent+=new EventHandler(mLoginCommand_OnStartEvent);
            mLoginCommand.OnResponseCancelDelegate += new ResponseCancelDelegate(mLoginCommand_OnResponseCancelDelegate);
            mLoginCommand.OnResponseErrorDelegate += new ResponseErrorDelegate(mLoginCommand_OnResponseErrorDelegate);
            mLoginCommand.OnResponseSuccessDelegate += new ResponseSuccessDelegate(mLoginCommand_OnResponseSuccessDelegate);
        }

        void mLoginCommand_OnStartEvent(object sender, EventArgs e)
        {
            // A new attempt clears the earlier invalid-input state before the request is sent.
            this.IsInputValid = true;
            this.IsProcessing = true;
        }

        void mLoginCommand_OnResponseSuccessDelegate(string result)
        {
            // The credentials are saved as typed here; then the response body is parsed as
            // UserInfoData JSON and saved with the authorization currently held by
            // CloudDataManager.
            UserPasswordHelper.Instance.SavePassword(this.CurrentUserMail, this.CurrentUserPassword);

            UserInfoData userInfo = JSON.parse<UserInfoData>(result);

            UserPasswordHelper.Instance.SaveUserInfo(userInfo);
            UserPasswordHelper.Instance.SaveAuthorization(CloudDataManager.Instance.AuthorizationData);

            CloudDataManager.Instance.UserInfoDataWrapper = new UserInfoDataWrapper(userInfo);

            IsProcessing = false;
            Command.Commands.SwitchCloudInfoCommand.Execute(null, null);
        }

        void mLoginCommand_OnResponseErrorDelegate(HttpStatusCode statusCode)
        {
            // Any HTTP failure marks both fields, since the response status is not used to tell
            // which one was wrong.
            this.IsEmailError = true;
            this.IsPasswordError = true;
            this.ErrorPrompt = StringResource.GetString("Login_Error");
            this.IsInputValid = false;
            this.IsProcessing = false;

        }

        /// <summary>
        /// Cancel marks the fields like an error but leaves ErrorPrompt as it was.
        /// </summary>
        void mLoginCommand_OnResponseCancelDelegate()
        {
            this.IsEmailError = true;
            this.IsPasswordError = true;
            this.IsProcessing = false;

        }

        /// <summary>
        /// Exposed as ICommand so the view can bind its login button directly to the command.
        /// </summary>
        public ICommand LoginCommand
        {
            get
            {
                return this.mLoginCommand;
            }
        }

        public string CurrentUserMail
        {
            get
            {
                return this.mUserEmail;
            }
            set
            {
                this.mUserEmail = value;
                this.OnPropertyChanged("CurrentUserMail");
                this.OnPropertyChanged("IsReady");
            }
        }

        public string CurrentUserPassword
        {
            get
            {
                return this.mPassword;
            }
            set
            {
                this.mPassword = value;
                // Only IsReady is raised, not a change of the password itself.
                this.OnPropertyChanged("IsReady");
            }
        }

        public string ErrorPrompt
        {
            get
            {
                return this.mErrorPrompt;
            }
            set
            {
                this.mErrorPrompt = value;
                this.OnPropertyChanged("ErrorPrompt");
            }
        }

        public bool IsPasswordError
        {
            get
            {
                return this.isPasswordError;
            }
            set
            {
                this.isPasswordError = value;
                // Marking an error also ends the busy state.
                if (value == true)
                {
                    IsProcessing = false;
                }

                this.OnPropertyChanged("IsPasswordError");
            }
        }

        public bool IsEmailError
        {
            get
            {
                return this.isEmailError;
            }
            set
            {
                this.isEmailError = value;
                if (value == true)
                {
                    IsProcessing = false;
                }

                this.OnPropertyChanged("IsEmailError");
            }
        }

        public bool IsInputValid
        {
            get { return this.mIsInputValid; }
            // Set false after a failed login and true when a new one starts, so the view can style
            // the inputs from it.
            set { this.mIsInputValid = value; this.OnPropertyChanged("IsInputValid"); }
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
                this.OnPropertyChanged("IsProcessing");
            }
        }

        /// <summary>
        /// Only the busy state is reset on entry; typed mail, password and error flags carry over
        /// from an earlier visit.
        /// </summary>
        public override void Init()
        {
            IsProcessing = false;
        }

        public override void OnPrev()
        {
        }

        public override void OnNext()
        {
        }

        /// <summary>
        /// Never blocks Next; after a login, the page is left through SwitchCloudInfoCommand in the
        /// success handler.
        /// </summary>
        public override bool OnPreviewNext()
        {
            return true;
        }



        public CloudAccountStatus CloudAccountStatus
        {
            get;
            set;
        }
    }
}
