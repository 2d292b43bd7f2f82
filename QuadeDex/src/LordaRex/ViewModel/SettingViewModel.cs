using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Input;
using LordaRex.Core;
using Logger;
using QuadeDex.Data;
using QuadeDex.Utilities;
using QuadeDex.WizardPage;

namespace QuadeDex.LordaRex.ViewModel
{
    // The wizard's card page, shown as three views in turn: connecting (joins the card's Wi-Fi network with the
    // SSID and key SettingDataManager holds), found (the card calls the activation-time receiver, which notifies
    // this view model) and transferring (the receiver takes the card's first photo, which the preview page shows).
    public class SettingViewModel : WizardPageViewModelBase
    {
        private const int ALNOREX_PORT = 59278;
        private const int ADDRESS_TIMEOUT = 30000;
        private const int FOUND_TIMEOUT = 120000;

        private enum CardStage { Connecting, Found, Transferring }

        private readonly PreviewPageViewModel mPreviewPage;
        private readonly Action mMoveNext;
        private SynchronizationContext mContext;
        private int mAttempt;
        private bool mIsJoined;
        private AsyncTcpServer mServer;
        private Timer mFoundTimer;

        private CardStage mStage;
        private bool mIsConnectingCardReady;
        private bool mIsConnectingCardSuccess;
        private bool mIsConnectingCardFailed;
        private bool mIsFoundMobiCardSuccess;
        private bool mIsFoundCardFailed;
        private bool mIsTransferringReady;
        private bool mIsTransferringSuccess;
        private bool mIsTransferringFailed;
        private int mTransferProgress;

        public SettingViewModel(PreviewPageViewModel previewPage, Action moveNext)
        {
            mPreviewPage = previewPage;
            mMoveNext = moveNext;
        }

        #region Properties

        public bool IsConnectingStage { get { return mStage == CardStage.Connecting; } }
        public bool IsFoundStage { get { return mStage == CardStage.Found; } }
        public bool IsTransferringStage { get { return mStage == CardStage.Transferring; } }

        public bool IsConnectingCardReady
        {
            get { return mIsConnectingCardReady; }
            set { mIsConnectingCardReady = value; OnPropertyChanged("IsConnectingCardReady"); }
        }

        public bool IsConnectingCardSuccess
        {
            get { return mIsConnectingCardSuccess; }
            set { mIsConnectingCardSuccess = value; OnPropertyChanged("IsConnectingCardSuccess"); }
        }

        public bool IsConnectingCardFailed
        {
            get { return mIsConnectingCardFailed; }
            set { mIsConnectingCardFailed = value; OnPropertyChanged("IsConnectingCardFailed"); }
        }

        public bool IsFoundMobiCardSuccess
        {
            get { return mIsFoundMobiCardSuccess; }
            set { mIsFoundMobiCardSuccess = value; OnPropertyChanged("IsFoundMobiCardSuccess"); }
        }

        public bool IsFoundCardFailed
        {
            get { return mIsFoundCardFailed; }
            set { mIsFoundCardFailed = value; OnPropertyChanged("IsFoundCardFailed"); }
        }

        public bool IsTransferringReady
        {
            get { return mIsTransferringReady; }
            set { mIsTransferringReady = value; OnPropertyChanged("IsTransferringReady"); }
        }

        public bool IsTransferringSuccess
        {
            get { return mIsTransferringSuccess; }
            set { mIsTransferringSuccess = value; OnPropertyChanged("IsTransferringSuccess"); }
        }

        public bool IsTransferringFailed
        {
            get { return mIsTransferringFailed; }
            set { mIsTransferringFailed = value; OnPropertyChanged("IsTransferringFailed"); }
        }

        public int TransferProgress
        {
            get { return mTransferProgress; }
            set { mTransferProgress = value; OnPropertyChanged("TransferProgress"); }
        }

        #endregion

        #region Wizard page

        // (Re)starts from joining the card's network.
        public override void Init()
        {
            Stop(false);
            SetStage(CardStage.Connecting);
            IsConnectingCardSuccess = IsConnectingCardFailed = IsFoundMobiCardSuccess = IsFoundCardFailed = false;
            IsTransferringReady = IsTransferringSuccess = IsTransferringFailed = false;
            TransferProgress = 0;
            ErrorPrompt = string.Empty;
            IsConnectingCardReady = true;

            mContext = SynchronizationContext.Current ?? new SynchronizationContext();
            int attempt = mAttempt;
            string ssid = SettingDataManager.Instance.Card.ConfigInfo.SSIDName;
            // The key is the activation code, which the card has in capitals.
            string key = SettingDataManager.Instance.Card.ConfigInfo.KeyInfo.ToUpperInvariant();
            ThreadPool.QueueUserWorkItem(delegate { JoinCardNetwork(attempt, ssid, key); });
        }

        public override void OnPrev()
        {
            Stop(true);
        }

        public override void OnNext()
        {
            StopFoundTimer();
        }

        // Next is a retry after a failure; the page goes on by itself once the photo is in.
        public override bool IsNextValid()
        {
            return IsConnectingCardFailed || IsFoundCardFailed || IsTransferringFailed;
        }

        public override bool OnPreviewNext()
        {
            if (!IsTransferringSuccess)
            {
                Init();
                return false;
            }
            return true;
        }

        // Stops serving the card; leaveNetwork also takes the computer off the card's network.
        public void Stop(bool leaveNetwork)
        {
            mAttempt++;
            StopFoundTimer();
            if (mServer != null)
            {
                mServer.Stop();
                mServer = null;
            }
            if (leaveNetwork && mIsJoined)
            {
                mIsJoined = false;
                try
                {
                    WlanClient.Instance.Disconnect();
                }
                catch (Exception e)
                {
                    LogHelper.Instance.LogWarn("Leaving the card's network failed: " + e.Message);
                }
            }
        }

