/*
 * Option page that hides the bottom bar on entry and shows it again when the user goes back; its
 * Next button shows the localized finish text and never blocks.
 */
using System.Text;
using QuadeDex.WizardPage;
using QuadeDex.Utilities;

namespace QuadeDex.LordaRex.ViewModel
{
    public class MobiProOptionPageViewModel : WizardPageViewModelBase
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
            Command.Commands.HideBottomBarCommand.Execute(null, null);
        }

        public override void OnPrev()
        {
            Command.Commands.ShowBottomBarCommand.Execute(null, null);
        }
    }
}
