using ConfigData;
using QuadeDex.Data;

namespace QuadeDex.ViewModel
{
    // What FlashAirSetting shows while a FlashAir card is added.
    public class FlashAirViewModel : WifiScanViewModel
    {
        private bool mIsAddingFlashAir;
        private int mModelSelectedIndex;

        public bool IsAddingFlashAir
        {
            get { return mIsAddingFlashAir; }
            set
            {
                mIsAddingFlashAir = value;
                OnPropertyChanged("IsAddingFlashAir");
            }
        }

        public int ModelSelectedIndex
        {
            get { return mModelSelectedIndex; }
            set
            {
                mModelSelectedIndex = value;
                OnPropertyChanged("ModelSelectedIndex");
            }
        }

        // Puts the new card into the settings and saves them.
        public void AddFlashAir(FlashAirData flashAir)
        {
            flashAir.AddToFlashAirs();
            ConfigDataHelper.Instance.SaveConfigData();
        }
    }
}
