using System;
using System.Threading.Tasks;

namespace QuadeDex.Utilities
{
    /// <summary>
    /// Crash reporting. HockeyApp, the outside crash-report service, can't be had, so the reports go to the
    /// program's own log: exceptions of background tasks that nobody observed are written there.
    /// </summary>
    public sealed class CheckHockeyAppHelper
    {
        private static readonly CheckHockeyAppHelper mInstance = new CheckHockeyAppHelper();
        private bool mStarted;

        public static CheckHockeyAppHelper Instance
        {
            get { return mInstance; }
        }

        /// <summary>
        /// Starts the crash reporting; start-up goes on once it runs.
        /// </summary>
        public bool Start()
        {
            if (!mStarted)
            {
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
                mStarted = true;
            }
            return mStarted;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Logger.LogHelper.Instance.LogError("Crash report: " + e.Exception.ToString());
            e.SetObserved();
        }
    }
}
