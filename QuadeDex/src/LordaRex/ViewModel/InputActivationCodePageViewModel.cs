/*
 * Backs the wizard page where the activation code is entered or read from a card. Init starts a
 * two-second timer and tries to read the code at once, and the timer keeps retrying while the code
 * is empty and IsInitial is set. A code that passes ActivationCodeValidRule enables Next, and
 * OnPreviewNext decodes it again to derive a network name from the MAC and store it with the code,
 * MAC and entropy in the settings. The timer is stopped when the user leaves in either direction.
 */
using System;
using System.Text;
using QuadeDex.WizardPage;
using QuadeDex.Utilities;
using QuadeDex.Data;
using System.Windows.Controls;
using System.Windows;
using QuadeDex.Command;
using System.Windows.Threading;
using System.Globalization;

namespace QuadeDex.LordaRex.ViewModel
{
    public class InputActivationCodePageViewModel : WizardPageViewModelBase
    {
        private string mActivationCode = string.Empty;
        private string mEmailAddress = string.Empty;
        /// <summary>
        /// Static and shared with ActivationCodeValidRule, which overwrites it on every validation,
        /// including validations run by bindings.
        /// </summary>
        public static bool IsValidActivationCode { get; set; }
        private Visibility mIsValidCode = Visibility.Collapsed;
        // polls the card while the page is shown
        private DispatcherTimer mTimer;

        public string Text { get; set; }

        public InputActivationCodePageViewModel()
        {
            
        }

        public bool bDigtalLengthValid { get; set; }

        public bool IsInitial { get; set; }

        public Visibility IsValidCode
        {
            get
            {
                return mIsValidCode;
            }
            set
            {
                mIsValidCode = value;
                OnPropertyChanged("IsValidCode");
            }
        }
        public string ActivationCode
        {
            get
            {
                return this.mActivationCode;
            }
            set
            {
                this.mActivationCode = value;
                OnPropertyChanged("ActivationCode");
            }
        }
        public string EmailAddress
        {
            get
            {
                return this.mEmailAddress;
            }
            set
            {
                this.mEmailAddress = value;
                OnPropertyChanged("EmailAddress");
            }
        }

        public override void Init()
        {
            Commands.ChangeWindowTitleCommand.Execute(StringResource.GetString("Active_AlnoRex_Title"), null);

            // The timer is created once and reused, so revisiting the page does not attach a
            // second Tick handler.
            if (mTimer == null)
            {
                mTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(2) };
                mTimer.Tick += new EventHandler(Timer_Tick);
            }
            mTimer.Start();

            GetActivationCode();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Stops polling once a code is present, so a typed or previously read code is not
            // replaced.
            if (string.IsNullOrEmpty(ActivationCode) && IsInitial)
            {
                GetActivationCode();
            }
        }

        private void GetActivationCode()
        {
            MobiCardDeviceMap mobiDevice = new MobiCardDeviceMap();
            // Replaces ActivationCode with whatever the card returns, which may be empty.
            ActivationCode = mobiDevice.LoadCardAndAttemptActivationCodeRetreival();

            if (!string.IsNullOrEmpty(ActivationCode))
            {
                IsValidActivationCode = new ActivationCodeValidRule().Validate(ActivationCode, CultureInfo.CurrentCulture).IsValid;

                // Only a valid code turns on Next and the valid indicator; an invalid one leaves
                // both as they were.
                if (IsValidActivationCode)
                {
                    bDigtalLengthValid = true;
                    IsValidCode = Visibility.Visible;
                }
            }
        }

        public bool Validate()
        {
            return new ActivationCodeValidRule().Validate(ActivationCode, CultureInfo.CurrentCulture).IsValid;
        }

        public override void OnPrev()
        {
            // Init must have run first, since the timer is only created there.
            mTimer.Stop();
        }

        public override void OnNext()
        {
            mTimer.Stop();
        }

        public override bool IsNextValid()
        {
            return bDigtalLengthValid;
        }

        public override bool OnPreviewNext()
        {
            bool isNext = false;

            // Reads the shared flag from the last validation instead of validating again.
            if (!IsValidActivationCode)
            {
                ErrorPrompt = StringResource.GetString("Activation_Prompt_ActivationCode_Error_Title");
                return isNext;
            }

            ActivationData data = AlnoRexHelper.DecodeActivationCode(ActivationCode);

            string mac = data.MacAddress;
            
            if (mac.Length > 0)
            {
                // Assumes at least six dash-separated groups; for 00-11-22-AA-BB-CC the name
                // becomes AlnoRex Card aabbcc.
                string[] macArray = mac.Split(new char[] { '-' });

                string ssidName = string.Format("AlnoRex Card {0}{1}{2}", macArray[3].ToLower(), macArray[4].ToLower(), macArray[5].ToLower());

                SettingDataManager.Instance.SetConfigInfo(ssidName, ActivationCode, mac.ToLower(), data.Entropy);

                isNext = true;
            }
            else
            {
                this.ErrorPrompt = StringResource.GetString("Activation_Prompt_ActivationCode_Error_Title");
            }

            return isNext;
        }
    }
}
