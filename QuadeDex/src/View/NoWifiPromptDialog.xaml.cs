using System.Windows;
using System.Windows.Controls;
using ConfigData;

namespace QuadeDex.View
{
    /// <summary>
    /// Description for NoWifiPromptDialog.
    /// </summary>
    public partial class NoWifiPromptDialog : Window
    {
        /// <summary>
        /// Initialize constructors
        /// </summary>
        public NoWifiPromptDialog()
        {
            // Required to initialize variables
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Ticking promptCheck turns the prompt off; an indeterminate (null) check also turns
            // it off.
            ConfigDataHelper.Instance.ConfigData.ShowWifiPrompt = promptCheck.IsChecked == false;
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = true;
        }
    }
}