        #endregion

        #region Card

        private void JoinCardNetwork(int attempt, string ssid, string key)
        {
            IPAddress address = null;
            try
            {
                if (WlanClient.Instance.Connect(ssid, key))
                {
                    mIsJoined = true;
                    // Previous was pressed while joining: Stop found no network to leave, so it is left here
                    if (attempt != mAttempt)
                    {
                        mIsJoined = false;
                        WlanClient.Instance.Disconnect();
                    }
                    else
                    {
                        address = WaitForWirelessAddress();
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError("Joining " + ssid + " failed: " + e.Message);
            }
            Post(attempt, delegate
            {
                if (address == null)
                {
                    Fail("Could not join the card's Wi-Fi network " + ssid + ".");
                    IsConnectingCardFailed = true;
                }
                else
                {
                    Serve(attempt, address);
                }
            });
        }

        // The address Windows gave the wireless adapter on the card's network (the tray's own server listens on
        // every address; this one is more specific, so the card being activated reaches this page).
        private static IPAddress WaitForWirelessAddress()
        {
            for (int waited = 0; waited < ADDRESS_TIMEOUT; waited += 500)
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 || adapter.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }
                    foreach (UnicastIPAddressInformation information in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (information.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return information.Address;
                        }
                    }
                }
                Thread.Sleep(500);
            }
            return null;
        }

        private void Serve(int attempt, IPAddress address)
        {
            AsyncTcpServer server = null;
            try
            {
                AlnoRexCardReceiver receiver = new AlnoRexCardReceiver();
                server = new AsyncTcpServer(address, ALNOREX_PORT);
                server.Encoding = Encoding.UTF8;
                server.ClientConnected += delegate(object sender, TcpClientConnectedEventArgs e)
                {
                    receiver.AddTcpClient(e.TcpClient);
                    Post(attempt, CardFound);
                };
                server.ClientDisconnected += delegate(object sender, TcpClientDisconnectedEventArgs e) { receiver.RemoveTcpClient(e.TcpClient); };
                server.TcpClientError += delegate(object sender, TcpClientErrorEventArgs e) { receiver.TCPClientError(e.TcpClient, e.ErrorCode); };
                server.DatagramReceived += delegate(object sender, TcpDatagramReceivedEventArgs<byte[]> e) { receiver.ReceiveHTTPInput(e.TcpClient, e.Datagram); };
                receiver.SendOutputEvent += delegate(TcpClient client, string data)
                {
                    if (client != null)
                    {
                        server.Send(client, Encoding.Default.GetBytes(data));
                    }
                };
                receiver.MobiCardTransferProgressEventChanged += delegate(int progress) { Post(attempt, delegate { TransferProgress = progress; }); };
                receiver.MobiCardTranferDataEventChanged += delegate(bool bSuccess) { Post(attempt, delegate { Transferred(bSuccess); }); };
                receiver.MobiCardTranferCompleteEventChanged += delegate(string path) { Post(attempt, delegate { PhotoDelivered(path); }); };
                server.Start();
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError("Serving the card on " + address + " failed: " + e.ToString());
                Fail("Could not wait for the card on " + address + ".");
                IsConnectingCardFailed = true;
                return;
            }

            mServer = server;
            IsConnectingCardSuccess = true;
            SetStage(CardStage.Found);
            mFoundTimer = new Timer(delegate { Post(attempt, CardNotFound); }, null, FOUND_TIMEOUT, Timeout.Infinite);
        }

        private void CardFound()
        {
            if (IsFoundMobiCardSuccess || IsFoundCardFailed)
            {
                return;
            }
            IsFoundMobiCardSuccess = true;
            SetStage(CardStage.Transferring);
            IsTransferringReady = true;
        }

        private void CardNotFound()
        {
            if (!IsFoundMobiCardSuccess)
            {
                Fail("The card did not call. Take a photo with the card in the camera, then try again.");
                IsFoundCardFailed = true;
            }
        }

        private void Transferred(bool bSuccess)
        {
            if (!bSuccess && !IsTransferringSuccess)
            {
                Fail("The photo did not arrive whole.");
                IsTransferringFailed = true;
            }
        }

        // Later photos replace the preview; the first one takes the wizard on.
        private void PhotoDelivered(string path)
        {
            mPreviewPage.ShowPreview(path);
            if (!IsTransferringSuccess)
            {
                TransferProgress = 100;
                IsTransferringFailed = false;
                IsTransferringSuccess = true;
                mMoveNext();
            }
        }

        #endregion

        private void StopFoundTimer()
        {
            if (mFoundTimer != null)
            {
                mFoundTimer.Dispose();
                mFoundTimer = null;
            }
        }

        // Next becomes a retry.
        private void Fail(string prompt)
        {
            ErrorPrompt = prompt;
            LogHelper.Instance.LogWarn(prompt);
            CommandManager.InvalidateRequerySuggested();
        }

        private void SetStage(CardStage stage)
        {
            mStage = stage;
            OnPropertyChanged("IsConnectingStage");
            OnPropertyChanged("IsFoundStage");
            OnPropertyChanged("IsTransferringStage");
        }

        private void Post(int attempt, Action action)
        {
            mContext.Post(delegate
            {
                if (attempt == mAttempt)
                {
                    action();
                }
            }, null);
        }
    }
}
