/*
 * Caches the AlnoRexSignUpSubmitViewModel taken from DataContext, copies the PasswordBox text into
 * it on every change, and swaps the box background between a cue-banner brush and a normal brush.
 * The skip and login buttons run shared switch commands, and the submit button calls Commit on the
 * cached view model. The view model must therefore be the DataContext before the user types or
 * submits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuadeDex.Command;
using static QuadeDex.Command.Commands;
using QuadeDex.LordaRex.ViewModel;
using QuadeDex.Utilities;

namespace QuadeDex.LordaRex.View
{
	/// <summary>
	/// AlnoRexSignUpSubmitView.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class AlnoRexSignUpSubmitView : UserControl
	{
		/// <summary>
		/// Cached from DataContext and read by the password and submit handlers, so it has to hold
		/// the view model by the time they run.
		/// </summary>
		private AlnoRexSignUpSubmitViewModel mAlnoRexSignUpSubmitViewModel;
		public AlnoRexSignUpSubmitView()
		{
			this.InitializeComponent();

			// Insert code required on object creation below this point.
			this.DataContextChanged += new DependencyPropertyChangedEventHandler(AlnoRexSignUpSubmitView_DataContextChanged);
			this.mPassword.PasswordChanged += new RoutedEventHandler(mPassword_PasswordChanged);
			this.mPassword.IsKeyboardFocusedChanged += new DependencyPropertyChangedEventHandler(mPassword_IsKeyboardFocusedChanged);
		}

		/// <summary>
		/// A null DataContext is ignored, so the earlier view model stays cached. A non-null value
		/// of another type makes the cast give null.
		/// </summary>
		void AlnoRexSignUpSubmitView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.DataContext != null)
			{
				mAlnoRexSignUpSubmitViewModel = this.DataContext as AlnoRexSignUpSubmitViewModel;
			}
		}

		/// <summary>
		/// A focused box always gets the normal brush. An unfocused box shows the cue banner only
		/// while Password is empty. SetResourceReference keeps the brush as a dynamic resource
		/// lookup.
		/// </summary>
		void mPassword_IsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			Brush bgBrush = this.mPassword.Background;
			if (bgBrush.IsFrozen)
			{
				bgBrush = bgBrush.Clone();
			}

			if (mPassword.IsKeyboardFocused == true)
			{
				mPassword.SetResourceReference(ContentControl.BackgroundProperty, "PasswordNormalBannerBrush");
			}
			else
			{
				if (String.IsNullOrEmpty(mPassword.Password))
				{
					mPassword.SetResourceReference(ContentControl.BackgroundProperty, "PasswordCueBannerBrush");
				}
				else
				{
					mPassword.SetResourceReference(ContentControl.BackgroundProperty, "PasswordNormalBannerBrush");
				}
			}
		}

		void mPassword_PasswordChanged(object sender, RoutedEventArgs e)
		{
			// PasswordBox.Password is not a dependency property and cannot be bound, so it is
			// copied to the view model by hand on every change.
			mAlnoRexSignUpSubmitViewModel.CurrentUserPassword = mPassword.Password;
			Brush bgBrush = this.mPassword.Background;
			if (bgBrush.IsFrozen)
			{
				bgBrush = bgBrush.Clone();
			}

			if (mPassword.IsKeyboardFocused == true)
			{
				mPassword.SetResourceReference(ContentControl.BackgroundProperty, "PasswordNormalBannerBrush");
			}
			else
			{
				if (String.IsNullOrEmpty(mPassword.Password))
				{
					mPassword.SetResourceReference(ContentControl.BackgroundProperty, "PasswordCueBannerBrush");
				}
				else
				{
					mPassword.SetResourceReference(ContentControl.BackgroundProperty, "PasswordNormalBannerBrush");
				}
			}
		}

		/// <summary>
		/// Marking the event handled after opening the link stops the request from routing any
		/// further.
		/// </summary>
		private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			Utility.BrowserUrl(e.Uri.AbsoluteUri);
			e.Handled = true;
		}

		private void Button_Skip_Click(object sender, RoutedEventArgs e)
		{
			SwitchStartActivationCommand.Execute(null, null);
		}

		private void Button_Login_Click(object sender, RoutedEventArgs e)
		{
			SwitchLoginCommand.Execute(null, null);
		}

		private void Button_Submit_Click(object sender, RoutedEventArgs e)
		{
			mAlnoRexSignUpSubmitViewModel.Commit();
		}
	}
}
