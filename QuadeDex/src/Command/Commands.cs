using System.Windows;
using System.Windows.Input;
using QuadeDex.Activation;

namespace QuadeDex.Command
{
    // The routed commands of the activation wizard: the pages execute them, LordaRexMainWindow and
    // ActiveAlnoRexWizard bind them.
    public static class Commands
    {
        public static readonly RoutedUICommand ChangeWindowTitleCommand = new RoutedUICommand("Change Window Title", "ChangeWindowTitle", typeof(Commands));
        public static readonly RoutedUICommand HideBottomBarCommand = new RoutedUICommand("Hide Bottom Bar", "HideBottomBar", typeof(Commands));
        public static readonly RoutedUICommand ShowBottomBarCommand = new RoutedUICommand("Show Bottom Bar", "ShowBottomBar", typeof(Commands));
        public static readonly RoutedUICommand SwitchCloudInfoCommand = new RoutedUICommand("Cloud Info", "SwitchCloudInfo", typeof(Commands));
        public static readonly RoutedUICommand SwitchLoginCommand = new RoutedUICommand("Log In", "SwitchLogin", typeof(Commands));
        public static readonly RoutedUICommand SwitchSignUpCommand = new RoutedUICommand("Sign Up", "SwitchSignUp", typeof(Commands));
        public static readonly RoutedUICommand SwitchStartActivationCommand = new RoutedUICommand("Start Activation", "SwitchStartActivation", typeof(Commands));
        public static readonly RoutedUICommand SwitchActivationCommand = new RoutedUICommand("Activation", "SwitchActivation", typeof(Commands));
        public static readonly RoutedUICommand ExitCommand = new RoutedUICommand("Exit", "Exit", typeof(Commands));
        public static readonly RoutedUICommand MobiProSettingCommand = new RoutedUICommand("MobiPro Setting", "MobiProSetting", typeof(Commands));
        public static readonly RoutedUICommand NextPageCommand = new RoutedUICommand("Next Page", "NextPage", typeof(Commands));
        public static readonly RoutedUICommand ConfigAdvanceCommand = new RoutedUICommand("Advanced Options", "ConfigAdvance", typeof(Commands));
        public static readonly RoutedUICommand NotNowCommand = new RoutedUICommand("Not Now", "NotNow", typeof(Commands));
        public static readonly RoutedUICommand LaunchOptionCommand = new RoutedUICommand("Options", "LaunchOption", typeof(Commands));

        // The pages execute these without a target, so they start at the keyboard focus. When that is the wizard's
        // window itself, they are handed on to the window's content, where the wizard binds them.
        static Commands()
        {
            foreach (RoutedUICommand command in new RoutedUICommand[] { HideBottomBarCommand, ShowBottomBarCommand, SwitchCloudInfoCommand,
                SwitchLoginCommand, SwitchSignUpCommand, SwitchStartActivationCommand, SwitchActivationCommand, ExitCommand,
                MobiProSettingCommand, NextPageCommand, ConfigAdvanceCommand, NotNowCommand, LaunchOptionCommand })
            {
                CommandManager.RegisterClassCommandBinding(typeof(LordaRexMainWindow), new CommandBinding(command, ForwardToContent));
            }
        }

        private static void ForwardToContent(object sender, ExecutedRoutedEventArgs e)
        {
            Window window = (Window)sender;
            if (e.OriginalSource == window && window.Content is IInputElement)
            {
                ((RoutedCommand)e.Command).Execute(e.Parameter, (IInputElement)window.Content);
            }
        }
    }
}
