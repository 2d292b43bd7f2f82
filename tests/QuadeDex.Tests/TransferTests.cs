using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using AlnoRexCloud.Command;
using AlnoRexCloud.Data;
using AlnoRexCloud.Setting;
using ConfigData;
using NordaTor.Data;
using NordaTor.Utilities;
using QuadeDex.CloudTransfer;
using QuadeDex.FileUpload.NetworkSpecific;
using QuadeDex.Upload;
using QuadeDex.Utilities;
using QuadeDex.ViewModel;
using Xunit;

namespace QuadeDex.Tests
{
    // The cloud transfers of a logged-in account, against the cloud service's stand-in.
    public class TransferTests : IDisposable
    {
        private readonly string mFolder = TestEnvironment.NewFolder();
        private readonly Process mService;
        private readonly HttpClient mClient = new HttpClient();
        private readonly string mApiHost = ConfigDataHelper.Instance.ConfigData.ApiHost;
        private readonly CloudUserInfo mCloudUserInfo = ConfigDataHelper.Instance.ConfigData.CloudUserInfo;
        private readonly List<string> mSignatures = new List<string>();
        private bool bRenewed = false;

        public TransferTests()
        {
            mService = TestEnvironment.StartStandIn("CloudService.dll", out int port);
            ConfigDataHelper.Instance.ConfigData.ApiHost = "http://127.0.0.1:" + port;
            mClient.BaseAddress = new Uri("http://127.0.0.1:" + port);
        }

        public void Dispose()
        {
            if (UploadManager.Instance.DragDropUploadItems.Count > 0)
            {
                DragDropUploadHelper.Instance.Cancel();
                UploadManager.Instance.DragDropUploadItems.Clear();
            }
            if (bRenewed)
            {
                UserPasswordHelper.Instance.SaveAuthorization(null);
            }
            CloudDataManager.Instance.AuthorizationData = null;
            CloudDataManager.Instance.UserInfoDataWrapper = null;
            ConfigDataHelper.Instance.ConfigData.ApiHost = mApiHost;
            ConfigDataHelper.Instance.ConfigData.CloudUserInfo = mCloudUserInfo;
            foreach (string sql in new[] { "DELETE FROM upload_files WHERE path LIKE @p", "DELETE FROM card_uploads WHERE signature IN ('" + string.Join("','", mSignatures) + "')" })
            {
                try { Query(sql, mFolder + "%"); } catch (SQLiteException) { }
            }
            mClient.Dispose();
            mService.Kill();
        }

