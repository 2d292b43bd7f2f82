using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuadeDex.Data;
using QuadeDex.ViewModel;

namespace QuadeDex.View
{
    /// <summary>
    /// The cards of the registry as rows of the tray menu, each with its status and a button to connect or
    /// disconnect it; rebuilt when the tray's QuadeDexViewModel raises AvailableCardViewsChanged.
    /// </summary>
    public partial class MobiCardMenuItemView : UserControl
    {
        public MobiCardMenuItemView()
        {
            InitializeComponent();
            DataContextChanged += MobiCardMenuItemView_DataContextChanged;
        }

        private void MobiCardMenuItemView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            QuadeDexViewModel oldModel = e.OldValue as QuadeDexViewModel;
            if (oldModel != null)
            {
                oldModel.AvailableCardViewsChanged -= ViewModel_AvailableCardViewsChanged;
            }
            QuadeDexViewModel newModel = e.NewValue as QuadeDexViewModel;
            if (newModel != null)
            {
                newModel.AvailableCardViewsChanged += ViewModel_AvailableCardViewsChanged;
            }
            ViewModel_AvailableCardViewsChanged(this, EventArgs.Empty);
        }

        private void ViewModel_AvailableCardViewsChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                IEnumerable<MobiCardView> oldRows = mCardItems.ItemsSource as IEnumerable<MobiCardView>;
                if (oldRows != null)
                {
                    foreach (MobiCardView row in oldRows)
                    {
                        row.Release();
                    }
                }
                mCardItems.ItemsSource = ConfigDataManager.Instance.MobiCardList.Select(card => new MobiCardView(card)).ToList();
            }));
        }
    }
}
