/*
 * A WPF control that runs login and logout for a cloud tray view model. Once signed in, it passes
 * transfer actions through to that view model and to shared helpers. Init(viewModel) must run
 * before any handler, since each of them dereferences the view model. Enter, the Login button or
 * Login() puts the credentials on the view model and runs a LoginCommand. On success the JSON user
 * info is stored and LoginSuccess prepares download folders, starts the view model and resumes
 * queued drag-and-drop uploads. The password box background switches between a cue brush and a
 * normal brush depending on focus and content.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Net;
using ConfigData;
using QuadeDex.Upload;
using QuadeDex.ViewModel;
using QuadeDex.CloudTransfer;
using AlnoRexCloud.Command;
using AlnoRexCloud.Data;
using AlnoRexCloud.WebRequest;
using AlnoRexCloud.Utilities;
using QuadeDex.Utilities;
using QuadeDex.SignUp;
using AlnoRexCloud.Setting;
using System.Threading;
using NordaTor.Utilities;

namespace QuadeDex.View
{
    /// <summary>
    /// View for login UI
    /// </summary>
    public partial class LoginMenuItemView : UserControl 
    {
        #region Variables

        /// <summary>
        /// Assigned and used as DataContext by Init; null until then, so any handler firing before
        /// Init throws.
        /// </summary>
        private CloudTrayViewModel mCloudTrayViewModel;

        /// <summary>
        /// Built once per control instance from My Pictures and a localized name; used only when
        /// the configured photo folder is missing on disk.
        /// </summary>
        string mDefaultPhotoFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AlnoRex " + StringResource.GetString("Photos_String"));

        string mDefaultRAWFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AlnoRex " + StringResource.GetString("RAW"));

        /// <summary>
        /// Fallback for the video download folder, applied in LoginSuccess under the same
        /// missing-folder rule.
        /// </summary>
        string mDefaultVideoFolder = DBFolderManager.GetDefaultVideoFolder();

        /// <summary>
        /// Created anew on each Init call, with the success, error and cancel handlers of this
        /// control attached.
        /// </summary>
        LoginCommand mLoginCommand;

     #endregion

     #region Delegates

        /// <summary>
        /// Copies the view model password into the box only when they differ, so matching values
        /// don't trigger PasswordChanged and its background update again.
        /// </summary>
        private void mCloudTrayViewModel_PasswordChangedEvent(object sender, EventArgs e)
        {
            if (mPassword.Password != mCloudTrayViewModel.CurrentUserPassword)
            {
                mPassword.Password = mCloudTrayViewModel.CurrentUserPassword;
            }
        }

     #endregion

     #region Initialization

        /// <summary>
        /// Init LoginMenuItemView.
        /// </summary>
        public LoginMenuItemView()
        {
            InitializeComponent();

            // Both events feed the same brush rule, so the cue background follows both typing and
            // focus moves.
            mPassword.PasswordChanged += new RoutedEventHandler(mPassword_PasswordChanged);
            mPassword.IsKeyboardFocusedChanged += new DependencyPropertyChangedEventHandler(mPassword_IsKeyboardFocusedChanged);
        }

        /// <summary>
        /// Init loginMenuItem's view model CloudTrayViewModel.
        /// </summary>
        /// <param name="viewModel">View model CloudTrayViewModel</param>
        public void Init(CloudTrayViewModel viewModel)
        {
            mCloudTrayViewModel = viewModel;
            DataContext = mCloudTrayViewModel;

            mCloudTrayViewModel.PasswordChangedEvent += new EventHandler(mCloudTrayViewModel_PasswordChangedEvent);
            
            // Resets the account status so the view starts from an unconnected state before any
            // login attempt.
            mCloudTrayViewModel.CloudAccountStatus = CloudAccountStatus.CONNECTION_NOT_SET;
            mLoginCommand = new LoginCommand();
            mLoginCommand.OnResponseCancelDelegate -= mLoginCommand_OnResponseCancelDelegate;
            mLoginCommand.OnResponseErrorDelegate -= mLoginCommand_OnResponseErrorDelegate;
            mLoginCommand.OnResponseSuccessDelegate -= mLoginCommand_OnResponseSuccessDelegate;

            // Results of every login request come back through these three handlers.
            mLoginCommand.OnResponseCancelDelegate += new ResponseCancelDelegate(mLoginCommand_OnResponseCancelDelegate);
            mLoginCommand.OnResponseErrorDelegate += new ResponseErrorDelegate(mLoginCommand_OnResponseErrorDelegate);
            mLoginCommand.OnResponseSuccessDelegate += new ResponseSuccessDelegate(mLoginCommand_OnResponseSuccessDelegate);

            // Clears stored credentials, so a re-initialised view starts with empty fields.
            mCloudTrayViewModel.CurrentUserMail = string.Empty;
            mCloudTrayViewModel.CurrentUserPassword = string.Empty;
        }

     #endregion

     #region Visual Behavior

        /// <summary>
        /// If login response success, stop waiting animation and show Upload options.
        /// </summary>
        /// <param name="result">json string result</param>
        private void mLoginCommand_OnResponseSuccessDelegate(string result)
        {
            // The wrapper is set on CloudDataManager before LoginSuccess, which reads
            // ExpireDateTime from it.
            var data = JSON.parse<UserInfoData>(result);
            CloudDataManager.Instance.UserInfoDataWrapper = new UserInfoDataWrapper(data);

            // Persists the parsed user info, the authorization held by CloudDataManager, and the
            // mail and password that Login or Login_Click put on the view model.
            UserPasswordHelper.Instance.SaveUserInfo(data);
            UserPasswordHelper.Instance.SaveAuthorization(CloudDataManager.Instance.AuthorizationData);
            UserPasswordHelper.Instance.SavePassword(mCloudTrayViewModel.CurrentUserMail,
                                                    mCloudTrayViewModel.CurrentUserPassword);

            LoginSuccess();
            // LoginSuccess sets this flag to true; clearing it afterwards means a command-driven
            // login ends with false, while a direct LoginSuccess call leaves it true.
            PusherHelper.bRequireUpdateUserInfo = false;
        }

        /// <summary>
        /// If login not Success, stop waiting animation and set tooltip hint.
        /// </summary>
        /// <param name="statusCode">http response status</param>
        private void mLoginCommand_OnResponseErrorDelegate(HttpStatusCode statusCode)
        {
            // The status code is not inspected, so every failed response flags both email and
            // password as wrong.
            mCloudTrayViewModel.IsEmailError = true;
            mCloudTrayViewModel.IsPasswordError = true;
            mCloudTrayViewModel.Logout();

            // Set after Logout so Login_Info_Error is the status left showing.
            mCloudTrayViewModel.CloudAccountStatus = CloudAccountStatus.Login_Info_Error;
        }

        /// <summary>
        /// Cancel login request.
        /// </summary>
        private void mLoginCommand_OnResponseCancelDelegate()
        {
            mCloudTrayViewModel.Logout();
        }

        /// <summary>
        /// Keyboard event.
        /// </summary>
        /// <param name="sender">Mail</param>
        /// <param name="e">KeyEventsargs</param>
        private void AlnoRexTrayWindow_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter logs in only when both mail and box text are non-empty, e.g. a blank password
            // returns without sending a request.
            if (e.Key == Key.Return)
            {
                if (string.IsNullOrEmpty(mCloudTrayViewModel.CurrentUserMail) || string.IsNullOrEmpty(mPassword.Password))
                {
                    return;
                }

                Login(mCloudTrayViewModel.CurrentUserMail, mPassword.Password);
            }
        }

        /// <summary>
        /// Switch skin colour
        /// </summary>
        /// <param name="sender">Password</param>
        /// <param name="e">KeyboardFocusChangedEventArgs</param>
        private void mPassword_IsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var b = mPassword.Background;
            if (b.IsFrozen) b = b.Clone();
            // Focused always gives the normal brush; unfocused gives the cue brush only when
            // empty, so an empty unfocused box shows the cue and a filled one does not.
            if (mPassword.IsKeyboardFocused)
            {
                // A resource reference rather than a fixed brush, so the background follows
                // changes to the named resource.
                mPassword.SetResourceReference(Control.BackgroundProperty, "PasswordNormalBannerBrush");
            }
            else
            {
                if (string.IsNullOrEmpty(mPassword.Password))
                {
                    mPassword.SetResourceReference(Control.BackgroundProperty, "PasswordCueBannerBrush");
                }
                else
                {
                    mPassword.SetResourceReference(Control.BackgroundProperty, "PasswordNormalBannerBrush");
                }
            }
        }

        /// <summary>
        /// Switch  skin colour
        /// </summary>
        /// <param name="sender">Password</param>
        /// <param name="e">RoutedEventArgs</param>
        private void mPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var b = mPassword.Background;
            if (b.IsFrozen) b = b.Clone();
            // Same rule as the focus handler; it covers text changing while unfocused, such as the
            // sync from the view model event.
            if (mPassword.IsKeyboardFocused)
            {
                mPassword.SetResourceReference(Control.BackgroundProperty, "PasswordNormalBannerBrush");
            }
            else
            {
                if (string.IsNullOrEmpty(mPassword.Password))
                {
                    mPassword.SetResourceReference(Control.BackgroundProperty, "PasswordCueBannerBrush");
                }
                else
                {
                    mPassword.SetResourceReference(Control.BackgroundProperty, "PasswordNormalBannerBrush");
                }
            }
        }

        #endregion

     #region Methods

        /// <summary>
        /// Init view after login.
        /// </summary>
        public void Init()
        {
        }

        /// <summary>
        /// Logout
        /// </summary>
        public void Close()
        {
            // Hands shutdown to the view model.
            mCloudTrayViewModel.Close();
        }

        /// <summary>
        /// Login success, show first uploading option.
        /// </summary>
        public void LoginSuccess()
        {
            // Status is set first, before folders are checked and the view model is started.
            mCloudTrayViewModel.CloudAccountStatus = CloudAccountStatus.Login_Success;

            PusherHelper.bRequireUpdateUserInfo = true;

            // Needs UserInfoDataWrapper to be set already, as the success handler does.
            mCloudTrayViewModel.ExpireDataTime = CloudDataManager.Instance.UserInfoDataWrapper.ExpireDateTime;

            // Creates the user info block when absent so the folder checks below can read it.
            if (ConfigDataHelper.Instance.ConfigData.CloudUserInfo == null)
                 ConfigDataHelper.Instance.ConfigData.CloudUserInfo = new CloudUserInfo();

            // A folder that doesn't exist, or a null or empty path (Directory.Exists returns
            // false), is replaced by the default; the default itself is not created here.
            if(!Directory.Exists(ConfigDataHelper.Instance.ConfigData.CloudUserInfo.PhotoDownloadFolder))
                ConfigDataHelper.Instance.ConfigData.CloudUserInfo.PhotoDownloadFolder = mDefaultPhotoFolder;

            if (!Directory.Exists(ConfigDataHelper.Instance.ConfigData.CloudUserInfo.RAWDownloadFolder))
                ConfigDataHelper.Instance.ConfigData.CloudUserInfo.RAWDownloadFolder = mDefaultRAWFolder;

            if (!Directory.Exists(ConfigDataHelper.Instance.ConfigData.CloudUserInfo.VideoDownloadFolder))
                ConfigDataHelper.Instance.ConfigData.CloudUserInfo.VideoDownloadFolder = mDefaultVideoFolder;

            // Started only after the three download folders have been settled.
            mCloudTrayViewModel.Start();

            // The helper is initialised every time, but a transfer starts only when at least one
            // drag-and-drop item is already queued.
            DragDropUploadHelper.Instance.Init();
            if (UploadManager.Instance.DragDropUploadItems.Count > 0)
                DragDropUploadHelper.Instance.StartDragDropTransfer();
        }

        /// <summary>
        /// Login with current username and password
        /// </summary>
        public void Login(string userMail, string password)
        {
            // Unlike Login_Click, this sets both mail and password before running the command.
            mCloudTrayViewModel.CurrentUserPassword = password;
            mCloudTrayViewModel.CurrentUserMail = userMail;

            mLoginCommand.Execute(mCloudTrayViewModel);
        }

        /// <summary>
        /// Login button click
        /// </summary>
        /// <param name="sender">Login</param>
        /// <param name="e">RoutedEventArgs</param>
        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // Only the password is copied, since the box content is read directly. The mail is
            // taken as already present on the view model.
            mCloudTrayViewModel.CurrentUserPassword = mPassword.Password;
            mLoginCommand.Execute(mCloudTrayViewModel);
        }

        /// <summary>
        /// Cancel login.
        /// </summary>
        /// <param name="sender">Cancel button</param>
        /// <param name="e">RoutedEventArgs</param>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Ends the pending request through the command.
            mLoginCommand.Cancel();
        }

        /// <summary>
        /// Logout.
        /// </summary>
        /// <param name="sender">Logout button</param>
        /// <param name="e">RoutedEventArgs</param>
        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            // Switches user before the view model logs out.
            QuadeDex.Utilities.Utility.SwitchUser();
            mCloudTrayViewModel.Logout();
        }

        /// <summary>
        /// Download in cloud.
        /// </summary>
        /// <param name="sender">Download button</param>
        /// <param name="e">RoutedEventArgs</param>
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            // Queues a download operation with the shared transfer manager.
            AlnoRexTransferManager.Instance.AddOperation(CloudOperationType.Download);

        }

        /// <summary>
        /// Pause transfer.
        /// </summary>
        /// <param name="sender">Pause button</param>
        /// <param name="e">RoutedEventArgs</param>
        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            // Pause runs on a new, unjoined thread so the UI thread is not held while it works.
            Thread pausethread = new Thread(PauseAsync);
            pausethread.Start();
        }
        
        /// <summary>
        /// Resume transfer.
        /// </summary>
        /// <param name="sender">Resume button</param>
        /// <param name="e">RoutedEventArgs</param>
        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            // Resume also runs on its own unjoined thread, mirroring Pause_Click.
            Thread resumeThread = new Thread(ResumeAsync);
            resumeThread.Start();
        }

        /// <summary>
        /// Thread delegate.
        /// </summary>
        private void PauseAsync()
        {
            mCloudTrayViewModel.Pause();
        }

        /// <summary>
        /// Thread delegate.
        /// </summary>
        private void ResumeAsync()
        {
            mCloudTrayViewModel.Resume();
        }

        /// <summary>
        /// Hyperlink to goto sign up page.
        /// </summary>
        /// <param name="sender">Button to signup</param>
        /// <param name="e">RequestNavigateEventArgs</param>
        private void Hyperlink_RequestSignUp(object sender, RequestNavigateEventArgs e)
        {
            // The context menu is hidden before the modal sign-up wizard opens, and the wizard
            // shares this view model.
            BalloonsManager.Instance.HideContextMenu();

            var window = new AlnoRexSignUpWizard(this.mCloudTrayViewModel);
            AdvancedWindowHelper.Instance.CurrentWindow = window;
            window.ShowDialog();
            // Marks the navigation handled so the hyperlink's own target is not followed.
            e.Handled = true;
        }

        /// <summary>
        /// Hyperlink to goto renew page.
        /// </summary>
        /// <param name="sender">Button to renew</param>
        /// <param name="e">RequestNavigateEventArgs</param>
        private void Hyperlink_RequestRenew(object sender, RequestNavigateEventArgs e)
        {
            // Opens the options window on its account section as the current modal window;
            // e.Handled is left unset here.
            var window = new ExpanderOptionsWindow(ExpanderOptionsWindow.ExpanderType.ACCOUNT);
            AdvancedWindowHelper.Instance.CurrentWindow = window;
            window.ShowDialog();
        }

        /// <summary>
        /// Hyperlink to request logout.
        /// </summary>
        /// <param name="sender">Hyperlink</param>
        /// <param name="e">RequestNavigateEventArgs</param>
        private void Hyperlink_RequestLogout(object sender, RequestNavigateEventArgs e)
        {
            // Reuses the logout button path; the null arguments are fine because Logout_Click does
            // not read them.
            Logout_Click(this, null);
        }

     #endregion
    }
}
