/*
 * Shows the preview photo whose path comes from a PreviewPageViewModel set as DataContext. The
 * view subscribes to the view model's update event when the DataContext is set. Each path is
 * marshalled to the UI thread, loaded into a BitmapImage and placed in mPreviewImage. On success
 * the view model's IsSuccess is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using QuadeDex.WizardPage;
using QuadeDex.LordaRex.ViewModel;


namespace QuadeDex.LordaRex.View
{
    /// <summary>
    /// Interaction logic for PreviewPageView.xaml
    /// </summary>
    public partial class PreviewPageView : UserControl
    {

        private PreviewPageViewModel mPreviewPageViewModel;
        public PreviewPageView()
        {
            InitializeComponent();

            this.DataContextChanged += new DependencyPropertyChangedEventHandler(PreviewPageView_DataContextChanged);
        }

        private void PreviewPageView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The 'as' cast yields null for any other DataContext type, and then no subscription
            // is made.
            mPreviewPageViewModel = DataContext as PreviewPageViewModel;
            if (mPreviewPageViewModel != null)
                mPreviewPageViewModel.PreviewImageUpdateEvent += viewModel_PreviewImageUpdateEvent;
        }

        public Image PreviewImage
        { get { return mPreviewImage; } }
    
        private void viewModel_PreviewImageUpdateEvent(string path)
        {
            // The event may fire on a worker thread, so the load is queued on the UI dispatcher
            // and this handler returns before the image appears.
            this.Dispatcher.BeginInvoke(new Func<object, object>(UpdatePreview), path);
        }

        private object UpdatePreview(object path)
        {
            try
            {
                BitmapImage img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards.
                img.CacheOption = BitmapCacheOption.OnLoad;
                // IgnoreImageCache makes a repeated path be read again rather than served from the
                // image cache.
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                img.UriSource = new Uri(path.ToString());
                img.EndInit();

                mPreviewImage.Source = img;
                // Any exception, such as a malformed URI or missing file, skips both assignments,
                // leaving the previous Source and IsSuccess as they were.
                mPreviewPageViewModel.IsSuccess = true;
            }
            catch
            {
            }
            return null;
        }
    }
}
