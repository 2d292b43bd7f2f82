using System;
using System.IO;
using System.Linq;
using ConfigData;
using QuadeDex.Data;
using QuadeDex.ViewModel;
using Xunit;

namespace QuadeDex.Tests
{
    // The options window edits the cards' settings and writes them on OK or Apply; Remove deactivates a card.
    public class OptionsTests
    {
        private static MobiCardData AddCard(string mac)
        {
            Card card = new Card { MacAddress = mac };
            card.ConfigInfo.SSIDName = "AlnoRex Card " + mac;
            card.MediaTypes.Add(new Media { Type = "2", Folder = "photos", AddDate = 0 });
            card.MediaTypes.Add(new Media { Type = "3", Folder = "videos", AddDate = 0 });
            ConfigDataHelper.Instance.ConfigData.Cards.Add(card);
            MobiCardData data = new MobiCardData(card);
            ConfigDataManager.Instance.ActivateMobiCard(data);
            return data;
        }

        private static Card SavedCard(string mac)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoRex");
            return new ConfigDataHelper(folder).ConfigData.Cards.SingleOrDefault(card => card.MacAddress == mac);
        }

        [Fact]
        public void CommitWritesTheEditedFolderAndDateSettingIntoTheSavedSettings()
        {
            MobiCardData data = AddCard("00-11-22-33-44-01");
            try
            {
                OptionsViewModel model = new OptionsViewModel();
                OptionsViewModel.MobiCardSetting setting = model.MobiCardSettings.Single(item => item.MobiCardData == data);
                setting.PhotosDestination = "new photos";
                setting.IsPhotoChecked = true;
                Assert.Equal("photos", data.PhotosDestination);

                model.Commit();
                model.Dispose();

                Media photo = SavedCard(data.MacAddress).MediaTypes[0];
                Assert.Equal("new photos", photo.Folder);
                Assert.Equal(1, photo.AddDate);
                Assert.Equal("videos", SavedCard(data.MacAddress).MediaTypes[1].Folder);
            }
            finally
            {
                ConfigDataManager.Instance.DeactivateMobiCard(data);
                ConfigDataHelper.Instance.SaveConfigData();
            }
        }

        [Fact]
        public void RemovedCardLeavesTheSettingsTheRegistryAndThePage()
        {
            MobiCardData data = AddCard("00-11-22-33-44-02");
            OptionsViewModel model = new OptionsViewModel();
            Assert.Contains(model.MobiCardSettings, item => item.MobiCardData == data);

            // what RemoveExpanderCommand does with the card of its expander
            ConfigDataManager.Instance.DeactivateMobiCard(data);
            model.Commit();
            model.Dispose();

            Assert.DoesNotContain(model.MobiCardSettings, item => item.MobiCardData == data);
            Assert.DoesNotContain(ConfigDataManager.Instance.MobiCardList, item => item == data);
            Assert.Null(SavedCard(data.MacAddress));
        }
    }
}
