/*
 * A wizard page whose only work is in Init: it hides the bottom bar and sets the window title from
 * a string resource. Its previous and next hooks do nothing, and it never blocks the next step.
 */
using System.Text;
using QuadeDex.Command;
using System.Windows;
using QuadeDex.WizardPage;
using System.Windows.Forms;
using QuadeDex.LordaRex.View;
using AlnoRexCloud.Data;
using AlnoRexCloud.Command;
using QuadeDex.Utilities;
using System.Windows.Threading;

namespace QuadeDex.LordaRex.ViewModel
{
    public class ActivationSelectionPageViewModel : WizardPageViewModelBase
    {
        public override void Init()
        {
            Command.Commands.HideBottomBarCommand.Execute(null, null);
            Command.Commands.ChangeWindowTitleCommand.Execute(StringResource.GetString("Active_AlnoRex_Title"), null);
        }

        public override void OnPrev()
        {

        }

        public override void OnNext()
        {
        }

        public override bool OnPreviewNext()
        {
            return true;
        }
    }

}
