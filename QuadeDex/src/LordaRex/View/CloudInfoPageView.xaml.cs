using System.Windows.Controls;

namespace QuadeDex.LordaRex.View
{
    public partial class CloudInfoPageView : UserControl
    {
        public CloudInfoPageView()
        {
            InitializeComponent();
        }
    }
}
