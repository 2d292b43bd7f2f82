using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NordaTor.Data;
using NordaTor.Utilities;
using QuadeDex.Core;
using QuadeDex.Data;
using QuadeDex.Utilities;
using Xunit;

namespace QuadeDex.Tests
{
    // The card receive service: the server the tray listens with, and the delivery of pending uploads.
    public class ReceiveTests
    {
        private readonly object mLocker = new object();

        private bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            lock (mLocker)
            {
                while (!condition() && DateTime.Now < end)
                {
                    Monitor.Wait(mLocker, end - DateTime.Now);
                }
                return condition();
            }
        }

        // The tray's server (InitServer): each card is reported as it connects, its bytes arrive from its own
        // client and only after it was reported, the answer reaches it, a closed or reset card is reported once.
        [Fact]
        public void ServerReportsEachCardAndItsBytesAndAnswersIt()
        {
            int port = TestEnvironment.FreePort();
            AsyncTcpServer server = new AsyncTcpServer(IPAddress.Loopback, port);
            server.Encoding = Encoding.UTF8;
            List<TcpClient> connected = new List<TcpClient>();
            Dictionary<TcpClient, List<byte>> received = new Dictionary<TcpClient, List<byte>>();
            List<TcpClient> disconnected = new List<TcpClient>();
            List<TcpClient> errors = new List<TcpClient>();
            bool receivedBeforeConnected = false;
            server.ClientConnected += (s, e) => { lock (mLocker) { connected.Add(e.TcpClient); Monitor.PulseAll(mLocker); } };
            server.DatagramReceived += (s, e) =>
            {
                lock (mLocker)
                {
                    // the tray adds the card's receive thread on ClientConnected and looks it up on each datagram
                    receivedBeforeConnected |= !connected.Contains(e.TcpClient);
                    received.TryAdd(e.TcpClient, new List<byte>());
                    received[e.TcpClient].AddRange(e.Datagram);
                    Monitor.PulseAll(mLocker);
                }
            };
            server.ClientDisconnected += (s, e) => { lock (mLocker) { disconnected.Add(e.TcpClient); Monitor.PulseAll(mLocker); } };
            server.TcpClientError += (s, e) => { lock (mLocker) { errors.Add(e.TcpClient); Monitor.PulseAll(mLocker); } };
            server.Start();
            TcpClient first = new TcpClient(AddressFamily.InterNetwork);
            TcpClient second = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                first.Connect(IPAddress.Loopback, port);
                second.Connect(IPAddress.Loopback, port);
                byte[] firstBytes = new byte[200000];
                new Random(5).NextBytes(firstBytes);
                byte[] secondBytes = Encoding.UTF8.GetBytes("POST /api/soap/alnorexfsserver HTTP/1.1\r\n\r\n");
                first.GetStream().Write(firstBytes, 0, firstBytes.Length);
                second.GetStream().Write(secondBytes, 0, secondBytes.Length);

                Assert.True(WaitFor(() => connected.Count == 2));
                TcpClient firstAtServer = connected.Find(c => c.Client.RemoteEndPoint.Equals(first.Client.LocalEndPoint));
                TcpClient secondAtServer = connected.Find(c => c.Client.RemoteEndPoint.Equals(second.Client.LocalEndPoint));
                Assert.NotNull(firstAtServer);
                Assert.True(WaitFor(() => received.ContainsKey(firstAtServer) && received[firstAtServer].Count >= firstBytes.Length
                    && received.ContainsKey(secondAtServer) && received[secondAtServer].Count >= secondBytes.Length));
                Assert.Equal(firstBytes, received[firstAtServer].ToArray());
                Assert.Equal(secondBytes, received[secondAtServer].ToArray());
                Assert.False(receivedBeforeConnected);

                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n");
                server.Send(secondAtServer, answer);
                byte[] got = new byte[answer.Length];
                second.GetStream().ReadTimeout = 5000;
                second.GetStream().ReadExactly(got, 0, got.Length);
                Assert.Equal(answer, got);

                // a card that closes is reported once; sending to it afterwards reports nothing more
                second.Close();
                Assert.True(WaitFor(() => disconnected.Count > 0));
                server.Send(secondAtServer, answer);
                Assert.False(WaitFor(() => disconnected.Count > 1 || errors.Count > 0, 300));
                Assert.Equal(new[] { secondAtServer }, disconnected);

                // a reset card is reported once too (as a disconnect or an error, as the system tells it)
                first.LingerState = new LingerOption(true, 0);
                first.Close();
                Assert.True(WaitFor(() => disconnected.Count + errors.Count == 2));
                Assert.False(WaitFor(() => disconnected.Count + errors.Count > 2, 300));
                Assert.Same(firstAtServer, errors.Count == 1 ? errors[0] : disconnected[1]);
            }
            finally
            {
                first.Close();
                second.Close();
                server.Stop();
            }
        }

        // The real delivery needs WPF (Application.Current): this one moves the file into a folder, or fails as the
        // real one does when the destination cannot be reached.
        private class FolderRecipient : CardMediaRecipientDelegate
        {
            public string Folder;
            public bool Offline;
            public List<string> Calls = new List<string>();

            public override string CardDeliveredMedia(string cardDeliveredMedia, string spoolFilePath, string macAddress, int deliveryFlags, string dateTimeStr)
            {
                Calls.Add(Path.GetFileName(cardDeliveredMedia) + " " + spoolFilePath + " " + macAddress + " " + dateTimeStr);
                if (Offline)
                    return string.Empty;
                string target = Path.Combine(Folder, Path.GetFileName(cardDeliveredMedia));
                File.Move(cardDeliveredMedia, target);
                return target;
            }
        }

        // The tray's HandlePendingCard after the constructor loaded the pending list: of the uploads in the client
        // database, only the one received but not delivered whose unpacked file is present is delivered; while the
        // destination is offline it stays pending with its spool file, at the next start it is delivered, its record
        // marked delivered and its spool file removed.
        [Fact]
        public void PendingUploadWithItsFileIsDeliveredAndMarked()
        {
            string mac = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
            FolderRecipient recipient = new FolderRecipient { Folder = TestEnvironment.NewFolder(), Offline = true };
            string deliver = DBFolderManager.GetDeliverFolder(mac);
            string spool = Path.Combine(DBFolderManager.GetIncomingFolder(mac), "pending.tar");
            File.WriteAllText(spool, "tar");
            File.WriteAllText(Path.Combine(deliver, "pending.jpg"), "pending photo");
            File.WriteAllText(Path.Combine(deliver, "delivered.jpg"), "delivered photo");
            try
            {
                AlnoRexCardUploadManager.Instance.Init();
                AlnoRexCardUpload pending = AlnoRexCardUploadManager.Instance.AddCardUpload(mac + "pending", mac, 13, "pending.jpg", 0, 0, spool, 0);
                pending.DateTime = "2021-03-04 10:20:30";
                AlnoRexCardUploadManager.Instance.UpdateWithCardUpload(pending);
                AlnoRexCardUploadManager.Instance.AddCardUpload(mac + "delivered", mac, 15, "delivered.jpg", 12, 0, spool, 0);
                AlnoRexCardUploadManager.Instance.AddCardUpload(mac + "partial", mac, 99, "partial.jpg", 0, 0, spool, 0);
                string call = "pending.jpg " + spool + " " + mac + " 2021-03-04 10:20:30";

                for (int start = 0; start < 2; start++)
                {
                    new AlnoRexCardReceiveAsync { CardMediaRecipientDelegate = recipient }.HandlePendingCard();
                    List<string> calls = recipient.Calls.FindAll(c => c.Contains(mac));
                    Assert.Equal(start + 1, calls.Count);
                    Assert.All(calls, c => Assert.Equal(call, c));
                    Assert.Equal(start == 0, File.Exists(spool));
                    Assert.Equal(start == 0 ? 0 : 12, AlnoRexCardUploadManager.Instance.CardUploadBySignature(mac + "pending").Flags);
                    recipient.Offline = false;
                }

                string delivered = Path.Combine(recipient.Folder, "pending.jpg");
                Assert.Equal("pending photo", File.ReadAllText(delivered));
                Assert.Equal(delivered, AlnoRexCardUploadManager.Instance.CardUploadBySignature(mac + "pending").FilePath);
            }
            finally
            {
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + DBFolderManager.GetClientDBPath() + "; Pooling=false;"))
                using (SQLiteCommand command = new SQLiteCommand("DELETE FROM card_uploads WHERE mac_address = '" + mac + "';", connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                AlnoRexCardUploadManager.Instance.LoadPendingList();
            }
        }
    }
}
