/*
 * Runs the hidden tray window that hosts the card agent. The constructor wires the card, camera
 * and FlashAir receivers to one QuadeDexViewModel. It starts a TCP server whose connect, data and
 * error events go to mAlnoRexCardReceiver, and the receiver's replies come back through
 * SendOutputEvent to be written out on that same server. On Loaded the window hides itself, runs
 * the first-launch activation and login steps, and starts scanning for cards. Menu items open
 * modal dialogs, each registered in AdvancedWindowHelper.Instance.CurrentWindow before ShowDialog,
 * and closing the window stops and disposes the shared helpers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QuadeDex.Activation;
using QuadeDex.About;
using QuadeDex.Core;
using QuadeDex.Data;
using QuadeDex.Utilities;
using QuadeDex.View;
using QuadeDex.ViewModel;
using NordaTor;
using System.Threading;
using System.Windows.Input;
using System.Net;
using System.Net.Sockets;
using AlnoRexCloud;
using ConfigData;
using Logger;
using H.NotifyIcon;
using System.Text;
using AlnoRexCloud.Data;
using AlnoRexCloud.Utilities;

namespace QuadeDex
{
    /// <summary>
    /// Interaction logic for AlnoRexTrayWindow.xaml
    /// </summary>
    public partial class AlnoRexTrayWindow : Window
    {
        /// <summary>
        /// Card protocol handler fed by the TCP server events below; it answers through
        /// SendOutputEvent and signals TimeExpireEvent, which re-arms accepting.
        /// </summary>
        private AlnoRexCardReceiveAsync mAlnoRexCardReceiver = new AlnoRexCardReceiveAsync();
        /// <summary>
        /// Single view model shared by the card, Wi-Fi camera and FlashAir receivers and set as
        /// DataContext, so media from every source lands in the same bindings.
        /// </summary>
        private QuadeDexViewModel mQuadeDexViewModel = new QuadeDexViewModel();
        /// <summary>
        /// Login state for the tray menu; Loaded fills its mail and password when CheckUserLogin
        /// succeeds.
        /// </summary>
        private CloudTrayViewModel mCloudTrayViewModel = new CloudTrayViewModel();
        /// <summary>
        /// Static, so all instances of this window share one listener; InitServer replaces it each
        /// time it runs.
        /// </summary>
        private static AsyncTcpServer server;

        private DispatcherTimer mTrayAutoHideTimer = new DispatcherTimer();
        /// <summary>
        /// Defers the exit: MenuItem_Exit_Click starts it and the first tick, 1000 ms later, closes
        /// the window.
        /// </summary>
        private DispatcherTimer mTrayExitTimer = new DispatcherTimer();

        /// <summary>
        /// Runs HandlePending once, off the UI thread.
        /// </summary>
        private Thread mPendingHandleThread;

        public AlnoRexTrayWindow()
        {
            // Must run first so named XAML elements such as loginMenuItemView, MyNotifyIcon and
            // mContextMenu exist before the calls below use them.
            InitializeComponent();
            this.Closed += new EventHandler(AlnoRexWindow_Closed);
            this.Closing += new CancelEventHandler(AlnoRexTrayWindow_Closing);                        
            // The add-card request raised by MenuItem_ActiveCard_Click arrives here and opens the
            // activation dialog.
            ConfigDataManager.Instance.AddMobiCardEvent += new EventHandler(Instance_AddMobiCardEvent);
            this.DataContext = mQuadeDexViewModel;

            loginMenuItemView.Init(this.mCloudTrayViewModel);
            BalloonsManager.Instance.Init(MyNotifyIcon,mContextMenu);

            mContextMenu.Opened += new RoutedEventHandler(mContextMenu_Opened);
            // Media decoded from card traffic is handed to the shared view model through this
            // delegate.
            mAlnoRexCardReceiver.CardMediaRecipientDelegate = new CardMediaRecipientDelegate(mQuadeDexViewModel);
            mAlnoRexCardReceiver.SendOutputEvent += new AlnoRexCardReceiveAsync.SendOutputEventHandler(mAlnoRexCardReceiver_SendOutputEvent);
            mAlnoRexCardReceiver.TimeExpireEvent += new EventHandler(mAlnoRexCardReceiver_TimeExpireEvent);
            // Keeps the receiver's CurrentMobiCardData and the status subscription in step with
            // the configured card; see Instance_CurrentMobiCardChanged.
            ConfigDataManager.Instance.CurrentMobiCardChanged += new EventHandler<CurrentMobiCardChangedEventArgs>(Instance_CurrentMobiCardChanged);

            // Listening starts inside the constructor, before Loaded; if Start throws, only a
            // message box is shown and construction continues.
            InitServer();

            WifiCameraReceiver.Instance.CameraMediaRecipientDelegate = new CameraMediaRecipientDelegate(this.mQuadeDexViewModel);
            FlashAirReceiver.Instance.FlashAirMediaRecipientDelegate = new FlashAirMediaRecipientDelegate(this.mQuadeDexViewModel);
            
            mQuadeDexViewModel.MobiCardsStatusChangedEvent += new QuadeDexViewModel.MobiCardsStatusChangedDelegate(mQuadeDexViewModel_MobiCardsStatusChangedEvent);
 
            // IsBackground lets the process exit even while HandlePendingCard is still running.
            mPendingHandleThread = new Thread(HandlePending);
            mPendingHandleThread.IsBackground = true;
            mPendingHandleThread.Start();

            CheckUpdateHelper.Instance.UpdateVersionArrivedEvent += new UpdateArrivedEventHandle(mCheckUpdateHelper_UpdateVersionArrivedEvent);

            // Startup work that shows dialogs is deferred to Loaded, which fires after
            // App.Application_Startup calls Show.
            this.Loaded += new RoutedEventHandler(AlnoRexTrayWindow_Loaded);

            // Set here but only started by MenuItem_Exit_Click.
            this.mTrayExitTimer.Interval = TimeSpan.FromMilliseconds(1000);
            this.mTrayExitTimer.Tick += new EventHandler(mTrayExitTimer_Tick);

            this.InitLogin();
        }

        void Instance_AddMobiCardEvent(object sender, EventArgs e)
        {
            this.ShowActivationWindow();
        }

        /// <summary>
        /// Runs before Closed, so the drag-drop upload helper is shut down before the rest of the
        /// teardown in AlnoRexWindow_Closed.
        /// </summary>
        void AlnoRexTrayWindow_Closing(object sender, CancelEventArgs e)
        {
            QuadeDex.Upload.DragDropUploadHelper.Instance.Close();
        }

        void mTrayExitTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so the timer fires only once and Close is not called again a second
            // later.
            this.mTrayExitTimer.Stop();
            this.Close();
        }

        void AlnoRexTrayWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The window exists only to own the tray icon and context menu, so it is hidden as
            // soon as it is loaded.
            this.Visibility = Visibility.Hidden;
            QuadeDex.Utilities.BalloonsManager.Instance.ResetStartLocation();
            QuadeDex.Utilities.CheckUpdateHelper.Instance.Start();

            // IsFirstLaunch can be set by the "lordarex" startup argument; ShowActivationWindow
            // clears it after the dialog closes.
            if (ConfigDataManager.Instance.IsFirstLaunch)
            {
                this.ShowActivationWindow();

                // Authorization data present after activation, such as data parsed from the
                // startup arguments, is marked as a pre-login.
                if (AlnoRexCloud.Data.CloudDataManager.Instance.AuthorizationData != null)
                {
                    UserPasswordHelper.Instance.SetPreLoginInfo(true);
                }
            }

            // A successful check copies the stored credentials into the login menu and marks it
            // logged in; otherwise only the activation record is refreshed.
            if (UserPasswordHelper.Instance.CheckUserLogin())
            {
                if (UserPasswordHelper.Instance.bSwitchUser)
                {
                    LogHelper.Instance.LogInfo("Switch User");
                    QuadeDex.Utilities.Utility.SwitchUser();
                }
                mCloudTrayViewModel.CurrentUserMail = UserPasswordHelper.Instance.UserMail;
                mCloudTrayViewModel.CurrentUserPassword = UserPasswordHelper.Instance.UserPassword;
                loginMenuItemView.LoginSuccess();
            }
            else
            {
                QuadeDex.Utilities.CardActivationRecordHelper.Instance.UpdateActivationRecord();
            }  

            // bShowOption is set by App.ParseParams from a "MobiProOptions" argument before this
            // window is created.
            if (App.bShowOption)
            {
                this.ShowOptionWindow();
            }
            
            // Card scanning starts last, after the activation, login and option dialogs above have
            // closed, because ShowDialog blocks until then.
            QuadeDex.Utilities.AlnoRexCardConnectHelper.Instance.StartScan();
            
        }

        void mContextMenu_Opened(object sender, System.Windows.RoutedEventArgs e)
        {
            // Refreshes the card list and manual-mode state each time the menu opens, so it
            // reflects the current status.
            mQuadeDexViewModel.FireAvailableCardViewsChanged();
            mCloudTrayViewModel.UpdateManualMode();
        }

        private void InitLogin()
        {
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            mCloudTrayViewModel.Logout();
        }

        private void StartTrayAutoHideTimer()
        {
            mTrayAutoHideTimer.Stop();
            mTrayAutoHideTimer.Start();
        }

        /// <summary>
        /// Re-arms accepting on the shared server when the receiver reports its timeout; any
        /// exception, such as from a server that never started, is swallowed.
        /// </summary>
        void mAlnoRexCardReceiver_TimeExpireEvent(object sender, EventArgs e)
        {
            try
            {
                server.AsyncAccept();
            }
            catch
            { 
            }
        }

        void mCheckUpdateHelper_UpdateVersionArrivedEvent(bool bNewVersionAvailable)
        {
            // An open dialog registered in CurrentWindow suppresses the update prompt, and this
            // event is then dropped without being queued.
            if (AdvancedWindowHelper.Instance.CurrentWindow != null)
            {
                return;
            }

            if (bNewVersionAvailable)
            {
                // BeginInvoke queues the dialog onto the application's dispatcher thread whichever
                // thread raised the event, and returns without waiting for it.
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                        {
                            UpdateWindow window = new UpdateWindow(CheckUpdateStatus.NewVersionAvaiable);
                            AdvancedWindowHelper.Instance.CurrentWindow = window;
                            window.ShowDialog();
                        }
                    )
                );
            }            
        }

        void HandlePending()
        {
            mAlnoRexCardReceiver.HandlePendingCard();
        }

        /// <summary>
        /// Teardown runs in a fixed order with a log line after each of the first steps, so the log
        /// shows how far shutdown got; config data is saved near the end.
        /// </summary>
        private void AlnoRexWindow_Closed(object sender, EventArgs e)
        {
            Logger.LogHelper.Instance.LogInfo("Exit Application!!!");

            BalloonsManager.Instance.ClearBalloonWindow();
            Logger.LogHelper.Instance.LogInfo("ClearBalloonWindow!!!");

            this.loginMenuItemView.Close();
            Logger.LogHelper.Instance.LogInfo("Close Login!!!");

            CheckUpdateHelper.Instance.Stop();
            Logger.LogHelper.Instance.LogInfo("Stop Update!!!");

            QuadeDex.Utilities.AlnoRexTransferManager.Instance.Stop();

            BalloonsManager.Instance.Dispose();            
            WifiCameraReceiver.Instance.Dispose();
            FlashAirReceiver.Instance.Dispose();            
            ConfigDataHelper.Instance.SaveConfigData();
            CardActivationRecordHelper.Instance.Dispose();
            QuadeDex.Upload.FileWatcherUploader.Instance.Dispose();
        }

        private void mQuadeDexViewModel_MobiCardsStatusChangedEvent(MobiCardData data)
        {
            mQuadeDexViewModel.FireAvailableCardViewsChanged();
        }

        private void mMobCardBalloon_CloseBalloonEvent(object sender, EventArgs e)
        {
            mQuadeDexViewModel.ShowThumbnailPreview = false;
        }

        private void Instance_CurrentMobiCardChanged(object sender, CurrentMobiCardChangedEventArgs e)
        {
            // The receiver's current card is cleared and the old card's status handler removed; a
            // new delegate instance removes the old one because delegates compare equal by target
            // and method.
            IMobiSourceData oldData = e.OldMobiCardData;
            if (oldData != null)
            {
                mAlnoRexCardReceiver.CurrentMobiCardData = null;
                oldData.MobiCardStatusChanged -= new EventHandler(MobiCardStatusChanged);
            }

            IMobiSourceData data = e.CurrentMobiCardData;
            // Only a MobiCardData becomes the receiver's current card and gets a status
            // subscription; any other IMobiSourceData leaves the receiver without a card.
            MobiCardData cardData = data as MobiCardData;
            if (cardData != null)
            {
                mAlnoRexCardReceiver.CurrentMobiCardData = cardData;
                if (data != null)
                {
                    data.MobiCardStatusChanged += new EventHandler(MobiCardStatusChanged);
                }
            }            
        }

        private void MobiCardStatusChanged(object sender, EventArgs e)
        {
            if (ConfigDataManager.Instance.CurrentMobiCardData == null)
                return;

            // Disconnects when the Connected bit is clear and the card is not in infrastructure
            // mode; for example, a status without Connected gives 0 from the mask, so an ad-hoc
            // card is dropped.
            if (((ConfigDataManager.Instance.CurrentMobiCardData.MobiCardStatus & MobiCardStatus.Connected) == 0) &&
                !ConfigDataManager.Instance.CurrentMobiCardData.IsInfrastructureMode)
            {
                mAlnoRexCardReceiver.DisConnectMobiCard(ConfigDataManager.Instance.CurrentMobiCardData);
            }
        }

        private void InitServer()
        {
            server = new AsyncTcpServer(new IPAddress(0), 59278);
            // The same encoding turns replies into bytes in mAlnoRexCardReceiver_SendOutputEvent.
            server.Encoding = Encoding.UTF8;
            // Each -= before += keeps a handler from being attached twice to this server.
            server.ClientConnected -= new EventHandler<TcpClientConnectedEventArgs>(server_ClientConnected);
            server.ClientConnected += new EventHandler<TcpClientConnectedEventArgs>(server_ClientConnected);
            server.ClientDisconnected -= new EventHandler<TcpClientDisconnectedEventArgs>(server_ClientDisconnected);
            server.ClientDisconnected += new EventHandler<TcpClientDisconnectedEventArgs>(server_ClientDisconnected);
            server.TcpClientError -= new EventHandler<TcpClientErrorEventArgs>(server_TcpClientError);
            server.TcpClientError += new EventHandler<TcpClientErrorEventArgs>(server_TcpClientError);
            server.DatagramReceived -= new EventHandler<TcpDatagramReceivedEventArgs<byte[]>>(server_DatagramReceived);
            server.DatagramReceived += new EventHandler<TcpDatagramReceivedEventArgs<byte[]>>(server_DatagramReceived);

            try
            {
                // A failure, such as the port already in use, is shown to the user; the server
                // object is kept but does not listen.
                server.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        void server_TcpClientError(object sender, TcpClientErrorEventArgs e)
        {
            mAlnoRexCardReceiver.TCPClientError(e.TcpClient, e.ErrorCode);
        }

        void server_DatagramReceived(object sender, TcpDatagramReceivedEventArgs<byte[]> e)
        {          
            // The raw request bytes go to the receiver unchanged; it parses them and may reply
            // through SendOutputEvent.
            mAlnoRexCardReceiver.ReceiveHTTPInput(e.TcpClient, e.Datagram);
        }

        void server_ClientConnected(object sender, TcpClientConnectedEventArgs e)
        {
            LogHelper.Instance.LogInfo(string.Format("TCP client {0} has connected.", e.TcpClient.Client.RemoteEndPoint.ToString()));
            this.mAlnoRexCardReceiver.AddTcpClient(e.TcpClient);
            // The agent identity is set on every new connection, so the receiver has it before
            // that client's first request.
            this.mAlnoRexCardReceiver.AppName = GetAppName();
        }

        void server_ClientDisconnected(object sender, TcpClientDisconnectedEventArgs e)
        {
            LogHelper.Instance.LogInfo(string.Format("TCP client {0} has disconnected.", e.TcpClient.Client.RemoteEndPoint.ToString()));
            this.mAlnoRexCardReceiver.RemoveTcpClient(e.TcpClient);
        }

        void mAlnoRexCardReceiver_SendOutputEvent(TcpClient tcpclient, string data)
        {
            // Logging only: a null or already disposed client throws here, and the exception is
            // ignored so the send below is still decided by the null check.
            try
            {
                LogHelper.Instance.LogDebug("mAlnoRexCardReceiver_SendOutputEvent tcpClient is Connect = " + tcpclient.Connected.ToString());
                LogHelper.Instance.LogDebug("tcpClient remote address = " + tcpclient.Client.RemoteEndPoint.ToString());
            }
            catch
            {
            }

            // Uses the UTF-8 encoding set in InitServer.
            byte[] sendBuffer = server.Encoding.GetBytes(data);

            if (tcpclient != null)
            {
                server.Send(tcpclient, sendBuffer);
            }                        
        }

        private string GetAppName()
        {
            // Builds "AlnoRex Agent/ (<OS version>, 64-bit)"; a PROCESSOR_ARCHITECTURE of "AMD64"
            // has "64" at index 3, so it counts as 64-bit, while "x86" gives -1 and 32-bit.
            string appInfo = "AlnoRex Agent";
            appInfo += "/";
            appInfo += " (";
            appInfo += System.Environment.OSVersion.ToString();
            if (System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").IndexOf("64") > 0)
            {
                appInfo += ", 64-bit";
            }
            else
            {
                appInfo += ", 32-bit";
            }

            appInfo += ")";
            return appInfo;
        }

        private void MenuItem_ActiveCard_Click(object sender, RoutedEventArgs e)
        {
            // Raises AddMobiCardEvent, which the constructor routes to ShowActivationWindow.
            ConfigDataManager.Instance.FireAddMobiCardEvent();           
        }

        private void MenuItem_Exit_Click(object sender, RoutedEventArgs e)
        {
            // The window is closed by the timer's first tick rather than inside this click
            // handler.
            this.mTrayExitTimer.Start();           
        }

        private void MenuItem_Recent_Photo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the folder through the shell; a missing or unset folder throws, and the
                // error is ignored.
                Process.Start(mQuadeDexViewModel.CurrentPhotoFolder);
            }
            catch
            {
            }                        
        }

        private void MenuItem_Recent_Video_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(mQuadeDexViewModel.CurrentVideoFolder);
            }
            catch
            { 
            }            
        }

        private void MenuItem_Option_Click(object sender, RoutedEventArgs e)
        {
            this.ShowOptionWindow();
        }

        private void MenuItem_About_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow window = new AboutWindow();
            AdvancedWindowHelper.Instance.CurrentWindow = window;
            window.ShowDialog();
        }

        private void MenuItem_CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The check is started before ShowDialog because ShowDialog blocks until the dialog
            // closes; the window starts in the checking state.
            UpdateWindow window = new UpdateWindow(CheckUpdateStatus.CheckUpdating);
            AdvancedWindowHelper.Instance.CurrentWindow = window;
            CheckUpdateHelper.Instance.Start();
            window.ShowDialog();            
        }

        private void MenuItem_Report_Problem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // problemreporter.exe is looked for in a Helper folder beside the running
                // assembly; a missing file only raises an exception that is ignored.
                string tempPath = Assembly.GetExecutingAssembly().Location;
                FileInfo file = new FileInfo(tempPath);
                tempPath = Path.Combine(file.Directory.FullName, "Helper");
                tempPath = Path.Combine(tempPath, "problemreporter.exe");
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo();
                process.StartInfo.FileName = tempPath;
                process.Start();
            }
            catch
            { 
            }                        
        }

        private void MenuItem_Add_Wifi_Camera_Click(object sender, RoutedEventArgs e)
        {
            ExpanderOptionsWindow window = new ExpanderOptionsWindow(ExpanderOptionsWindow.ExpanderType.WIRELESS_CAMERA);
            AdvancedWindowHelper.Instance.CurrentWindow = window;
            window.ShowDialog();
        }

        private void MenuItem_Add_FlashAir_Click(object sender, RoutedEventArgs e)
        {
            ExpanderOptionsWindow window = new ExpanderOptionsWindow(ExpanderOptionsWindow.ExpanderType.FLASHAIR);
            AdvancedWindowHelper.Instance.CurrentWindow = window;
            window.ShowDialog();
        }

        private void MenuItem_AlnorexCloud_Online_Click(object sender, RoutedEventArgs e)
        {
            QuadeDex.Utilities.Utility.BrowserUrl("https://app.photocloud.example");
        }

        private void MenuItem_Help_Click(object sender, RoutedEventArgs e)
        {
            BalloonsManager.Instance.ShowHelpBalloon();
        }

        private void MenuItem_HelpCloud_Click(object sender, RoutedEventArgs e)
        {
            BalloonsManager.Instance.ShowHelpCloudBalloon(this.mCloudTrayViewModel);
        }

        private void MenuItem_More_Click(object sender, RoutedEventArgs e)
        {
            BalloonsManager.Instance.ShowAvaiableBalloon();
        }

        private void MenuItem_Uploads_Click(object sender, RoutedEventArgs e)
        {
            // Opens on the drag-drop page while a drag-drop transfer is running, otherwise on the
            // uploads page.
            ExpanderOptionsWindow window = new ExpanderOptionsWindow(AlnoRexTransferManager.Instance.IsDragdropTransferring ? ExpanderOptionsWindow.ExpanderType.DRAGDROPS : ExpanderOptionsWindow.ExpanderType.UPLOADS);
            AdvancedWindowHelper.Instance.CurrentWindow = window;
            window.ShowDialog();
        }

        private void OnHelpIconMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Modal option dialog, also shown from Loaded when bShowOption is set.
        /// </summary>
        public void ShowOptionWindow()
        {
            ExpanderOptionsWindow window = new ExpanderOptionsWindow();
            AdvancedWindowHelper.Instance.CurrentWindow = window;
            window.ShowDialog();
        }

        public void ShowActivationWindow()
        {
            LordaRexMainWindow window = new LordaRexMainWindow();
            AdvancedWindowHelper.Instance.CurrentWindow = window;
            window.ShowDialog();
            // Cleared whatever the dialog's result, so the first-launch path in Loaded is taken
            // only once.
            ConfigDataManager.Instance.IsFirstLaunch = false;
        }
    }
}
