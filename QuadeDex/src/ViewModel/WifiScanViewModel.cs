using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using QuadeDex.CameraWifi;
using QuadeDex.NativeWifi.Wlan;

namespace QuadeDex.ViewModel
{
    // The networks in range and the one picked, for adding a Wi-Fi camera or a FlashAir card.
    public class WifiScanViewModel : INotifyPropertyChanged
    {
        private const int SCAN_WAIT = 4000;

        private readonly DispatcherTimer mScanTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(SCAN_WAIT) };
        private readonly ObservableCollection<WifiNetwork> mNetworks = new ObservableCollection<WifiNetwork>();
        private WifiNetwork mSelectedNetworkItem;

        public WifiScanViewModel()
        {
            mScanTimer.Tick += new EventHandler(mScanTimer_Tick);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler SelectedNetworkChanged;

        public ObservableCollection<WifiNetwork> Networks
        {
            get { return mNetworks; }
        }

        public WifiNetwork SelectedNetworkItem
        {
            get { return mSelectedNetworkItem; }
            set
            {
                mSelectedNetworkItem = value;
                OnPropertyChanged("SelectedNetworkItem");
                OnPropertyChanged("IsWifiProtected");
                OnPropertyChanged("IsNetworkSelected");
                if (SelectedNetworkChanged != null)
                {
                    SelectedNetworkChanged(this, EventArgs.Empty);
                }
            }
        }

        // the OK button adds the selected network: it waits for one
        public bool IsNetworkSelected
        {
            get { return mSelectedNetworkItem != null; }
        }

        public bool IsWifiProtected
        {
            get { return mSelectedNetworkItem != null && mSelectedNetworkItem.AuthAlgorithm != Dot11AuthAlgorithm.IEEE80211_Open; }
        }

        // Asks the adapter to scan; the networks are listed once the scan has had time to finish.
        public void ScanWifi()
        {
            try
            {
                WlanClient.Instance.Scan();
                mScanTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.LogHelper.Instance.LogError("ScanWifi error = " + ex.ToString());
            }
        }

        public void Reset()
        {
            SelectedNetworkItem = null;
            mNetworks.Clear();
            ScanWifi();
        }

        public void Dispose()
        {
            mScanTimer.Stop();
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        void mScanTimer_Tick(object sender, EventArgs e)
        {
            mScanTimer.Stop();
            try
            {
                mNetworks.Clear();
                foreach (WlanAvailableNetwork network in WlanClient.Instance.GetAvailableNetworkList())
                {
                    WifiNetwork item = new WifiNetwork(network);
                    if (item.Name.Length > 0 && !mNetworks.Any(known => known.Name == item.Name))
                    {
                        mNetworks.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogHelper.Instance.LogError("ScanWifi error = " + ex.ToString());
            }
        }
    }
}
