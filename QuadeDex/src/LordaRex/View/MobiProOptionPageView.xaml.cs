using System.Windows.Controls;

namespace QuadeDex.LordaRex.View
{
    public partial class MobiProOptionPageView : UserControl
    {
        public MobiProOptionPageView()
        {
            InitializeComponent();
        }
    }
}
