using System.Collections.ObjectModel;
using QuadeDex.Data;
using QuadeDex.View;

namespace QuadeDex.ViewModel
{
    /// <summary>
    /// The card balloon's list: a row for each card of the registry.
    /// </summary>
    public class AvailableCardViewModel
    {
        private ObservableCollection<MobiCardView> mMobiCardList = new ObservableCollection<MobiCardView>();

        public AvailableCardViewModel()
        {
            foreach (MobiCardData card in ConfigDataManager.Instance.MobiCardList)
            {
                mMobiCardList.Add(new MobiCardView(card));
            }
        }

        public ObservableCollection<MobiCardView> MobiCardList
        {
            get { return mMobiCardList; }
        }
    }
}
