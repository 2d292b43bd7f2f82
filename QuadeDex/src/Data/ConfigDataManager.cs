using System;
using System.Collections.Generic;
using ConfigData;

namespace QuadeDex.Data
{
    public sealed class ConfigDataManager
    {
        private static readonly ConfigDataManager mInstance = new ConfigDataManager();
        public static ConfigDataManager Instance { get { return mInstance; } }

        private readonly object mLocker = new object();
        private List<MobiCardData> mMobiCardList;
        private IMobiSourceData mCurrentMobiCardData;

        private ConfigDataManager()
        {
        }

        public bool IsFirstLaunch { get; set; }

        public IEnumerable<MobiCardData> MobiCardList
        {
            get
            {
                lock (mLocker)
                {
                    return LoadedMobiCardList().ToArray();
                }
            }
        }

        public IMobiSourceData CurrentMobiCardData
        {
            get { return mCurrentMobiCardData; }
            set
            {
                IMobiSourceData oldData = mCurrentMobiCardData;
                mCurrentMobiCardData = value;
                if (oldData != value && CurrentMobiCardChanged != null)
                {
                    CurrentMobiCardChanged(this, new CurrentMobiCardChangedEventArgs(oldData, value));
                }
            }
        }

        public event EventHandler<CurrentMobiCardChangedEventArgs> CurrentMobiCardChanged;
        public event EventHandler AddMobiCardEvent;
        public event EventHandler<DeactivateMobiCardEventArgs> DeactivateMobiCardEvent;

        public void FireAddMobiCardEvent()
        {
            if (AddMobiCardEvent != null)
            {
                AddMobiCardEvent(this, EventArgs.Empty);
            }
        }

        public void ActivateMobiCard(MobiCardData data)
        {
            Logger.LogHelper.Instance.LogInfo("ActivateMobiCard mac = " + data.MacAddress);
            lock (mLocker)
            {
                LoadedMobiCardList().Add(data);
            }
        }

        public void DeactivateMobiCard(MobiCardData data)
        {
            Logger.LogHelper.Instance.LogInfo("DeactivateMobiCard mac = " + data.MacAddress);
            data.Deactive();
            lock (mLocker)
            {
                LoadedMobiCardList().Remove(data);
            }
            if (CurrentMobiCardData == data)
            {
                CurrentMobiCardData = null;
            }
            if (DeactivateMobiCardEvent != null)
            {
                DeactivateMobiCardEvent(this, new DeactivateMobiCardEventArgs(data));
            }
        }

        private List<MobiCardData> LoadedMobiCardList()
        {
            if (mMobiCardList == null)
            {
                mMobiCardList = new List<MobiCardData>();
                foreach (Card card in ConfigDataHelper.Instance.ConfigData.Cards)
                {
                    mMobiCardList.Add(new MobiCardData(card));
                }
            }
            return mMobiCardList;
        }
    }
}
