using System;
using System.IO;
using AlnoRexCloud.Utilities;
using ConfigData;
using Logger;
using NordaTor.Utilities;
using QuadeDex.Presenter;
using QuadeDex.Utilities;
using QuadeDex.ViewModel;

namespace QuadeDex.Data
{
    // Files the media of a Wi-Fi camera into the folders its settings entry names (the twin of FlashAirMediaRecipientDelegate).
    public class CameraMediaRecipientDelegate : CardMediaRecipientDelegate
    {
        public CameraMediaRecipientDelegate(QuadeDexViewModel viewModel) : base(viewModel)
        {
        }

        public override string CardDeliveredMedia(string cardDeliveredMedia, string spoolFilePath, string macAddress, int deliveryFlags, string dateTimeStr)
        {
            string filepath = string.Empty;
            try
            {
                WifiCamera camera = QuadeDex.Utilities.Utility.FindWifiCameraWithMac(macAddress);
                MediaType mediaType = AlnoRexCloud.Utilities.Utility.GetMediaType(cardDeliveredMedia);
                DateTime timestamp = string.IsNullOrEmpty(dateTimeStr) ? QuadeDex.Utilities.Utility.GetFileTimeStamp(spoolFilePath) : DateTime.Parse(dateTimeStr);

                string filterType = "1";
                if (mediaType == MediaType.Video)
                {
                    filterType = "3";
                }
                else if (mediaType == MediaType.JPG)
                {
                    filterType = "2";
                }

                Media deliverType = camera.MediaTypes.Find(item => item.Type == filterType);
                string folderPath = deliverType.Folder;
                if (folderPath.Length == 0)
                {
                    folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AlnoRex " + StringResource.GetString("Photos_String"));
                }

                if (deliverType.AddDate == (int)DateFolderSetting.YearMonthDay)
                {
                    folderPath = Path.Combine(folderPath, timestamp.ToString("yyyy-MM-dd"));
                }

                if (!DBFolderManager.CreateDirectory(folderPath))
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        DestinationOfflinePrompt.ShowPrompt();
                    }));

                    return filepath;
                }

                EventHandlerHelper.Instance.FireRecentFolderChangedEvent(folderPath, mediaType);

                string uniqueName = DBFolderManager.GetUniqueFileName(Path.Combine(folderPath, new FileInfo(cardDeliveredMedia).Name));
                File.Move(cardDeliveredMedia, uniqueName);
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
