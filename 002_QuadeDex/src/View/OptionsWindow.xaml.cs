using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuadeDex.ViewModel;

namespace QuadeDex.View
{
    /// <summary>
    /// Interaction logic for OptionsWindow.xaml
    /// </summary>
    public partial class OptionsWindow : Window
    {
        OptionsViewModel mOptionsViewModel = new OptionsViewModel();        

        public OptionsWindow()
        {
            InitializeComponent();
            this.DataContext = mOptionsViewModel;

            //To avoid open multiple instance of Option Window
            App.CurrentOptionWindow = this;
            this.Closed += new EventHandler(OptionsWindow_Closed);
        }

        void OptionsWindow_Closed(object sender, EventArgs e)
        {
            App.CurrentOptionWindow = null;
        }

        private void CommandBinding_OK_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_OK_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.mOptionsViewModel.Commit();
            this.DialogResult = true;
        }

        private void CommandBinding_Cancel_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Cancel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void CommandBinding_Apply_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Apply_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.mOptionsViewModel.Commit();
        }
    }
}
