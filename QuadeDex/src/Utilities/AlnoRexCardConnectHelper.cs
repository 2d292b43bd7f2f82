using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using ConfigData;
using Logger;
using QuadeDex.Data;
using QuadeDex.NativeWifi.Wlan;
using QuadeDex.View;

namespace QuadeDex.Utilities
{
    // Finds the cards' Wi-Fi networks, joins and leaves them, and keeps each card's status.
    public sealed class AlnoRexCardConnectHelper
    {
        private const int SCAN_INTERVAL = 5000;
        private const int LAST_PHOTO_IN_ROLL_INTERVAL = 10000;

        private static readonly AlnoRexCardConnectHelper mInstance = new AlnoRexCardConnectHelper();
        private readonly object mScanLocker = new object();
        private System.Threading.Timer mScanTimer;
        private System.Timers.Timer mLastPhotoInRollTimer = new System.Timers.Timer(LAST_PHOTO_IN_ROLL_INTERVAL);
        private MobiCardData mTransferCard;
        private bool bNoWifiPrompted = false;

        public static AlnoRexCardConnectHelper Instance
        {
            get { return mInstance; }
        }

        private AlnoRexCardConnectHelper()
        {
            mLastPhotoInRollTimer.AutoReset = false;
            mLastPhotoInRollTimer.Elapsed += new ElapsedEventHandler(mLastPhotoInRollTimer_Elapsed);
        }

        #region Scan

        public void StartScan()
        {
            if (mScanTimer == null)
            {
                mScanTimer = new System.Threading.Timer(Scan, null, 0, SCAN_INTERVAL);
            }
        }

        private void Scan(object state)
        {
            if (!Monitor.TryEnter(mScanLocker))
            {
                return;
            }
            try
            {
                WlanClient client = WlanClient.Instance;
                HashSet<string> inRange = new HashSet<string>();
                foreach (WlanAvailableNetwork network in client.GetAvailableNetworkList())
                {
                    inRange.Add(WlanClient.GetSsidName(network.dot11Ssid));
                }
                string currentSsid = client.CurrentSsid;
                MobiCardData autoConnectCard = null;
                foreach (MobiCardData card in ConfigDataManager.Instance.MobiCardList)
                {
                    bool wasAvailable = (card.MobiCardStatus & MobiCardStatus.Available) != 0;
                    bool connected = currentSsid != null && card.SSIDName == currentSsid;
                    bool available = connected || inRange.Contains(card.SSIDName);
                    SetConnected(card, connected);
                    if (connected && ConfigDataManager.Instance.CurrentMobiCardData != card)
                    {
                        // the adapter is on this card's network (joined by the wizard or by Windows): the receiver serves it
                        ConfigDataManager.Instance.CurrentMobiCardData = card;
                    }
                    card.MobiCardStatus = available ? (card.MobiCardStatus & ~MobiCardStatus.UnAvailable) | MobiCardStatus.Available
                                                    : (card.MobiCardStatus & ~MobiCardStatus.Available) | MobiCardStatus.UnAvailable;
                    if (available && !wasAvailable && card.IsAutoConnect && autoConnectCard == null)
                    {
                        autoConnectCard = card;
                    }
                }

                IMobiSourceData current = ConfigDataManager.Instance.CurrentMobiCardData;
                if (autoConnectCard != null && (current == null || (current.MobiCardStatus & MobiCardStatus.Connected) == 0))
                {
                    LogHelper.Instance.LogInfo("Auto connect " + autoConnectCard.SSIDName);
                    ConfigDataManager.Instance.CurrentMobiCardData = autoConnectCard;
                    ConnectCard(autoConnectCard);
                }
                client.Scan();
            }
            catch (WlanClientException)
            {
                ShowNoWifiPrompt();
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError("AlnoRexCardConnectHelper Scan " + e.ToString());
            }
            finally
            {
                Monitor.Exit(mScanLocker);
            }
        }

        // Connected means the adapter is on the card's own network (not the infrastructure mode).
        private void SetConnected(IMobiSourceData card, bool connected)
        {
            MobiCardData cardData = card as MobiCardData;
            if (connected)
            {
                if (cardData != null)
                {
                    cardData.IsInfrastructureMode = false;
                }
                card.MobiCardStatus |= MobiCardStatus.Connected;
            }
            else if ((card.MobiCardStatus & MobiCardStatus.Connected) != 0)
            {
                card.MobiCardStatus &= ~MobiCardStatus.Connected;
                if (cardData != null)
                {
                    cardData.IsInfrastructureMode = true;
                }
            }
        }

        private void ShowNoWifiPrompt()
        {
            if (bNoWifiPrompted || !ConfigDataHelper.Instance.ConfigData.ShowWifiPrompt)
            {
                return;
            }
            bNoWifiPrompted = true;
            LogHelper.Instance.LogWarn("No Wi-Fi adapter");
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                NoWifiPromptDialog dialog = new NoWifiPromptDialog();
                AdvancedWindowHelper.Instance.CurrentWindow = dialog;
                dialog.ShowDialog();
            }));
        }

        #endregion

        #region Connect

        public void Connect(IMobiSourceData card)
        {
            ThreadPool.QueueUserWorkItem(delegate { ConnectCard(card); });
        }

        private void ConnectCard(IMobiSourceData card)
        {
            try
            {
                LogHelper.Instance.LogInfo("Connect " + card.SSIDName);
                if (WlanClient.Instance.Connect(card.SSIDName, card.KeyInfo))
                {
                    SetConnected(card, true);
                }
                else
                {
                    LogHelper.Instance.LogWarn("Connect timeout " + card.SSIDName);
                }
            }
            catch (WlanClientException)
            {
                ShowNoWifiPrompt();
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError("Connect " + card.SSIDName + " " + e.ToString());
            }
        }

        public void DisConnect(IMobiSourceData card)
        {
            try
            {
                LogHelper.Instance.LogInfo("DisConnect " + card.SSIDName);
                if (WlanClient.Instance.CurrentSsid == card.SSIDName)
                {
                    WlanClient.Instance.Disconnect();
                }
            }
            catch (WlanClientException)
            {
                ShowNoWifiPrompt();
            }
            catch (Exception e)
            {
                LogHelper.Instance.LogError("DisConnect " + card.SSIDName + " " + e.ToString());
            }
            SetConnected(card, false);
        }

        #endregion

        #region Transfer

        public void SetStartTransfer(MobiCardData card)
        {
            mTransferCard = card;
            card.MobiCardStatus = (card.MobiCardStatus & ~MobiCardStatus.LastPhotoInRoll) | MobiCardStatus.Transferring;
        }

        public void StartLastPhotoInRollTimer()
        {
            mLastPhotoInRollTimer.Stop();
            mLastPhotoInRollTimer.Start();
        }

        public void StopLastPhotoInRollTimer()
        {
            mLastPhotoInRollTimer.Stop();
        }

        private void mLastPhotoInRollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            MobiCardData card = mTransferCard;
            if (card == null)
            {
                return;
            }
            mTransferCard = null;
            LogHelper.Instance.LogInfo("Transfer ended " + card.SSIDName);
            card.MobiCardStatus = (card.MobiCardStatus & ~MobiCardStatus.Transferring) | MobiCardStatus.LastPhotoInRoll;
            card.StartLastphotoDetectTimer();
        }

        #endregion
    }
}
