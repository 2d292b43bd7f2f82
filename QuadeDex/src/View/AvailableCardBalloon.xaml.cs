/*
 * Sizes a balloon control to its card list and lets the host close it through an event. The view
 * model is created with the control, set as its data context, and read on each measure pass.
 * Height allows room for three to nine rows, whatever the list holds. The close button and any
 * outside caller use the same path to raise CloseRequestEvent.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using QuadeDex.Data;
using QuadeDex.ViewModel;

namespace QuadeDex.View
{
    public partial class AvailableCardBalloon : UserControl
    {
        private const int HeaderHeight = 39;
        private const int BottomHeight = 47;
        private const int ItemHeight = 55;

        private AvailableCardViewModel mViewModel = new AvailableCardViewModel();

        protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
        {
            // Row count is clamped to 3..9 before sizing: 12 cards give 9 rows, so 39 + 47 + 9 ×
            // 55 = 581; 0 cards give 3 rows, so 39 + 47 + 165 = 251.
            int count = mViewModel.MobiCardList.Count;
            if (mViewModel.MobiCardList.Count > 9)
            {
                count = 9;
            }
            else if (mViewModel.MobiCardList.Count < 3)
            {
                count = 3;
            }

            constraint.Height = HeaderHeight + BottomHeight + (count) * ItemHeight;
            return base.MeasureOverride(constraint);
        }

        public AvailableCardBalloon()
        {
            InitializeComponent();
            this.DataContext = mViewModel;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            FireCloseRequest();
        }

        public event EventHandler CloseRequestEvent;

        public void FireCloseRequest()
        {
            if (CloseRequestEvent != null)
            {
                // Sender and args are both null, so handlers must not rely on either.
                CloseRequestEvent(null, null);
            }
        }
    }
}
