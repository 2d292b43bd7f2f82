using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using QuadeDex.Data;
using QuadeDex.Utilities;
using QuadeDex.ViewModel;

namespace QuadeDex.View
{
    /// <summary>
    /// One card of the options window: its row, its folders and settings, and Remove.
    /// </summary>
    public partial class MobiCardExpanderView : UserControl
    {
        public MobiCardExpanderView()
        {
            InitializeComponent();
            DataContextChanged += MobiCardExpanderView_DataContextChanged;
        }

        private OptionsViewModel.MobiCardSetting Setting
        {
            get { return (OptionsViewModel.MobiCardSetting)DataContext; }
        }

        public MobiCardData MobiCardData
        {
            get { return Setting.MobiCardData; }
        }

        private void MobiCardExpanderView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is OptionsViewModel.MobiCardSetting)
            {
                mHeader.DataContext = new OptionsMobiCardView(MobiCardData);
            }
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            ShellBrowseForFolderDialog dialog = new ShellBrowseForFolderDialog();
            dialog.hwndOwner = new WindowInteropHelper(Window.GetWindow(this)).Handle;
            dialog.Title = "Choose the folder";
            if (!dialog.ShowDialog())
            {
                return;
            }

            string kind = (string)((Button)sender).Tag;
            if (kind == "Photo")
            {
                Setting.PhotosDestination = dialog.SelectedPath;
            }
            else if (kind == "Video")
            {
                Setting.VideosDestination = dialog.SelectedPath;
            }
            else
            {
                Setting.RAWDestination = dialog.SelectedPath;
            }
        }
    }
}