        // The first two columns of each row of the client database's answer.
        private static List<object[]> Query(string sql, object value)
        {
            List<object[]> rows = new List<object[]>();
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + DBFolderManager.GetClientDBPath() + "; Pooling=false;"))
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@p", value);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new object[] { reader[0], reader[1] });
                    }
                }
            }
            return rows;
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(20);
            }
        }

        private string NewFile(string name, int size)
        {
            byte[] data = new byte[size];
            new Random().NextBytes(data);
            File.WriteAllBytes(Path.Combine(mFolder, name), data);
            return Path.Combine(mFolder, name);
        }

        // Logs in through the program's own command, with the tray panel's view model; the first time signs up.
        private void LogIn(bool signUp = true)
        {
            if (signUp)
            {
                mClient.PostAsync("/api/users", new FormUrlEncodedContent(new Dictionary<string, string> { { "name", "t" }, { "email", "t@example.com" }, { "password", "secret1" } }))
                    .Result.EnsureSuccessStatusCode();
            }
            CloudTrayViewModel login = new CloudTrayViewModel { CurrentUserMail = "t@example.com", CurrentUserPassword = "secret1" };
            new LoginCommand().Execute(login);
            WaitFor(() => login.CloudAccountStatus != CloudAccountStatus.Connecting);
            Assert.Equal(CloudAccountStatus.Login_Success, login.CloudAccountStatus);
        }

        // A file a card sent: its card_uploads record, with the file's path once it was delivered.
        private void Receive(string path, bool delivered)
        {
            mSignatures.Add(Guid.NewGuid().ToString("N"));
            AlnoRexCardUpload upload = AlnoRexCardUploadManager.Instance.AddCardUpload(mSignatures.Last(), "0011223344ff", 1, Path.GetFileName(path), 0, 0, "spool", 0);
            if (delivered)
            {
                upload.FilePath = path;
                upload.Flags |= 12;
                AlnoRexCardUploadManager.Instance.UpdateWithCardUpload(upload);
            }
        }

        private CloudUserInfo UseDownloadFolders()
        {
            CloudUserInfo folders = new CloudUserInfo { PhotoDownloadFolder = Path.Combine(mFolder, "photos"), VideoDownloadFolder = Path.Combine(mFolder, "videos"), RAWDownloadFolder = Path.Combine(mFolder, "raw") };
            ConfigDataHelper.Instance.ConfigData.CloudUserInfo = folders;
            return folders;
        }

        private HttpResponseMessage Send(HttpMethod method, string path, byte[] content = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, path) { Content = content == null ? null : new ByteArrayContent(content) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", CloudDataManager.Instance.AuthorizationData.access_token);
            return mClient.Send(request).EnsureSuccessStatusCode();
        }

        // The account's media on the stand-in: (id, name, signature).
        private List<(string Id, string Name, string Signature)> ListMedia()
        {
            return JsonDocument.Parse(Send(HttpMethod.Get, "/api/media").Content.ReadAsStream()).RootElement.EnumerateArray()
                .Select(m => (m.GetProperty("id").GetString(), m.GetProperty("name").GetString(), m.GetProperty("media").GetString().Split("signature=")[1])).ToList();
        }

        private void RunOperation(CloudOperationType operation)
        {
            AlnoRexTransferManager.Instance.Resume();
            AlnoRexTransferManager.Instance.AddOperation(operation);
            WaitFor(() => !AlnoRexTransferManager.Instance.IsTransferring);
        }

        // The file went up once, and upload_files holds its server id, signature (the file's SHA-1) and path.
        private void AssertSentOnceAndRecorded(string path)
        {
            var medium = Assert.Single(ListMedia(), m => m.Name == Path.GetFileName(path));
            Assert.Equal(Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(path))).ToLowerInvariant(), medium.Signature);
            object[] row = Assert.Single(Query("SELECT server_id, signature FROM upload_files WHERE path = @p", path));
            Assert.Equal(new object[] { long.Parse(medium.Id), medium.Signature }, row);
        }

        [Fact]
        public void PreCloudCheckRefusesWithoutAnAccountOrAWorkingToken()
        {
            // Transfers start only with a logged-in account whose token the service accepts.
            Assert.False(AlnoRexTransferManager.Instance.PreCloudCheck());
            LogIn();
            Assert.True(AlnoRexTransferManager.Instance.PreCloudCheck());
            CloudDataManager.Instance.AuthorizationData = new AuthorizationData { access_token = "spoilt", refresh_token = "spoilt" };
            Assert.False(AlnoRexTransferManager.Instance.PreCloudCheck());
        }

        [Fact]
        public void UploadSendsEachDeliveredFileOnce()
        {
            // The delivered photos and videos go up once and are marked online; a received file not delivered
            // yet (no FilePath) does not go up.
            LogIn();
            AlnoRexCardUploadManager.Instance.Init();
            List<string> delivered = new List<string> { NewFile("a.jpg", 100000), NewFile("b.mp4", 200000) };
            foreach (string path in delivered.Append(NewFile("c.jpg", 1000)))
            {
                Receive(path, delivered.Contains(path));
            }

            RunOperation(CloudOperationType.Upload);
            delivered.ForEach(AssertSentOnceAndRecorded);
            Assert.DoesNotContain(ListMedia(), m => m.Name == "c.jpg");
            Assert.All(mSignatures.Take(2), s => Assert.NotEqual(0, AlnoRexCardUploadManager.Instance.CardUploadBySignature(s).Flags & AlnoRexCardReceiver.ALNOREX_UPLOAD_FLAG_DELIVER_ONLINE));

            int count = ListMedia().Count;
            RunOperation(CloudOperationType.Upload);
            Assert.Equal(count, ListMedia().Count);
        }

        [Fact]
        public void DownloadPutsTheAccountsNewMediaIntoTheDownloadFolders()
        {
            // The media not on this machine come down by type, beside (not over) a file of the same name, once;
            // an expired token is renewed on the way.
            LogIn();
            CloudUserInfo folders = UseDownloadFolders();
            Dictionary<string, byte[]> sent = new Dictionary<string, byte[]>();
            foreach (string name in new[] { "p.jpg", "v.mp4", "r.dng", "here.jpg" })
            {
                sent[name] = File.ReadAllBytes(NewFile(name, 50000));
                byte[] answer = Send(HttpMethod.Post, "/api/media?name=" + name, sent[name]).Content.ReadAsByteArrayAsync().Result;
                if (name == "here.jpg")
                {
                    new FileUploadHelper().UploadComplete(answer, Path.Combine(mFolder, name));
                }
            }
            Directory.CreateDirectory(folders.PhotoDownloadFolder);
            File.WriteAllText(Path.Combine(folders.PhotoDownloadFolder, "p.jpg"), "mine");
            CloudDataManager.Instance.AuthorizationData.access_token = "expired";
            bRenewed = true;

            RunOperation(CloudOperationType.Download);
            Assert.Equal("mine", File.ReadAllText(Path.Combine(folders.PhotoDownloadFolder, "p.jpg")));
            Assert.Equal(sent["p.jpg"], File.ReadAllBytes(Path.Combine(folders.PhotoDownloadFolder, "p (1).jpg")));
            Assert.Equal(sent["v.mp4"], File.ReadAllBytes(Path.Combine(folders.VideoDownloadFolder, "v.mp4")));
            Assert.Equal(sent["r.dng"], File.ReadAllBytes(Path.Combine(folders.RAWDownloadFolder, "r.dng")));
            RunOperation(CloudOperationType.Download);
            Assert.Equal(4 + 4, Directory.GetFiles(mFolder, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void SyncAfterALogOutSendsAndFetchesNothingTheAccountHolds()
        {
            // The panel's Log out resets the records; at the same account's next log-in the transfers know
            // its media by their signatures: a delivered file is not sent again, a medium downloaded beside a file of
            // the same name is not fetched again.
            LogIn();
            CloudUserInfo folders = UseDownloadFolders();
            AlnoRexCardUploadManager.Instance.Init();
            Receive(NewFile("a.jpg", 100000), true);
            Send(HttpMethod.Post, "/api/media?name=o.jpg", File.ReadAllBytes(NewFile("o.jpg", 50000)));
            Directory.CreateDirectory(folders.PhotoDownloadFolder);
            File.WriteAllText(Path.Combine(folders.PhotoDownloadFolder, "o.jpg"), "mine");
            RunOperation(CloudOperationType.Upload);
            RunOperation(CloudOperationType.Download);
            string[] files = Directory.GetFiles(mFolder, "*", SearchOption.AllDirectories);
            Assert.Contains(Path.Combine(folders.PhotoDownloadFolder, "o (1).jpg"), files);

            QuadeDex.Utilities.Utility.SwitchUser();
            LogIn(false);
            RunOperation(CloudOperationType.Upload);
            RunOperation(CloudOperationType.Download);
            Assert.Equal(new[] { "o.jpg", "a.jpg" }, ListMedia().Select(m => m.Name));
            Assert.Equal(files, Directory.GetFiles(mFolder, "*", SearchOption.AllDirectories));
            Assert.Equal(2, Query("SELECT server_id, signature FROM upload_files WHERE path LIKE @p", mFolder + "%").Count);
        }

        [Fact]
        public void DragDropUploadSendsItsListAndKeepsItAcrossCloseAndInit()
        {
            // The dropped files go up and are recorded, a file gone meanwhile is skipped; a list not sent yet is
            // saved at Close (log-out, exit) and read back at Init (log-in).
            LogIn();
            string[] paths = { NewFile("d1.jpg", 150000), Path.Combine(mFolder, "gone.jpg"), NewFile("d2.mp4", 80000) };
            Array.ForEach(paths, path => UploadManager.Instance.DragDropUploadItems.Add(new DragDropUploadItem(path)));
            DragDropUploadItem first = UploadManager.Instance.DragDropUploadItems[0];
            DragDropUploadHelper.Instance.StartDragDropTransfer();
            WaitFor(() => !AlnoRexTransferManager.Instance.IsDragdropTransferring);
            AssertSentOnceAndRecorded(paths[0]);
            AssertSentOnceAndRecorded(paths[2]);
            Assert.Equal(100, first.ProgressValue);

            Array.ForEach(paths, path => UploadManager.Instance.DragDropUploadItems.Add(new DragDropUploadItem(path)));
            DragDropUploadHelper.Instance.Close();
            UploadManager.Instance.DragDropUploadItems.Clear();
            DragDropUploadHelper.Instance.Init();
            Assert.Equal(paths, UploadManager.Instance.DragDropUploadItems.Select(item => item.FilePath));
            Assert.False(File.Exists(Path.Combine(DBFolderManager.GetCloudLocation(), "dragdroplist")));
            UploadManager.Instance.DragDropUploadItems.Clear();
        }
    }
}
