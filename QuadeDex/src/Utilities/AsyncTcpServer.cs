using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Logger;

namespace QuadeDex.Utilities
{
    public class AsyncTcpServer
    {
        // below the receivers' 32 KiB limit for the HTTP headers they collect from the first reads
        private const int BUFFER_SIZE = 8192;

        private readonly TcpListener mListener;
        private readonly HashSet<TcpClient> mClients = new HashSet<TcpClient>();
        // the running accept loop's own token; a loop clears only its own
        private object mAcceptLoop;

        public AsyncTcpServer(IPAddress localAddress, int listenPort)
        {
            mListener = new TcpListener(localAddress, listenPort);
            Encoding = Encoding.Default;
        }

        public Encoding Encoding { get; set; }

        public event EventHandler<TcpClientConnectedEventArgs> ClientConnected;
        public event EventHandler<TcpClientDisconnectedEventArgs> ClientDisconnected;
        public event EventHandler<TcpClientErrorEventArgs> TcpClientError;
        public event EventHandler<TcpDatagramReceivedEventArgs<byte[]>> DatagramReceived;

        public void Start()
        {
            mListener.Start();
            AsyncAccept();
        }

        // Stops listening and closes the clients without reporting them.
        public void Stop()
        {
            mListener.Stop();
            mAcceptLoop = null;
            TcpClient[] clients;
            lock (mClients)
            {
                clients = mClients.ToArray();
                mClients.Clear();
            }
            foreach (TcpClient client in clients)
            {
                client.Close();
            }
        }

        // Accepts clients until the listener is stopped or fails; called again, it starts accepting again.
        public async void AsyncAccept()
        {
            object loop = new object();
            if (Interlocked.CompareExchange(ref mAcceptLoop, loop, null) != null)
                return;
            try
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await mListener.AcceptTcpClientAsync().ConfigureAwait(false);
                    }
                    catch (SocketException e)
                    {
                        // a connection reset before it was accepted: keep accepting
                        LogHelper.Instance.LogWarn("AsyncTcpServer accept: " + e.Message);
                        continue;
                    }
                    lock (mClients)
                    {
                        mClients.Add(client);
                    }
                    Raise(ClientConnected, new TcpClientConnectedEventArgs(client));
                    ReadLoop(client);
                }
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogWarn("AsyncTcpServer stopped accepting: " + e.Message);
            }
            Interlocked.CompareExchange(ref mAcceptLoop, null, loop);
        }

        public void Send(TcpClient client, byte[] datagram)
        {
            try
            {
                lock (client)
                {
                    client.GetStream().Write(datagram, 0, datagram.Length);
                }
            }
            catch (Exception e)
            {
                Drop(client, e);
            }
        }

        private async void ReadLoop(TcpClient client)
        {
            byte[] buffer = new byte[BUFFER_SIZE];
            try
            {
                int count;
                while ((count = await client.GetStream().ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    byte[] datagram = new byte[count];
                    Buffer.BlockCopy(buffer, 0, datagram, 0, count);
                    Raise(DatagramReceived, new TcpDatagramReceivedEventArgs<byte[]>(client, datagram));
                }
                Drop(client, null);
            }
            catch (Exception e)
            {
                Drop(client, e);
            }
        }

        // Reports a closed (error == null) or failed client once, then closes it.
        private void Drop(TcpClient client, Exception error)
        {
            lock (mClients)
            {
                if (!mClients.Remove(client))
                    return;
            }
            if (error == null)
            {
                Raise(ClientDisconnected, new TcpClientDisconnectedEventArgs(client));
            }
            else
            {
                SocketException socketError = (error as SocketException) ?? (error.InnerException as SocketException);
                LogHelper.Instance.LogWarn("AsyncTcpServer client error: " + error.Message);
                Raise(TcpClientError, new TcpClientErrorEventArgs(client, socketError != null ? socketError.ErrorCode : -1));
            }
            client.Close();
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            try
            {
                if (handler != null)
                    handler(this, args);
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError("AsyncTcpServer event handler failed: " + e.ToString());
            }
        }
    }

    public class TcpClientConnectedEventArgs : EventArgs
    {
        public TcpClientConnectedEventArgs(TcpClient tcpClient)
        {
            TcpClient = tcpClient;
        }

        public TcpClient TcpClient { get; private set; }
    }

    public class TcpClientDisconnectedEventArgs : EventArgs
    {
        public TcpClientDisconnectedEventArgs(TcpClient tcpClient)
        {
            TcpClient = tcpClient;
        }

        public TcpClient TcpClient { get; private set; }
    }

    public class TcpClientErrorEventArgs : EventArgs
    {
        public TcpClientErrorEventArgs(TcpClient tcpClient, int errorCode)
        {
            TcpClient = tcpClient;
            ErrorCode = errorCode;
        }

        public TcpClient TcpClient { get; private set; }
        public int ErrorCode { get; private set; }
    }

    public class TcpDatagramReceivedEventArgs<T> : EventArgs
    {
        public TcpDatagramReceivedEventArgs(TcpClient tcpClient, T datagram)
        {
            TcpClient = tcpClient;
            Datagram = datagram;
        }

        public TcpClient TcpClient { get; private set; }
        public T Datagram { get; private set; }
    }
}
