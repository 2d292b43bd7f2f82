/*
 * Handles delivered media for FlashAir cards with the same folder routing as the base class. It
 * picks the card's Media entry by media type, falls back to a Pictures subfolder, adds a date
 * folder when configured, and moves the file under a unique name. It differs by looking up the
 * FlashAir with the MAC text as given, without reformatting, and by deleting the spool's "temp"
 * companion right after the move.
 */
using System;
using AlnoRexCloud.Utilities;
using System.IO;
using Logger;
using ConfigData;
using QuadeDex.Utilities;
using QuadeDex.ViewModel;
using NordaTor.Utilities;

namespace QuadeDex.Data
{
    public class FlashAirMediaRecipientDelegate : CardMediaRecipientDelegate
    {
        public FlashAirMediaRecipientDelegate(QuadeDexViewModel viewModel) : base(viewModel)
        {
        }

        /// <summary>
        /// Returns the destination path. It returns an empty string when lookup fails, the folder
        /// can't be created, or any step throws; exceptions are logged.
        /// </summary>
        public override string CardDeliveredMedia(string cardDeliveredMedia, string spoolFilePath, string macAddress, int deliveryFlags, string dateTimeStr)
        {
            string filepath = string.Empty;
            try
            {
                FlashAir card = QuadeDex.Utilities.Utility.FindFlashAirWithMac(macAddress);
                MediaType mediaType = AlnoRexCloud.Utilities.Utility.GetMediaType(cardDeliveredMedia);
                DateTime timestamp = string.IsNullOrEmpty(dateTimeStr) ? QuadeDex.Utilities.Utility.GetFileTimeStamp(spoolFilePath) : DateTime.Parse(dateTimeStr);

                // Key choice: video gives "3", JPG gives "2", anything else "1", matching the
                // Media.Type entries.
                string filterType = "1";
                if (mediaType == MediaType.Video)
                {
                    filterType = "3";
                }
                else if (mediaType == MediaType.JPG)
                {
                    filterType = "2";
                }

                Media deliverType = card.MediaTypes.Find(item => item.Type == filterType);
                string folderPath = deliverType.Folder;
                // An empty configured folder means the default under My Pictures, with a localized
                // name.
                if (folderPath.Length == 0)
                {
                    folderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AlnoRex " + StringResource.GetString("Photos_String"));
                }

                if (deliverType.AddDate == (int)DateFolderSetting.YearMonthDay)
                {
                    string strYearMonthDayFolder = timestamp.ToString("yyyy-MM-dd");
                    folderPath = System.IO.Path.Combine(folderPath, strYearMonthDayFolder);
                }

                FileInfo fileInfo = new FileInfo(cardDeliveredMedia);
                if (!DBFolderManager.CreateDirectory(folderPath))
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        QuadeDex.Presenter.DestinationOfflinePrompt.ShowPrompt();
                    }));

                    return filepath;
                }

                EventHandlerHelper.Instance.FireRecentFolderChangedEvent(folderPath, mediaType);

                string uniqueName = System.IO.Path.Combine(folderPath, fileInfo.Name);
                uniqueName = DBFolderManager.GetUniqueFileName(uniqueName);

                File.Move(cardDeliveredMedia, uniqueName);

                // Runs only after a successful move; an exception in the move skips it.
                DBFolderManager.DeleteFile(spoolFilePath + "temp");

                filepath = uniqueName;

            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError(ex.ToString());
            }

            LogHelper.Instance.LogInfo(string.Format("CardDeliveredMedia source = {0}, target = {1}, success = {2}", cardDeliveredMedia, spoolFilePath, filepath.Length > 0));
            return filepath;
        }
    }
}
