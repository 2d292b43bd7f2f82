/*
 * Code-behind for a progress control that exposes an integer Progress property for binding, starts
 * the transferring storyboard when constructed and starts with the completion image hidden.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace QuadeDex.View
{
    public partial class TransferringProgressView : UserControl
    {
        /// <summary>
        /// Defaults to 0 and sends every change through OnProgressChanged.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(int), typeof(TransferringProgressView), new PropertyMetadata(0, OnProgressChanged));
        private Storyboard mTransferringStoryboard;
        private Boolean bStopAnimation;
        
        public int Progress
        {
            get { return (int)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        public TransferringProgressView()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the XAML resources, including this storyboard, can
            // be found.
            mTransferringStoryboard = FindResource("TransferringStoryboard") as Storyboard;
            mTransferringStoryboard.Begin();
            Progress = 0;
            completeImage.Visibility = Visibility.Collapsed;
        }

        private static void OnProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
