using System.Windows.Controls;

namespace QuadeDex.LordaRex.View
{
    public partial class MobiProCompletePageView : UserControl
    {
        public MobiProCompletePageView()
        {
            InitializeComponent();
        }
    }
}
