/*
 * Hosts a wizard view and ties their lifetimes: the wizard finishing sets a positive dialog
 * result, and closing the window tells the wizard to close. Construction also tries to add a
 * firewall rule for QuadeDex.exe, and a routed command retitles the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using QuadeDex.Utilities;
using System.Reflection;

namespace QuadeDex.Activation
{
    /// <summary>
    /// Interaction logic for LordaRexMainWindow.xaml
    /// </summary>
    public partial class LordaRexMainWindow : Window
    {
        public LordaRexMainWindow()
        {            
            InitializeComponent();

            // Subscribing needs InitializeComponent first, since it creates the named wizard view.
            activeAlnoRexWizardView.ClosedEvent += new EventHandler(activeAlnoRexWizardView_ClosedEvent);
            
            this.Closed += new EventHandler(LordaRexMainWindow_Closed);

            // add a firewall allow rule
            try
            {
                System.IO.FileInfo file = new System.IO.FileInfo((Assembly.GetExecutingAssembly().Location));
                // The path is built from the folder of the running assembly, not the working
                // directory.
                string fullPathOfApp = System.IO.Path.Combine(file.Directory.FullName, "QuadeDex.exe");
                FirewallHelper.AddFirewallRule(fullPathOfApp, "QuadeDex.exe");
            }
            catch { }
        }

        void LordaRexMainWindow_Closed(object sender, EventArgs e)
        {
            // try to cleanup the wizard in case the user force closes the window
            activeAlnoRexWizardView.CloseWizard();
        }

        void activeAlnoRexWizardView_ClosedEvent(object sender, EventArgs e)
        {
            // For a window opened with ShowDialog, setting DialogResult also closes it, which then
            // raises Closed.
            DialogResult = true;
        }

        private void CommandBinding_ChangeWindowTitle_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            string title = e.Parameter.ToString();
            this.Title = title;
        }
    }
}
