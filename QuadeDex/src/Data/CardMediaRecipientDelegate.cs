/*
 * Receives callbacks about a card's transfer and its delivered media. Progress and thumbnail
 * changes are queued onto the WPF dispatcher, which then updates the view model, when one was
 * given, and the card last passed in. Delivered files are moved from the spool into the card's
 * configured media folder, optionally under a date subfolder. Spool files are deleted once a
 * transfer succeeds.
 */
using AlnoRexCloud.Utilities;
using System;
using System.IO;
using System.Windows;
using QuadeDex.Presenter;
using QuadeDex.Utilities;
using QuadeDex.ViewModel;
using Logger;
using ConfigData;
using NordaTor.Utilities;

namespace QuadeDex.Data
{
    public class CardMediaRecipientDelegate
    {
        protected QuadeDexViewModel mQuadeDexViewModel;
        /// <summary>
        /// Last card passed to CardTransferredData or ResetCardTransferredData; the queued UI
        /// callbacks read this field when they run, so a later call for another card sends pending
        /// updates to that card.
        /// </summary>
        protected IMobiSourceData mCurrentMobiCardData;
        public CardMediaRecipientDelegate(QuadeDexViewModel viewModel)
        {
            mQuadeDexViewModel = viewModel;
        }
        /// <summary>
        /// Without a view model, only the card itself is updated.
        /// </summary>
        public CardMediaRecipientDelegate()
        {
        }

        public void CardTransferredData(IMobiSourceData mobiCard, int progressId, int progress, System.Drawing.Image thumbImage)
        {
            mCurrentMobiCardData = mobiCard;

            if(mobiCard == null)
            {
                return ;
            }

            // BeginInvoke queues the work without waiting, so the calling thread returns at once
            // and UI objects are only touched on the dispatcher thread.
            if (thumbImage != null)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new System.Windows.Threading.DispatcherOperationCallback(UpdateThumb),
                     thumbImage
                );
            }

            // Skips the dispatch when the card already holds this value; for example, a repeated
            // 40 queues nothing.
            if (progress != mCurrentMobiCardData.UploadProgress)
            {
                Application.Current.Dispatcher.BeginInvoke(
                    new System.Windows.Threading.DispatcherOperationCallback(UpdateUploadProgress),
                     progress
                );
            }
        }

        public void ResetCardTransferredData(IMobiSourceData mobiCard, int progressId, int progress)
        {
            mCurrentMobiCardData = mobiCard;

            if (mobiCard == null)
            {
                return;
            }

            // Clears the thumbnail and pushes progress unconditionally, unlike
            // CardTransferredData.
            Application.Current.Dispatcher.BeginInvoke(
                 new Action(() => { this.ResetThumb(); })
             );

            Application.Current.Dispatcher.BeginInvoke(
                new System.Windows.Threading.DispatcherOperationCallback(UpdateUploadProgress),
                 progress
            );
        }


        /// <summary>
        /// Converts the GDI image into a WPF BitmapImage by writing it as BMP into a memory stream;
        /// any exception is swallowed, and null is returned as DispatcherOperationCallback
        /// requires.
        /// </summary>
        private Object UpdateThumb(Object thumbImage)
        {
            try
            {
                System.Drawing.Image image = (System.Drawing.Image)thumbImage;
                System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();

                MemoryStream ms = new MemoryStream();
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                // Rewinds so BitmapImage reads from the first byte; after Save the stream sits at
                // its end and decoding would get no data.
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                bitmapImage.StreamSource = ms;

                bitmapImage.EndInit();

                if (mQuadeDexViewModel != null)
                {
                    mQuadeDexViewModel.ThumbSource = bitmapImage;
                }
                
                mCurrentMobiCardData.ThumbImage = image;
            }
            catch
            {

            }
            return null;
        }

        private Object ResetThumb()
        {
            try
            {
                mCurrentMobiCardData.ThumbImage = null;
            }
            catch
            {

            }
            return null;
        }


        private Object UpdateUploadProgress(Object progress)
        {
            try
            {
                if (mQuadeDexViewModel != null)
                {
                    // progress arrives boxed as an int through the dispatcher argument.
                    mQuadeDexViewModel.UploadProgress = (int)progress;
                }
                
                mCurrentMobiCardData.UploadProgress = (int)progress;
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Returns the new full path of the moved file. It returns an empty string when the card or
        /// media entry is missing, the folder cannot be created, or any step throws; exceptions are
        /// logged.
        /// </summary>
        public virtual string CardDeliveredMedia(string cardDeliveredMedia, string spoolFilePath, string macAddress, int deliveryFlags, string dateTimeStr)
        {
            string filepath = string.Empty;
            try
            {
                Card card = QuadeDex.Utilities.Utility.FindCardWithMac(QuadeDex.Utilities.Utility.GetMACAddressDelimetedByString(macAddress, "-"));
                MediaType mediaType = AlnoRexCloud.Utilities.Utility.GetMediaType(cardDeliveredMedia);
                // The date for the subfolder comes from dateTimeStr when it is given, otherwise
                // from the spool file.
                DateTime timestamp = string.IsNullOrEmpty(dateTimeStr) ? QuadeDex.Utilities.Utility.GetFileTimeStamp(spoolFilePath) : DateTime.Parse(dateTimeStr);

                // Maps media type to the card's Media.Type key: video gives "3", JPG gives "2",
                // anything else "1".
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
                if (folderPath.Length == 0)
                {
                    folderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AlnoRex " + StringResource.GetString("Photos_String"));
                }

                if (deliverType.AddDate == (int)DateFolderSetting.YearMonthDay)
                {
                    // The zero-padded year-month-day name makes the date folders sort
                    // chronologically.
                    string strYearMonthDayFolder = timestamp.ToString("yyyy-MM-dd");
                    folderPath = System.IO.Path.Combine(folderPath, strYearMonthDayFolder);
                }

                FileInfo fileInfo = new FileInfo(cardDeliveredMedia);
                // If the destination cannot be created, the prompt is shown on the UI thread and
                // the file stays where it is.
                if (!DBFolderManager.CreateDirectory(folderPath))
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        DestinationOfflinePrompt.ShowPrompt();
                    }));

                    return filepath;
                }

                EventHandlerHelper.Instance.FireRecentFolderChangedEvent(folderPath, mediaType);

                string uniqueName = System.IO.Path.Combine(folderPath, fileInfo.Name);
                // The name goes through GetUniqueFileName before the move; File.Move throws if the
                // target already exists.
                uniqueName = DBFolderManager.GetUniqueFileName(uniqueName);

                File.Move(cardDeliveredMedia, uniqueName);

                filepath = uniqueName;
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError(ex.ToString());
            }

            // success is true only when a target path was set.
            LogHelper.Instance.LogInfo(string.Format("CardDeliveredMedia source = {0}, target = {1}, success = {2}", cardDeliveredMedia, spoolFilePath, filepath.Length > 0));
            return filepath;
        }

        /// <summary>
        /// Deletes spool files only on success; failed transfers keep them.
        /// </summary>
        public void CardFinishedTransfer(NordaTor.Data.AlnoRexCardUpload card, bool bSuccess)
        {
            if (bSuccess)
            {
                DeleteFile(card.SpoolFileName);

                LogHelper.Instance.LogInfo(string.Format("CardFinishedTransfer source = {0}", card.SpoolFileName));
            }
        }

        /// <summary>
        /// Removes both the file and its companion with "temp" appended.
        /// </summary>
        public void DeleteFile(string name)
        {
            DBFolderManager.DeleteFile(name);
            DBFolderManager.DeleteFile(name + "temp");
        }
    }
}
