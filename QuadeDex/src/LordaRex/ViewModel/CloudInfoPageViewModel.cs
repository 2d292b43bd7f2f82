/*
 * A wizard page that shows the signed-in cloud user's email and subscription expiry. Both values
 * are copied from the CloudDataManager singleton when Init runs. Each setter raises a change
 * notification so bound text updates. Cancel is turned off for this page.
 */
using System;
using System.Text;
using QuadeDex.Command;
using System.Windows;
using QuadeDex.WizardPage;
using System.Windows.Forms;
using AlnoRexCloud.Data;

namespace QuadeDex.LordaRex.ViewModel
{
    public class CloudInfoPageViewModel : WizardPageViewModelBase
    {
        /// <summary>
        /// Starts empty so bindings show blank text before Init has run.
        /// </summary>
        string mUserEMail = string.Empty;
        public string UserEMail
        {
            get { return mUserEMail; }
            set { mUserEMail = value; OnPropertyChanged("UserEMail"); }
        }

        string mExpiresInfo = string.Empty;
        public string ExpiresInfo
        {
            get { return mExpiresInfo; }
            set { mExpiresInfo = value; OnPropertyChanged("ExpiresInfo"); }
        }

        public CloudInfoPageViewModel()
            : base()
        {
            IsCancelable = false;
        }

        public override void Init()
        {
            Command.Commands.ShowBottomBarCommand.Execute(null, null);

            // Needs user info to be loaded into the singleton before Init, since it is
            // dereferenced without null checks.
            UserEMail = CloudDataManager.Instance.UserInfoDataWrapper.UserInfoData.email;
            DateTime expireDateTime = CloudDataManager.Instance.UserInfoDataWrapper.ExpireDateTime;
            // Joins the localized word, one space and the date in the current culture's short date
            // format.
            ExpiresInfo = Utilities.StringResource.GetString("Expires") + " " + expireDateTime.ToShortDateString();
        }

        public override void OnPrev()
        {

        }

        public override void OnNext()
        {
        }

        public override bool OnPreviewNext()
        {
            return true;
        }
    }

}
