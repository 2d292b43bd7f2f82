/*
 * Final wizard page: its Next button shows the localized finish text and never blocks, entering
 * the page shows the bottom bar, and going back hides it again.
 */
using System.Text;
using System.Windows;
using QuadeDex.WizardPage;
using QuadeDex.Utilities;
using AlnoRexCloud.Data;

namespace QuadeDex.LordaRex.ViewModel
{
    public class MobiProCompletePageViewModel : WizardPageViewModelBase
    {
        public override void OnNext() 
        { 
        }

        public override bool OnPreviewNext()
        {
            return true;
        }

        public override string NextButtonTitle
        {
            get
            {
                return StringResource.GetString("Finish_String");
            }
        }

        public override void Init()
        {
            Command.Commands.ShowBottomBarCommand.Execute(null, null);
        }

        public override void OnPrev()
        {
            // Undoes the Init step, so the previous page sees the bar hidden.
            Command.Commands.HideBottomBarCommand.Execute(null, null);
        }
    }
}
