/*
 * Handles the activation-code entry page. Every edit of the code box pushes the text to
 * InputActivationCodePageViewModel, and once the code is long enough the view model validates it.
 * On success the page shows the valid marker and enables and focuses the window's btnNext. On
 * Loaded the page locates btnNext in the hosting window and sets IsInitial, and the help and link
 * handlers open the prompt or a browser.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using QuadeDex.Command;
using QuadeDex.LordaRex.ViewModel;
using QuadeDex.Utilities;
using System.Diagnostics;

namespace QuadeDex.LordaRex.View
{
	/// <summary>
	/// InputActivationCodePageView.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class InputActivationCodePageView : UserControl
	{
		Button btnNext;
		InputActivationCodePageViewModel mInputPageViewModel;
		public InputActivationCodePageView()
		{
			this.InitializeComponent();

			// Insert code required on object creation below this point.
			this.DataContextChanged += new DependencyPropertyChangedEventHandler(InputActivationCodePageView_DataContextChanged);
			this.Loaded += new RoutedEventHandler(InputActivationCodePageView_Loaded);
			this.mActivationCodeInput.TextChanged += new TextChangedEventHandler(mActivationCodeInput_TextChanged);
		}

		void mActivationCodeInput_TextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				mInputPageViewModel.IsInitial = false;
				mInputPageViewModel.ErrorPrompt = string.Empty;

				mInputPageViewModel.ActivationCode = (sender as TextBox).Text;
				// Length must exceed 9. A 9-character code leaves IsValidCode Hidden, while a
				// 10-character one goes on to Validate.
				mInputPageViewModel.bDigtalLengthValid = mActivationCodeInput.Text.Length > 9;
				if (mActivationCodeInput.Text.Length > 9)
				{
					if (mInputPageViewModel.Validate())
					{
						Window.GetWindow(this).Activate();
						// Queued at ContextIdle so that btnNext is enabled and focused after
						// pending layout and input work, not in the middle of the text change.
						this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(delegate
						{
							if (btnNext != null)
							{
								btnNext.IsEnabled = true;
								btnNext.Focus();
							}
						}));
						mInputPageViewModel.IsValidCode = Visibility.Visible;
					}
					else
					{
						mInputPageViewModel.IsValidCode = Visibility.Hidden;
					}
				}
				else
				{
					mInputPageViewModel.IsValidCode = Visibility.Hidden;
				}
			}
			catch (Exception)
			{
			}
		}

		void BtnNext_GotFocus(object sender, RoutedEventArgs e)
		{
		}

		void InputActivationCodePageView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.DataContext != null)
			{
				mInputPageViewModel = this.DataContext as InputActivationCodePageViewModel;
			}
		}

		void InputActivationCodePageView_Loaded(object sender, RoutedEventArgs e)
		{
			btnNext = TreeHelper.FindChild<Button>(Window.GetWindow(this), "btnNext");
			if (btnNext != null)
			{
				// Removing the handler before adding it keeps a single GotFocus handler even when
				// Loaded fires more than once.
				btnNext.GotFocus -= new RoutedEventHandler(BtnNext_GotFocus);
				btnNext.GotFocus += new RoutedEventHandler(BtnNext_GotFocus);
			}
			mInputPageViewModel.IsInitial = true;
		}

		private void mHelpIcon_Click(object sender, RoutedEventArgs e)
		{
			mActivationPrompt.IsOpen = true;
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			string strUri = e.Uri.AbsoluteUri;
			// If starting the URI through ProcessStartInfo throws, the URL is handed to
			// IExplore.exe instead.
			try
			{
				System.Diagnostics.Process.Start(new ProcessStartInfo(strUri));
			}
			catch (Exception)
			{
				System.Diagnostics.Process.Start("IExplore.exe", strUri);
			}
			e.Handled = true;
		}
	}
}
