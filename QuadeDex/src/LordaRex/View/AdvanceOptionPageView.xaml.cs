using System.Windows.Controls;

namespace QuadeDex.LordaRex.View
{
    public partial class AdvanceOptionPageView : UserControl
    {
        public AdvanceOptionPageView()
        {
            InitializeComponent();
        }
    }
}
