using System.Windows;

namespace QuadeDex.View
{
    public partial class ConnectionPromptWindow : Window
    {
        public ConnectionPromptWindow()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
