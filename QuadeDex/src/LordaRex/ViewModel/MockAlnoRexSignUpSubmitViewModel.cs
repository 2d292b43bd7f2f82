using QuadeDex.Command;
using System.Windows;
using QuadeDex.WizardPage;
using System.Windows.Forms;
using QuadeDex.LordaRex.View;
using AlnoRexCloud.Data;
using AlnoRexCloud.Command;
using Logger;


namespace QuadeDex.LordaRex.ViewModel
{
    public class MockAlnoRexSignUpSubmitViewModel : AlnoRexSignUpSubmitViewModel
    {
        public MockAlnoRexSignUpSubmitViewModel()
            : base()
        {
            IsProcessing = false;
        }

        /// <summary>
        /// Both parameters are ignored; only the base parameterless constructor runs before the
        /// fixed error values are set.
        /// </summary>
        public MockAlnoRexSignUpSubmitViewModel(WizardPageViewModelBase parentViewModel, ICloudLogin viewModel)
            : base()
        {
            ErrorPrompt = "Password must be at least six characters";
            IsPasswordError = true;
            IsUserNameError = true;
            IsEmailError = true;
        }

        public bool IsReady
        {
            get { return false; }
        }
    }
}
