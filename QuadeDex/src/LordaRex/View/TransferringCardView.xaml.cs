/*
 * Drives a transfer-progress animation from three bool dependency properties. Setting
 * IsTransferringReady to true starts the storyboard from the beginning, and IsTransferringSuccess
 * set to true stops it. IsTransferringFailed set to true stops it and clears
 * IsTransferringSuccess. The control is its own DataContext, so its XAML can bind to these
 * properties directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace QuadeDex.LordaRex.View
{
    /// <summary>
    /// Interaction logic for TransferringCardView.xaml
    /// </summary>
    public partial class TransferringCardView : UserControl
    {

        /// <summary>
        /// Defaults to false, and WPF calls the callback only when the value actually changes, so
        /// setting true twice acts once.
        /// </summary>
        public static readonly DependencyProperty IsTransferringFailedProperty =
            DependencyProperty.Register("IsTransferringFailed", typeof(bool), typeof(TransferringCardView), new PropertyMetadata(false, new PropertyChangedCallback(OnIsTranferringFailed)));

        public static readonly DependencyProperty IsTransferringReadyProperty =
            DependencyProperty.Register("IsTransferringReady", typeof(bool), typeof(TransferringCardView), new PropertyMetadata(false, new PropertyChangedCallback(OnIsTransferringReady)));

        public static readonly DependencyProperty IsTransferringSuccessProperty =
           DependencyProperty.Register("IsTransferringSuccess", typeof(bool), typeof(TransferringCardView), new PropertyMetadata(false, new PropertyChangedCallback(OnIsTransferringSuccess)));

        public bool IsTransferringFailed
        {
            get { return (bool)GetValue(IsTransferringFailedProperty); }
            set { SetValue(IsTransferringFailedProperty, value); }
        }

        public bool IsTransferringReady
        {
            get { return (bool)GetValue(IsTransferringReadyProperty); }
            set { SetValue(IsTransferringReadyProperty, value); }
        }

        public bool IsTransferringSuccess
        {
            get { return (bool)GetValue(IsTransferringSuccessProperty); }
            set { SetValue(IsTransferringSuccessProperty, value); }
        }

        private Storyboard mStoryboard;
    
        public TransferringCardView()  
        {
            InitializeComponent();
            // Runs after InitializeComponent so resources defined in the XAML exist; FindResource
            // throws if the key is not found.
            mStoryboard = (Storyboard)FindResource("TransferringStoryboard");
            // Bindings in this control's XAML that name no source resolve against these dependency
            // properties.
            this.DataContext = this;
        }

        public void Reset()
        {
            // Storyboard.Begin starts from the beginning, so calling Reset while the animation
            // runs restarts it.
            mStoryboard.Begin();
        }

        public void Stop()
        {
            mStoryboard.Stop();
        }


        public Image PreviewImage
        { get { return mPreviewImage; } }

        private static void OnIsTranferringFailed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
 	        // The cast holds because each property is registered with this class as owner.
 	        TransferringCardView view = (TransferringCardView)d;
            if (view.IsTransferringFailed)
            {
                view.Stop();
                // This assignment re-enters OnIsTransferringSuccess, which does nothing for false,
                // so failure wins over an earlier success.
                view.IsTransferringSuccess = false;
            }
        }

        private static void OnIsTransferringReady(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
 	        TransferringCardView view = (TransferringCardView)d;
            // Only a change to true acts; dropping back to false leaves the storyboard in its
            // current state.
            if (view.IsTransferringReady)
                view.Reset();
        }

        private static void OnIsTransferringSuccess(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
 	        TransferringCardView view = (TransferringCardView)d;
            if (view.IsTransferringSuccess)
            {
                view.Stop();
            }
        }
    }
}
