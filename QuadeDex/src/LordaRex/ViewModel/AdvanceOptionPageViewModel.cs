/*
 * A wizard page whose hooks are all empty. It always allows moving on, and its next button shows
 * the localized finish text, which makes it a final step.
 */
using System.Text;
using QuadeDex.Command;
using System.Windows;
using QuadeDex.WizardPage;
using System.Windows.Forms;

namespace QuadeDex.LordaRex.ViewModel
{
    public class AdvanceOptionPageViewModel : WizardPageViewModelBase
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
            get { return Utilities.StringResource.GetString("Finish_String"); }
        }

        public override void Init()
        {
            
        }

        public override void OnPrev()
        {
            
        }
    }
}
