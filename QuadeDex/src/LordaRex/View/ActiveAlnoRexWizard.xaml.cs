/*
 * Hosts the activation wizard. The constructor creates the view model, subscribes to its
 * RequestClose and makes it the DataContext, and the Loaded handler initialises whichever page is
 * current. Each command handler forwards one call to the view model, which owns page switching and
 * bottom-bar visibility. When the view model asks to close, the control raises ClosedEvent for its
 * host, while CloseWizard only clears the view model and raises nothing.
 */
using System;
using QuadeDex.LordaRex.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuadeDex.LordaRex.View
{
    /// <summary>
    /// Interaction logic for ActiveAlnoRexWizard.xaml
    /// </summary>
    public partial class ActiveAlnoRexWizard : UserControl
    {
        /// <summary>
        /// Created once and never replaced, so the subscription and DataContext set up in the
        /// constructor stay valid for the control's lifetime.
        /// </summary>
        private readonly ActivateAlnoRexWizardViewModel mActivateAlnoRexWizardViewModel;

        public event EventHandler ClosedEvent;

        public ActiveAlnoRexWizard()
        {
            InitializeComponent();
            // Page Init waits for Loaded so it runs once the control is in the visual tree rather
            // than during construction.
            Loaded += ActiveAlnoRexWizard_Loaded;
            mActivateAlnoRexWizardViewModel = new ActivateAlnoRexWizardViewModel();
            mActivateAlnoRexWizardViewModel.RequestClose += mActivateAlnoRexWizardViewModel_RequestClose;
            DataContext = mActivateAlnoRexWizardViewModel;
        }

        void ActiveAlnoRexWizard_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again whenever the control is re-added to a tree, and each time the
            // current page is initialised again.
            mActivateAlnoRexWizardViewModel.CurrentPage.Init();
        }

        public void CloseWizard()
        {
            mActivateAlnoRexWizardViewModel.Clear();
        }

        void mActivateAlnoRexWizardViewModel_RequestClose(object sender, EventArgs e)
        {
            if (ClosedEvent != null)
            {
                // Handlers receive this control as sender and null event args, so they must not
                // read the args.
                ClosedEvent(this, null);
            }
        }

        #region Command Bindings

        void CommandBinding_Exit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mActivateAlnoRexWizardViewModel.Exit();
        }

        void CommandBinding_MobiProSetting_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mActivateAlnoRexWizardViewModel.ResetCardConfigPages();
        }

        void CommandBinding_HideBottomBar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mActivateAlnoRexWizardViewModel.ResetBottomBar(false);
        }

        void CommandBinding_ShowBottomBar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mActivateAlnoRexWizardViewModel.ResetBottomBar(true);
        }

        void CommandBinding_NextPage_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Goes through the view model's command object rather than a method, so whatever that
            // command does on Execute applies here.
            mActivateAlnoRexWizardViewModel.MoveNextCommand.Execute(null);
        }
        void CommandBinding_ConfigAdvance_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // ConfigAdvance and NotNow share this call and differ only in the flag: false here,
            // true for NotNow.
            mActivateAlnoRexWizardViewModel.ResetMobiProConfigPages(false);
        }
        void CommandBinding_NotNow_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mActivateAlnoRexWizardViewModel.ResetMobiProConfigPages(true);
        }
        void CommandBinding_LaunchOption_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mActivateAlnoRexWizardViewModel.LaunchConfigAdvanceOptions();
        }

        void CommandBinding_SwitchLogin_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mActivateAlnoRexWizardViewModel.SwitchToLogin();
        }

        void CommandBinding_SwitchStartActivation_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mActivateAlnoRexWizardViewModel.SwitchToStartActivation();
        }

        void CommandBinding_SwitchActivation_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mActivateAlnoRexWizardViewModel.SwitchToActivation();
        }

        void CommandBinding_SwitchCloudInfo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mActivateAlnoRexWizardViewModel.SwitchToCloudInfo();
        }

        void CommandBinding_SwitchSignUp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mActivateAlnoRexWizardViewModel.SwitchToSignUp();
        }

        #endregion


    }
}
