using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using H.NotifyIcon;
using QuadeDex.View;
using QuadeDex.ViewModel;

namespace QuadeDex.Utilities
{
    /// <summary>
    /// Shows the tray's balloons (the card list and the two help texts) beside the tray icon, one at a time.
    /// </summary>
    public sealed class BalloonsManager
    {
        private const string HELP_TEXT = "Activate a mobiCARD with Activate Card. When the card is in range it is listed under Cards: connect it, take photos, and they arrive in the folders chosen in Options.";
        private const string HELP_CLOUD_TEXT = "Log in to your cloud account to upload the photos you receive and download your cloud photos. Pause and resume the transfers from this menu.";
        private static readonly BalloonsManager mInstance = new BalloonsManager();
        private TaskbarIcon mNotifyIcon;
        private ContextMenu mContextMenu;
        private TrayInfoData mTrayInfo;
        private Popup mBalloon;

        public static BalloonsManager Instance
        {
            get { return mInstance; }
        }

        public void Init(TaskbarIcon notifyIcon, ContextMenu contextMenu)
        {
            mNotifyIcon = notifyIcon;
            mContextMenu = contextMenu;
            mNotifyIcon.IconSource = new BitmapImage(new Uri("pack://application:,,,/Assets/AlnoRex.ico"));
        }

        public void ResetStartLocation()
        {
            mTrayInfo = TrayInfoHelper.GetTrayInfo();
        }

        public void ShowAvaiableBalloon()
        {
            AvailableCardBalloon balloon = new AvailableCardBalloon();
            balloon.CloseRequestEvent += (sender, e) => ClearBalloonWindow();
            ShowBalloon(balloon);
        }

        public void ShowHelpBalloon()
        {
            ShowBalloon(CreateTextPanel(HELP_TEXT));
        }

        public void ShowHelpCloudBalloon(CloudTrayViewModel viewModel)
        {
            StackPanel panel = CreateTextPanel(HELP_CLOUD_TEXT);
            TextBlock account = new TextBlock();
            account.SetBinding(TextBlock.TextProperty, new Binding("CurrentUserMail"));
            panel.Children.Add(account);
            panel.DataContext = viewModel;
            ShowBalloon(panel);
        }

        public void HideContextMenu()
        {
            if (mContextMenu != null)
            {
                mContextMenu.IsOpen = false;
            }
        }

        public void ClearBalloonWindow()
        {
            if (mBalloon != null)
            {
                mBalloon.IsOpen = false;
                mBalloon = null;
            }
        }

        public void Dispose()
        {
            ClearBalloonWindow();
            if (mNotifyIcon != null)
            {
                mNotifyIcon.Dispose();
            }
        }

        private static StackPanel CreateTextPanel(string text)
        {
            StackPanel panel = new StackPanel();
            panel.Width = 280;
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            Button close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += (sender, e) => Instance.ClearBalloonWindow();
            panel.Children.Add(close);
            return panel;
        }

        private void ShowBalloon(FrameworkElement content)
        {
            HideContextMenu();
            ClearBalloonWindow();
            if (mTrayInfo == null)
            {
                ResetStartLocation();
            }

            Border border = new Border { Child = content, Background = Brushes.White, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Padding = new Thickness(8) };
            border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size size = border.DesiredSize;

            // the balloon stands beside the tray, away from the taskbar's edge
            double left = mTrayInfo.Location.X - size.Width;
            double top = mTrayInfo.Location.Y - size.Height;
            if (mTrayInfo.ScreenEdge == ScreenEdge.Top)
            {
                top = mTrayInfo.Location.Y;
            }
            else if (mTrayInfo.ScreenEdge == ScreenEdge.Left)
            {
                left = mTrayInfo.Location.X;
            }

            mBalloon = new Popup { Child = border, Placement = PlacementMode.AbsolutePoint, HorizontalOffset = left, VerticalOffset = top, StaysOpen = true, AllowsTransparency = true };
            mBalloon.IsOpen = true;
        }
    }
}
