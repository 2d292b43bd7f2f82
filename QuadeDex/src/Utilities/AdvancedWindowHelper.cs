using System;
using System.Windows;

namespace QuadeDex.Utilities
{
    /// <summary>
    /// Keeps the dialog the tray has open, so that the update offer does not open over it.
    /// </summary>
    public sealed class AdvancedWindowHelper
    {
        private static readonly AdvancedWindowHelper mInstance = new AdvancedWindowHelper();
        private Window mCurrentWindow;

        public static AdvancedWindowHelper Instance
        {
            get { return mInstance; }
        }

        public Window CurrentWindow
        {
            get { return mCurrentWindow; }
            set
            {
                mCurrentWindow = value;
                if (value != null)
                {
                    value.Closed += CurrentWindow_Closed;
                }
            }
        }

        private void CurrentWindow_Closed(object sender, EventArgs e)
        {
            ((Window)sender).Closed -= CurrentWindow_Closed;
            if (mCurrentWindow == sender)
            {
                mCurrentWindow = null;
            }
        }
    }
}
