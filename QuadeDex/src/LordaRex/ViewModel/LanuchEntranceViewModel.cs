/*
 * Entrance page of the wizard; on Init it clears the window title, and it never blocks moving to
 * the next page.
 */
using QuadeDex.WizardPage;

namespace QuadeDex.LordaRex.ViewModel
{
    public class LanuchEntranceViewModel : WizardPageViewModelBase
    {
        public override void Init()
        {
            Command.Commands.ChangeWindowTitleCommand.Execute("", null);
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
