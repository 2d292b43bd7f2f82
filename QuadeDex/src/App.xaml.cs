/*
 * Starts the single-instance application and shows the tray window. A named mutex admits one
 * process and CheckHockeyAppHelper.Instance.Start() can also veto startup; otherwise the logger
 * and language resources are set up, running LordaRex processes are killed and the command line is
 * parsed. That parsing must happen before the tray window is built, since the window's Loaded
 * handler reads bShowOption and the login state it sets. LaunchActivation goes the other way: it
 * passes authorization and user data to LordaRex.exe in the same prefix and Base64 form, then
 * closes the main window.
 */
using System;
using System.Linq;
using System.Windows;
using System.IO;
using System.Diagnostics;
using Logger;
using QuadeDex.Utilities;
using System.Reflection;
using System.Threading;
using AlnoRexCloud.WebRequest;
using AlnoRexCloud.Data;
using AlnoRexCloud.Utilities;
using QuadeDex.Data;
using System.Windows.Threading;

namespace QuadeDex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private Mutex mMutex;
        private static bool mIsDebug;
        public static bool bShowOption = false;
        public static Window CurrentOptionWindow { get; set; }

        [STAThread]
        private static void Main()
        {
            App app = new App();
            // Registered before InitializeComponent and Run, so unhandled exceptions on any thread
            // are logged from the start; the handler only logs.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            app.InitializeComponent();
            app.Run();            
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LogHelper.Instance.LogError("###########################################################################");
            LogHelper.Instance.LogError(e.ToString());
            LogHelper.Instance.LogError(e.ExceptionObject.ToString());
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are dropped when DEBUG is not
        /// defined, and mIsDebug then stays false, so logging uses the Info level.
        /// </summary>
        [Conditional("DEBUG")]
        public static void isDebugging()
        {
            mIsDebug = true;
        }

        public App()
        {
            this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
        }

        /// <summary>
        /// Only logs: e.Handled stays false, so WPF still treats the exception as unhandled after
        /// it is written.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogHelper.Instance.LogError("###########################################################################");
            LogHelper.Instance.LogError(e.Exception.ToString());
        }        

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            bool createdNew = true;
            // Created already owned; createdNew is false when another process holds "QuadeDex",
            // and that process exits through the else branch.
            this.mMutex = new Mutex(true, "QuadeDex", out createdNew);

            // Short-circuit: CheckHockeyAppHelper.Instance.Start() runs only in the first
            // instance, and a false result also shuts the application down.
            if (createdNew && CheckHockeyAppHelper.Instance.Start())
            {
                //Establishing the Logger and setting its log level
                InitLogger();

                LogHelper.Instance.LogInfo("QuadeDex Launch");

                // Resources are merged before any window is created, so XAML lookups find them.
                LanguageHelper.Instance.MergeLanguage(this.Resources);
                LanguageHelper.Instance.MergeResource(this.Resources);

                CloseActivationApplication();               

                ParseParams(e.Args);

                AlnoRexTrayWindow window = new AlnoRexTrayWindow();
                window.Show();
            }
            else
            {
                try
                {
                    Current.Shutdown();
                }
                catch
                {
                }                
            }
        }

        /// <summary>
        /// Each argument is tested against the prefixes in order and the first match wins.
        /// "AuthorizationData:" is 18 characters, so Substring(18) leaves the Base64 text, which is
        /// decoded to JSON and parsed.
        /// </summary>
        private void ParseParams(string[] args)
        {
            if(args.Length == 0)
                return;

            foreach (string s in args)
            {
                string authPrefix = "AuthorizationData:";
                string userPrefix = "UserInfoData:";

                if (s.StartsWith(authPrefix))
                {
                    UserPasswordHelper.Instance.SetPreLoginInfo(true);
                    string json = s.Substring(authPrefix.Length);
                    json = AlnoRexCloud.Utilities.Utility.DecoderBase64String(json);
                    CloudDataManager.Instance.AuthorizationData = JSON.parse<AuthorizationData>(json);
                }
                else if (s.StartsWith(userPrefix))
                {
                    string json = s.Substring(userPrefix.Length);
                    json = AlnoRexCloud.Utilities.Utility.DecoderBase64String(json);
                    UserInfoData userInfoData = JSON.parse<UserInfoData>(json);
                    CloudDataManager.Instance.UserInfoDataWrapper = new UserInfoDataWrapper(userInfoData);
                }
                else if (s.Contains("MobiProOptions"))
                {
                    // Case-sensitive match anywhere in the argument; the "lordarex" test below
                    // ignores case.
                    bShowOption = true;
                }
                else if (s.ToLower().Contains("lordarex"))
                {
                    ConfigDataManager.Instance.IsFirstLaunch = true;
                }
            }
        }

        private void InitLogger()
        {
            //Establishing the Logger and setting its log level

            if (mIsDebug)
            {
                LogHelper.Instance.SetLogLevel(LogLevel.Trace);
            }
            else
            {
                LogHelper.Instance.SetLogLevel(LogLevel.Info);
            }

            //Log file is where we log to
            var logFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The log goes to AlnoRex\AlnoRex.log under the user's roaming application data
            // folder.
            logFolder = System.IO.Path.Combine(logFolder, "AlnoRex");            
            LogHelper.Instance.Open(System.IO.Path.Combine(logFolder, "AlnoRex.log"));  
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                // A process that did not acquire the mutex gets an exception here; the catch then
                // also skips the exit log lines and Close.
                mMutex.ReleaseMutex();
                LogHelper.Instance.LogInfo("QuadeDex Exit");
                LogHelper.Instance.Close();
            }
            catch
            { 
            }            
        }

        public void CloseActivationApplication()
        {
            try
            {
                Process[] processes = Process.GetProcessesByName("LordaRex");
                // Each Kill has its own try, so one process that cannot be killed does not stop
                // the rest.
                foreach (Process process in processes)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    { 
                    }                    
                }
            }
            catch
            { 
            }            
        }

        public static void LaunchActivation()
        {
            try
            {
                FileInfo file = new FileInfo(Assembly.GetExecutingAssembly().Location);
                // Produces "AddCard AuthorizationData:<b64> UserInfoData:<b64>", each part only
                // when its data exists; Base64 has no spaces, so each JSON payload stays a single
                // argument.
                string arg = "AddCard";
                if (CloudDataManager.Instance.AuthorizationData != null)
                {
                    string strJson = AlnoRexCloud.WebRequest.JSON.stringify(CloudDataManager.Instance.AuthorizationData);
                    arg += " AuthorizationData:" + AlnoRexCloud.Utilities.Utility.EncoderBase64String(strJson);
                }

                if ((CloudDataManager.Instance.UserInfoDataWrapper != null) && (CloudDataManager.Instance.UserInfoDataWrapper.UserInfoData != null))
                {
                    string userInfoJson = AlnoRexCloud.WebRequest.JSON.stringify(CloudDataManager.Instance.UserInfoDataWrapper.UserInfoData);
                    arg += " UserInfoData:" + AlnoRexCloud.Utilities.Utility.EncoderBase64String(userInfoJson);
                }

                Process process = new Process();
                process.StartInfo = new ProcessStartInfo();
                process.StartInfo.Arguments = arg;
                process.StartInfo.FileName = System.IO.Path.Combine(file.Directory.FullName, "LordaRex.exe");

                process.Start();
                // Closing the main window, the tray window shown at startup, runs its Closed
                // teardown after LordaRex.exe has been started.
                Application.Current.MainWindow.Close();
            }
            catch (Exception e)
            { 
                LogHelper.Instance.LogError("LaunchActivation failed: " + e.ToString());
            }            
        }
    }
}
