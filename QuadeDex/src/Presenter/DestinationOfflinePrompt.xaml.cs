using System.Windows;

namespace QuadeDex.Presenter
{
    public partial class DestinationOfflinePrompt : Window
    {
        private static DestinationOfflinePrompt mOpenPrompt;

        public DestinationOfflinePrompt()
        {
            InitializeComponent();
        }

        // Shows the prompt once; while it is open, further failures only bring it to the front.
        public static void ShowPrompt()
        {
            if (mOpenPrompt == null)
            {
                mOpenPrompt = new DestinationOfflinePrompt();
                mOpenPrompt.Closed += (sender, e) => mOpenPrompt = null;
                mOpenPrompt.Show();
            }
            mOpenPrompt.Activate();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
