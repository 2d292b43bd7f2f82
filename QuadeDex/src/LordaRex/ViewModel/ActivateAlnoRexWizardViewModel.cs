using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using AlnoRexCloud.Data;
using ConfigData;
using Logger;
using QuadeDex.Command;
using QuadeDex.Data;
using QuadeDex.Utilities;
using QuadeDex.View;
using QuadeDex.WizardPage;

namespace QuadeDex.LordaRex.ViewModel
{
    // The activation wizard: entrance, activation selection, activation code, log in or sign up (or skip),
    // cloud info, the card page (connecting, found, transferring), preview, then for a MobiPro card its
    // options, advanced options or completion. Finishing puts the card into the settings and the registry.
    public class ActivateAlnoRexWizardViewModel : INotifyPropertyChanged
    {
        private readonly LanuchEntranceViewModel mEntrancePage = new LanuchEntranceViewModel();
        private readonly ActivationSelectionPageViewModel mSelectionPage = new ActivationSelectionPageViewModel();
        private readonly InputActivationCodePageViewModel mActivationCodePage = new InputActivationCodePageViewModel();
        private readonly LoginPageViewModel mLoginPage = new LoginPageViewModel();
        private readonly AlnoRexSignUpSubmitViewModel mSignUpPage = new AlnoRexSignUpSubmitViewModel();
        private readonly CloudInfoPageViewModel mCloudInfoPage = new CloudInfoPageViewModel();
        private readonly PreviewPageViewModel mPreviewPage = new PreviewPageViewModel();
        private readonly SettingViewModel mSettingPage;
        private readonly MobiProOptionPageViewModel mMobiProOptionPage = new MobiProOptionPageViewModel();
        private readonly AdvanceOptionPageViewModel mAdvanceOptionPage = new AdvanceOptionPageViewModel();
        private readonly MobiProCompletePageViewModel mMobiProCompletePage = new MobiProCompletePageViewModel();

        private readonly Stack<WizardPageViewModelBase> mHistory = new Stack<WizardPageViewModelBase>();
        private readonly ICommand mMoveNextCommand;
        private readonly ICommand mMoveBackCommand;
        private WizardPageViewModelBase mCurrentPage;
        private bool mIsBottomBarVisible = true;
        private bool mIsCompleted;

        public event EventHandler RequestClose;
        public event PropertyChangedEventHandler PropertyChanged;

        public ActivateAlnoRexWizardViewModel()
        {
            mSettingPage = new SettingViewModel(mPreviewPage, MoveNext);
            mMoveNextCommand = new RelayCommand(MoveNext, () => mCurrentPage.IsNextValid());
            mMoveBackCommand = new RelayCommand(MoveBack, () => mHistory.Count > 0);
            mCurrentPage = mEntrancePage;
        }

        public WizardPageViewModelBase CurrentPage
        {
            get { return mCurrentPage; }
        }

        public ICommand MoveNextCommand
        {
            get { return mMoveNextCommand; }
        }

        public ICommand MoveBackCommand
        {
            get { return mMoveBackCommand; }
        }

        public bool IsBottomBarVisible
        {
            get { return mIsBottomBarVisible; }
            set { mIsBottomBarVisible = value; OnPropertyChanged("IsBottomBarVisible"); }
        }

        #region Navigation

        private void MoveNext()
        {
            if (!mCurrentPage.OnPreviewNext())
            {
                return;
            }
            mCurrentPage.OnNext();

            if (mCurrentPage == mEntrancePage)
                GoTo(mSelectionPage);
            else if (mCurrentPage == mSelectionPage)
                GoTo(mActivationCodePage);
            else if (mCurrentPage == mActivationCodePage)
                GoTo(CloudDataManager.Instance.UserInfoDataWrapper != null ? (WizardPageViewModelBase)mCloudInfoPage : mLoginPage);
            else if (mCurrentPage == mLoginPage || mCurrentPage == mSignUpPage || mCurrentPage == mCloudInfoPage)
                GoTo(mSettingPage);
            else if (mCurrentPage == mSettingPage)
                GoTo(mPreviewPage);
            else if (mCurrentPage == mPreviewPage && SettingDataManager.Instance.IsMobiPro)
                ResetCardConfigPages();
            else
                Complete();
        }

        private void MoveBack()
        {
            mCurrentPage.OnPrev();
            SetPage(mHistory.Pop());
        }

        // The card page and the preview are not gone back to, nor is anything before the preview.
        private void GoTo(WizardPageViewModelBase page)
        {
            if (mCurrentPage != mSettingPage && mCurrentPage != mPreviewPage)
            {
                mHistory.Push(mCurrentPage);
            }
            if (page == mPreviewPage)
            {
                mHistory.Clear();
            }
            SetPage(page);
        }

        private void SetPage(WizardPageViewModelBase page)
        {
            mCurrentPage = page;
            IsBottomBarVisible = true;
            OnPropertyChanged("CurrentPage");
            page.Init();
        }

        public void ResetBottomBar(bool show)
        {
            IsBottomBarVisible = show;
        }

        public void SwitchToActivation()
        {
            GoTo(mActivationCodePage);
        }

        public void SwitchToStartActivation()
        {
            GoTo(mSettingPage);
        }

        public void SwitchToLogin()
        {
            GoTo(mLoginPage);
        }

        public void SwitchToSignUp()
        {
            GoTo(mSignUpPage);
        }

        public void SwitchToCloudInfo()
        {
            GoTo(mCloudInfoPage);
        }

        // The MobiPro pages, which start over from the MobiPro options.
        public void ResetCardConfigPages()
        {
            mHistory.Clear();
            SetPage(mMobiProOptionPage);
        }

        public void ResetMobiProConfigPages(bool notNow)
        {
            GoTo(notNow ? (WizardPageViewModelBase)mMobiProCompletePage : mAdvanceOptionPage);
        }

        // Finishes the activation and opens the options, where the card's folders and RAW transfer are set.
        public void LaunchConfigAdvanceOptions()
        {
            Complete();
            ExpanderOptionsWindow window = new ExpanderOptionsWindow();
            AdvancedWindowHelper.Instance.CurrentWindow = window;
            window.ShowDialog();
        }

        #endregion

        public void Exit()
        {
            FireRequestClose();
        }

        // Stops serving the card; unless the activation was finished, the computer leaves the card's network.
        public void Clear()
        {
            mSettingPage.Stop(!mIsCompleted);
        }

        // The activated card goes into the settings and the registry, so the tray and its receiver know it.
        private void Complete()
        {
            Card card = AlnoRexHelper.SaveActivatedCard(ConfigDataHelper.Instance);
            LogHelper.Instance.LogInfo("Activated card " + card.MacAddress);
            mIsCompleted = true;
            FireRequestClose();
        }

        private void FireRequestClose()
        {
            if (RequestClose != null)
            {
                RequestClose(this, EventArgs.Empty);
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
