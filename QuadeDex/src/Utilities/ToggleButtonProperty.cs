/*
 * Attached property that ties a button's IsEnabled to a ListBox's selection. Setting SyncTarget
 * subscribes to SelectionChanged, so the button is enabled only while at least one item is
 * selected. The state is set on the first selection change, not when the property is attached.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuadeDex.Utilities
{
	public class ToggleButtonProperty
	{
		public static readonly DependencyProperty SyncTargetProperty =
			DependencyProperty.RegisterAttached("SyncTarget",
			typeof(ListBox),
			typeof(ToggleButtonProperty),
			new UIPropertyMetadata(OnSyncTargetChanged));

		public static ListBox GetSyncTarget(DependencyObject obj)
		{
			return obj.GetValue(SyncTargetProperty) as ListBox;
		}

		public static void SetSyncTarget(DependencyObject obj, ListBox value)
		{
			obj.SetValue(SyncTargetProperty, value);
		}

		private static void OnSyncTargetChanged(DependencyObject sender,
			DependencyPropertyChangedEventArgs e)
		{
			var deleteButton = sender as Button;
			if (deleteButton == null)
			{
				// Any Button-derived control passes this check, ToggleButton included.
				throw new System.InvalidOperationException("SyncTarget property only works on ToggleButton.");
			}

			var targetList = e.NewValue as ListBox;
			if (targetList == null)
			{
				// Clearing the property to null also throws here.
				throw new System.InvalidOperationException("Sync target must be a ListBox.");
			}

			targetList.SelectionChanged += (s, a) =>
			{
				deleteButton.IsEnabled = targetList.SelectedItems.Count > 0;
			};
		}
	}
}
