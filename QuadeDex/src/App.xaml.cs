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

        [Conditional("DEBUG")]
        public static void isDebugging()
        {
            mIsDebug = true;
        }

        public App()
        {
            this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogHelper.Instance.LogError("###########################################################################");
            LogHelper.Instance.LogError(e.Exception.ToString());
        }        

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            bool createdNew = true;
            this.mMutex = new Mutex(true, "QuadeDex", out createdNew);

            if (createdNew && CheckHockAppHelper.Instance.Start())
            {
                //Establishing the Logger and setting its log level
                InitLogger();

                LogHelper.Instance.LogInfo("QuadeDex Launch");

                LanguageHelper.Instance.MergeLanguage(this.Resources);
                LanguageHelper.Instance.MergeResource(this.Resources);

                CloseApplicaion();               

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

        private void ParseParams(string[] args)
        {
            if(args.Length == 0)
                return;

            foreach (string s in args)
            {
                string replaceStringAuth = "AuthorizationData:";
                string replaceStringUser = "UserInfoData:";

                if (s.StartsWith(replaceStringAuth))
                {
                    UserPasswordHelper.Instance.SetPreLoginInfo(true);
                    string s1 = s.Substring(replaceStringAuth.Length);
                    s1 = AlnoRexCloud.Utilities.Utility.DecoderBase64String(s1);
                    CloudDataManager.Instance.AuthorizationData = JSON.parse<AuthorizationData>(s1);
                }
                else if (s.StartsWith(replaceStringUser))
                {
                    string s1 = s.Substring(replaceStringUser.Length);
                    s1 = AlnoRexCloud.Utilities.Utility.DecoderBase64String(s1);
                    UserInfoData userInfoData = JSON.parse<UserInfoData>(s1);
                    CloudDataManager.Instance.UserInfoDataWrapper = new UserInfoDataWrapper(userInfoData);
                }
                else if (s.Contains("MobiProOptions"))
                {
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
            var FilePath0 = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            FilePath0 = System.IO.Path.Combine(FilePath0, "AlnoRex");            
            LogHelper.Instance.Open(System.IO.Path.Combine(FilePath0, "AlnoRex.log"));  
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                mMutex.ReleaseMutex();
                LogHelper.Instance.LogInfo("QuadeDex Exit");
                LogHelper.Instance.Close();
            }
            catch
            { 
            }            
        }

        public void CloseApplicaion()
        {
            try
            {
                Process[] p = Process.GetProcessesByName("LordaRex");
                foreach (Process process in p)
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
                Application.Current.MainWindow.Close();
            }
            catch (Exception e)
            { 
                LogHelper.Instance.LogError("LaunchActivation failed: " + e.ToString());
            }            
        }
    }
}
