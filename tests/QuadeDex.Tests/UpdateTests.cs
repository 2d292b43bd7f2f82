using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ConfigData;
using QuadeDex.Utilities;
using Xunit;

namespace QuadeDex.Tests
{
    // The update check and the installer download, against the update service's stand-in.
    public class UpdateTests : IDisposable
    {
        private readonly string mFolder = TestEnvironment.NewFolder();
        private readonly Process mService;
        private readonly int mPort;

        public UpdateTests()
        {
            mService = TestEnvironment.StartStandIn("UpdateService.dll", out mPort, mFolder);
        }

        public void Dispose()
        {
            mService.Kill();
        }

        private bool CheckVersion(string version)
        {
            File.WriteAllText(Path.Combine(mFolder, "update.xml"), "<Build><Version>" + version + "</Version><Path>setup.exe</Path><Mode>0</Mode></Build>");
            ConfigDataHelper.Instance.ConfigData.UpdateHost = "http://127.0.0.1:" + mPort + "/update.xml";
            bool? arrived = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            UpdateArrivedEventHandle handler = bNewVersionAvailable => { arrived = bNewVersionAvailable; done.Set(); };
            CheckUpdateHelper.Instance.UpdateVersionArrivedEvent += handler;
            CheckUpdateHelper.Instance.Start();
            Assert.True(done.Wait(10000));
            CheckUpdateHelper.Instance.UpdateVersionArrivedEvent -= handler;
            return arrived.Value;
        }

        [Fact]
        public void NewerVersionIsOfferedAndTheEqualOneIsNot()
        {
            string running = typeof(CheckUpdateHelper).Assembly.GetName().Version.ToString();
            Assert.False(CheckVersion(running));
            Assert.Equal(CheckUpdateStatus.NoUpdate, CheckUpdateHelper.Instance.CheckUpdateStatus);
            Assert.True(CheckVersion("99.0.0.0"));
            Assert.Equal(CheckUpdateStatus.NewVersionAvaiable, CheckUpdateHelper.Instance.CheckUpdateStatus);
        }

        [Fact]
        public void InstallerDownloadsWholeWithProgress()
        {
            byte[] installer = new byte[300000];
            new Random(1).NextBytes(installer);
            File.WriteAllBytes(Path.Combine(mFolder, "setup.exe"), installer);
            Assert.True(CheckVersion("99.0.0.0"));

            List<int> progress = new List<int>();
            DownloadResult? result = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            DownloadProgressEventHandle onProgress = percent => { lock (progress) { progress.Add(percent); } };
            DownloadCompleteEventHandle onComplete = r => { result = r; done.Set(); };
            CheckUpdateHelper.Instance.DownloadProgressEvent += onProgress;
            CheckUpdateHelper.Instance.DownloadCompleteEvent += onComplete;
            CheckUpdateHelper.Instance.Update();
            Assert.True(done.Wait(10000));
            CheckUpdateHelper.Instance.DownloadProgressEvent -= onProgress;
            CheckUpdateHelper.Instance.DownloadCompleteEvent -= onComplete;

            Assert.Equal(DownloadResult.Success, result);
            Assert.Contains(100, progress);
            Assert.Equal(installer, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "setup.exe")));
        }
    }
}
