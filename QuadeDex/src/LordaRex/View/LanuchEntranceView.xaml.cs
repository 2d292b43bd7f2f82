using System.Windows.Controls;

namespace QuadeDex.LordaRex.View
{
    public partial class LanuchEntranceView : UserControl
    {
        public LanuchEntranceView()
        {
            InitializeComponent();
        }
    }
}
