using System.Windows;
using System.Windows.Media;

namespace QuadeDex.Utilities
{
    public static class TreeHelper
    {
        // The first element below parent in the visual tree that is a T named childName, null when there is none.
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                FrameworkElement element = child as FrameworkElement;
                if (child is T && element != null && element.Name == childName)
                {
                    return (T)child;
                }

                T found = FindChild<T>(child, childName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
