using System;
using System.IO;

namespace Logger
{
    public sealed class LogHelper
    {
        private static readonly LogHelper mInstance = new LogHelper();
        public static LogHelper Instance { get { return mInstance; } }

        private readonly object mLocker = new object();
        private StreamWriter mWriter;
        private LogLevel mLogLevel = LogLevel.Info;

        public void Open(string logFilePath)
        {
            lock (mLocker)
            {
                Close();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFilePath)));
                mWriter = new StreamWriter(new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                mWriter.AutoFlush = true;
            }
        }

        public void Close()
        {
            lock (mLocker)
            {
                if (mWriter != null)
                {
                    mWriter.Dispose();
                    mWriter = null;
                }
            }
        }

        public void SetLogLevel(LogLevel level)
        {
            mLogLevel = level;
        }

        public void LogDebug(string message) { Log(LogLevel.Debug, message); }
        public void LogInfo(string message) { Log(LogLevel.Info, message); }
        public void LogWarn(string message) { Log(LogLevel.Warn, message); }
        public void LogError(string message) { Log(LogLevel.Error, message); }

        private void Log(LogLevel level, string message)
        {
            if (level < mLogLevel)
                return;

            lock (mLocker)
            {
                if (mWriter != null)
                {
                    mWriter.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level.ToString().ToUpper(), message));
                }
            }
        }
    }
}
