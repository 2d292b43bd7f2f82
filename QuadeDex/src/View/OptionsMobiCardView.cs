/*
 * Card view whose status setter also picks a localized description, clears transfer state and
 * notifies bindings of the action button content, so the card text follows each status change.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using QuadeDex.Utilities;
using QuadeDex.ViewModel;
using QuadeDex.Data;

namespace QuadeDex.View
{
    public class OptionsMobiCardView : MobiCardView 
    {
        public override MobiCardStatus MobiCardStatus
        {
            get { return base.MobiCardStatus; }
            set
            {
                // Base is set first so the checks below read the new value.
                base.MobiCardStatus = value;
                // Flags are tested in priority order, so UnAvailable beats Transferring, Connected
                // and Available; for example Connected|Transferring shows the transferring title.
                // If no flag matches, MobiCardDesc keeps its previous text.
                if ((this.MobiCardStatus & MobiCardStatus.UnAvailable) != 0)
                {
                    this.MobiCardDesc = StringResource.GetString("Unavailable_Title");
                }
                else if ((this.MobiCardStatus & MobiCardStatus.Transferring) != 0)
                {
                    this.MobiCardDesc = StringResource.GetString("Transfering_Title");
                }
                else if ((this.MobiCardStatus & MobiCardStatus.Connected) != 0)
                {
                    this.MobiCardDesc = StringResource.GetString("Connected_Title");
                }
                else if ((this.MobiCardStatus & MobiCardStatus.Available) != 0)
                {
                    this.MobiCardDesc = StringResource.GetString("Available_Title");
                }
                ResetTransfer();
                OnPropertyChanged("ActionButtonContent");
            }
        }

        public string MobiCardName
        {
            get { return mMobiCardName; }
            set { mMobiCardName = value; }
        }

        public OptionsMobiCardView(MobiCardData mobiCardData) : base(mobiCardData)
        {
        }
    }
}
