/*
 * Shows a connecting animation driven by three bool dependency properties. Setting
 * IsConnectingCardReady to true restarts the storyboard; setting IsConnectingCardSuccess or
 * IsConnectingCardFailed to true stops it, and failure also forces success back to false. Setting
 * any of them to false changes nothing. The control is its own DataContext, so bindings in its
 * XAML resolve against these properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace QuadeDex.LordaRex.View
{
    /// <summary>
    /// Interaction logic for ConnectingCardView.xaml
    /// </summary>
    public partial class ConnectingCardView : UserControl
    {
        /// <summary>
        /// All three default to false, and WPF calls a change callback only when the value actually
        /// changes, so setting true twice restarts or stops once.
        /// </summary>
        public static readonly DependencyProperty IsConnectingCardFailedProperty = DependencyProperty.Register("IsConnectingCardFailed", typeof(bool), typeof(ConnectingCardView), new PropertyMetadata(false, IsConnectingCardFailedChanged));
        public static readonly DependencyProperty IsConnectingCardReadyProperty = DependencyProperty.Register("IsConnectingCardReady", typeof(bool), typeof(ConnectingCardView), new PropertyMetadata(false, IsConnectingCardReadyChanged));
        public static readonly DependencyProperty IsConnectingCardSuccessProperty = DependencyProperty.Register("IsConnectingCardSuccess", typeof(bool), typeof(ConnectingCardView), new PropertyMetadata(false, OnIsConnectingCardSuccessChanged));
        
        private Storyboard mStoryboard;
        public bool IsConnectingCardFailed
        {
            get { return (bool)GetValue(IsConnectingCardFailedProperty); }
            set { SetValue(IsConnectingCardFailedProperty, value); }
        }

        public bool IsConnectingCardReady
        {
            get { return (bool)GetValue(IsConnectingCardReadyProperty); }
            set { SetValue(IsConnectingCardReadyProperty, value); }
        }

        public bool IsConnectingCardSuccess
        {
            get { return (bool)GetValue(IsConnectingCardSuccessProperty); }
            set { SetValue(IsConnectingCardSuccessProperty, value); }
        }

        public ConnectingCardView()
        {
            InitializeComponent();
            // The storyboard resource must be findable at construction, or FindResource throws and
            // the control cannot be created.
            mStoryboard = (Storyboard)FindResource("FoundingStoryboard");
            DataContext = this;
        }

        public void Reset()
        {
            // Begin starts from the beginning, which lets Ready act as a restart.
            mStoryboard.Begin();
        }

        public void Stop()
        {
            mStoryboard.Stop();
        }

        private static void IsConnectingCardFailedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ConnectingCardView connectingCardView = (ConnectingCardView)d;
            if (connectingCardView.IsConnectingCardFailed)
            {
                connectingCardView.Stop();

                // Clearing success runs its callback only if it was true, and that callback
                // ignores false, so the storyboard stays stopped.
                connectingCardView.IsConnectingCardSuccess = false;
            }
        }

        private static void IsConnectingCardReadyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ConnectingCardView connectingCardView = (ConnectingCardView)d;
            if (connectingCardView.IsConnectingCardReady)
            {
                connectingCardView.Reset();
            }
        }

        private static void OnIsConnectingCardSuccessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ConnectingCardView connectingCardView = (ConnectingCardView)d;
            // Success only stops the animation; it leaves IsConnectingCardFailed and
            // IsConnectingCardReady as they are.
            if (connectingCardView.IsConnectingCardSuccess)
            {
                connectingCardView.Stop();
            }
        }
    }
}
