/*
 * Runs a card-search animation. The constructor fetches the FoundingStoryboard resource and binds
 * the control to itself, Reset starts the storyboard and Stop halts it. Setting either dependency
 * flag to true stops the animation, and a failure also clears the success flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace QuadeDex.LordaRex.View
{
	/// <summary>
	/// FoundCardView.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class FoundCardView : UserControl
	{
		Storyboard mStoryboard;

		public Boolean IsFoundMobiCardSuccess
		{
			get
			{
				return (Boolean)GetValue(IsFoundMobiCardSuccessProperty);
			}
			set
			{
				SetValue(IsFoundMobiCardSuccessProperty, value);
			}
		}

		public Boolean IsFoundCardFailed
		{
			get
			{
				return (Boolean)GetValue(IsFoundCardFailedProperty);
			}
			set
			{
				SetValue(IsFoundCardFailedProperty, value);
			}
		}

		public static readonly DependencyProperty IsFoundMobiCardSuccessProperty = DependencyProperty.Register("IsFoundMobiCardSuccess", typeof(Boolean), typeof(FoundCardView)
																					, new PropertyMetadata(false, new PropertyChangedCallback(OnIsFoundMobiCardSuccessChanged)));

		public static readonly DependencyProperty IsFoundCardFailedProperty = DependencyProperty.Register("IsFoundCardFailed", typeof(Boolean), typeof(FoundCardView)
																					, new PropertyMetadata(false, new PropertyChangedCallback(OnIsFoundCardFailedChanged)));

		public FoundCardView()
		{
			this.InitializeComponent();

			// FindResource throws if the key is missing, so the XAML must define
			// FoundingStoryboard.
			mStoryboard = (Storyboard)this.FindResource("FoundingStoryboard");

			//Insert code required on object creation below this point.
			this.DataContext = this;
		}

		public void Reset()
		{
			mStoryboard.Begin();
		}

		public void Stop()
		{
			mStoryboard.Stop();
		}

		/// <summary>
		/// Acts only when the flag becomes true. Clearing it leaves the storyboard as it was.
		/// </summary>
		private static void OnIsFoundMobiCardSuccessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			FoundCardView foundCardView = (FoundCardView)d;
			if (foundCardView.IsFoundMobiCardSuccess == true)
			{
				foundCardView.Stop();
			}
		}

		/// <summary>
		/// Clearing IsFoundMobiCardSuccess here re-enters OnIsFoundMobiCardSuccessChanged, which
		/// does nothing for false. A failure therefore overrides an earlier success.
		/// </summary>
		private static void OnIsFoundCardFailedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			FoundCardView foundCardView = (FoundCardView)d;
			if (foundCardView.IsFoundCardFailed == true)
			{
				foundCardView.Stop();
				foundCardView.IsFoundMobiCardSuccess = false;
			}
		}
	}
}
