using System.Windows.Controls;

namespace QuadeDex.LordaRex.View
{
    public partial class ActivationSelectionPageView : UserControl
    {
        public ActivationSelectionPageView()
        {
            InitializeComponent();
        }
    }
}
