using System.Windows;
using System.Windows.Input;
using QuadeDex.Command;
using QuadeDex.LordaRex.ViewModel;
using QuadeDex.ViewModel;

namespace QuadeDex.View
{
    /// <summary>
    /// Sign-up window of the tray's login panel; a signed-up account is logged in to the tray.
    /// </summary>
    public partial class AlnoRexSignUpWizard : Window
    {
        private CloudTrayViewModel mCloudTrayViewModel;
        private AlnoRexSignUpSubmitViewModel mSignUpViewModel = new AlnoRexSignUpSubmitViewModel();

        public AlnoRexSignUpWizard(CloudTrayViewModel viewModel)
        {
            InitializeComponent();
            mCloudTrayViewModel = viewModel;
            mSignUpView.DataContext = mSignUpViewModel;

            CommandBindings.Add(new CommandBinding(Commands.SwitchCloudInfoCommand, SignedUp_Executed));
            CommandBindings.Add(new CommandBinding(Commands.SwitchStartActivationCommand, Close_Executed));
            CommandBindings.Add(new CommandBinding(Commands.SwitchLoginCommand, Close_Executed));
        }

        private void SignedUp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mCloudTrayViewModel.CurrentUserMail = mSignUpViewModel.CurrentUserMail;
            mCloudTrayViewModel.CurrentUserPassword = mSignUpViewModel.CurrentUserPassword;
            AlnoRexTrayWindow tray = Application.Current.MainWindow as AlnoRexTrayWindow;
            if (tray != null)
            {
                tray.loginMenuItemView.LoginSuccess();
            }
            Close();
        }

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }
    }
}
