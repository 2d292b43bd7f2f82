using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AlnoRexCloud.Setting;
using ConfigData;
using ConfigData.Utility;
using QuadeDex.Data;
using QuadeDex.Utilities;
using Xunit;
using OldConfig = QuadeDex.Data.OldVersion;

namespace QuadeDex.Tests
{
    public class SettingsTests
    {
        private static Card NewCard(string mac)
        {
            // the media in the wizard's order (SettingDataManager): photo, video, RAW
            Card card = new Card() { MacAddress = mac };
            card.MediaTypes.Add(new Media() { Type = ((int)settings_cAlnoRexMediaTypes.PHOTO).ToString() });
            card.MediaTypes.Add(new Media() { Type = ((int)settings_cAlnoRexMediaTypes.VIDEO).ToString() });
            card.MediaTypes.Add(new Media() { Type = ((int)settings_cAlnoRexMediaTypes.RAW).ToString() });
            return card;
        }

        private static string Folders(List<Media> media)
        {
            return string.Join(",", media.Select(m => m.Type + ":" + m.Folder + ":" + m.AddDate));
        }

        // The settings committed in the options and written at exit come back at the next start.
        [Fact]
        public void SettingsAreSavedAndLoadedBackWithCardsAndFolders()
        {
            string folder = TestEnvironment.NewFolder();
            ConfigDataHelper helper = new ConfigDataHelper(folder);
            Assert.Empty(helper.ConfigData.Cards);
            Card card = NewCard("00-18-56-61-d2-65");
            card.UploadKey = "0123456789abcdef0123456789abcdef";
            card.IsRAWEnable = true;
            card.ConfigInfo.SSIDName = "AlnoRex Card 61d265";
            card.MediaTypes[0].Folder = "/photos";
            card.MediaTypes[0].AddDate = (int)DateFolderSetting.YearMonthDay;
            card.MediaTypes[2].Folder = "/raw";
            helper.ConfigData.Cards.Add(card);
            helper.ConfigData.WifiCameras.Add(new WifiCamera() { MacAddress = "d4-d9-19-00-00-01", BrandType = (int)BrandType.GoPro });
            helper.ConfigData.WifiCameras[0].MediaTypes.Add(new Media() { Type = "3", Folder = "/camera", AddDate = 1 });
            helper.ConfigData.FlashAirs.Add(new FlashAir() { MacAddress = "e8-e0-b7-00-00-02", IPAddress = "127.0.0.1:8080" });
            helper.ConfigData.CloudUserInfo = new CloudUserInfo() { PhotoDownloadFolder = "/cloud photos" };
            helper.ConfigData.ShowWifiPrompt = false;
            helper.SaveConfigData();

            ConfigData.ConfigData loaded = new ConfigDataHelper(folder).ConfigData;
            Card loadedCard = Assert.Single(loaded.Cards);
            Assert.Equal("00-18-56-61-d2-65 0123456789abcdef0123456789abcdef True AlnoRex Card 61d265",
                string.Join(" ", loadedCard.MacAddress, loadedCard.UploadKey, loadedCard.IsRAWEnable, loadedCard.ConfigInfo.SSIDName));
            Assert.Equal("2:/photos:1,3::0,1:/raw:0", Folders(loadedCard.MediaTypes));
            Assert.Equal((int)BrandType.GoPro, Assert.Single(loaded.WifiCameras).BrandType);
            Assert.Equal("3:/camera:1", Folders(loaded.WifiCameras[0].MediaTypes));
            Assert.Equal("127.0.0.1:8080", Assert.Single(loaded.FlashAirs).IPAddress);
            Assert.Equal("/cloud photos", loaded.CloudUserInfo.PhotoDownloadFolder);
            Assert.False(loaded.ShowWifiPrompt);

            // a damaged settings file leaves an empty model, not a failed start
            File.WriteAllText(Directory.GetFiles(folder).Single(), "<Config><Cards><Card");
            ConfigDataHelper damaged = new ConfigDataHelper(folder);
            Assert.Empty(damaged.ConfigData.Cards);
            // and the next save does not lose the file it could not read
            damaged.SaveConfigData();
            Assert.Equal("<Config><Cards><Card", File.ReadAllText(Path.Combine(folder, "Settings.xml.bak")));
        }

        // A "2.0" settings file (Config.xml) of the old version is carried over when no current one exists.
        [Fact]
        public void OldVersionSettingsAreCarriedOver()
        {
            string folder = TestEnvironment.NewFolder();
            OldConfig.ConfigData old = new OldConfig.ConfigData();
            OldConfig.Card raw = new OldConfig.Card() { MacAddress = "00-18-56-61-D2-65", UploadKey = "0123456789abcdef", TransferMode = 546 };
            raw.MediaTypes.Add(new OldConfig.Media() { Type = "2", Folder = "/old photos", AddDate = 1 });
            raw.MediaTypes.Add(new OldConfig.Media() { Type = "3" });
            old.Cards.Add(raw);
            old.Cards.Add(new OldConfig.Card() { MacAddress = "00-18-56-00-00-01", TransferMode = 34 });
            using (FileStream stream = File.Create(Path.Combine(folder, "Config.xml")))
            {
                new XmlSerializer(typeof(OldConfig.ConfigData)).Serialize(stream, old);
            }

            ConfigDataHelper helper = new ConfigDataHelper(folder);
            Assert.Equal(2, helper.ConfigData.Cards.Count);
            Card card = helper.ConfigData.Cards[0];
            Assert.Equal("00-18-56-61-D2-65 0123456789abcdef True AlnoRex Card 61d265 AlnoRex Card 61d265",
                string.Join(" ", card.MacAddress, card.UploadKey, card.IsRAWEnable, card.ConfigInfo.SSIDName, card.ConfigInfo.CustomName));
            Assert.False(helper.ConfigData.Cards[1].IsRAWEnable);
            Assert.Equal("2:/old photos:1,3::0", Folders(card.MediaTypes));
            // a media without a folder gets an empty one (the delivery's default folder), not null
            Assert.Equal(string.Empty, card.MediaTypes[1].Folder);

            // once saved, the current file is read and the old one no longer
            helper.ConfigData.Cards.RemoveAt(1);
            helper.SaveConfigData();
            Assert.Equal("00-18-56-61-D2-65", Assert.Single(new ConfigDataHelper(folder).ConfigData.Cards).MacAddress);
        }

        // A card, a Wi-Fi camera and a FlashAir card are found in the settings by their MAC address.
        [Fact]
        public void FindWithMacFindsTheEntryOfTheSettings()
        {
            ConfigData.ConfigData settings = ConfigDataHelper.Instance.ConfigData;
            Card card = NewCard("00-18-56-aa-bb-01");
            WifiCamera camera = new WifiCamera() { MacAddress = "00-18-56-aa-bb-02" };
            FlashAir flashAir = new FlashAir() { MacAddress = "00-18-56-aa-bb-03" };
            settings.Cards.Add(card);
            settings.WifiCameras.Add(camera);
            settings.FlashAirs.Add(flashAir);
            try
            {
                // the receiver turns the card's bare MAC into the dashed form of the settings
                Assert.Same(card, Utility.FindCardWithMac(Utility.GetMACAddressDelimetedByString("001856aabb01", "-")));
                Assert.Same(camera, Utility.FindWifiCameraWithMac("00-18-56-aa-bb-02"));
                Assert.Same(flashAir, Utility.FindFlashAirWithMac("00-18-56-aa-bb-03"));
                // each looks in its own list only; an unknown card is not authorised
                Assert.Null(Utility.FindCardWithMac("00-18-56-aa-bb-02"));
                Assert.Null(Utility.FindCardWithMac("00-18-56-aa-bb-99"));
            }
            finally
            {
                settings.Cards.Remove(card);
                settings.WifiCameras.Remove(camera);
                settings.FlashAirs.Remove(flashAir);
            }
        }

        // The current card changes with one event per change; removing a card (RemoveExpanderCommand)
        // drops it from the settings and the registry and clears it as the current card.
        [Fact]
        public void RegistryChangesCurrentCardAndDeactivates()
        {
            ConfigDataManager registry = ConfigDataManager.Instance;
            IMobiSourceData previous = registry.CurrentMobiCardData;
            Card card = NewCard("00-18-56-aa-cc-01");
            // as the wizard completes an activation: the card goes into the settings, then the registry
            ConfigDataHelper.Instance.ConfigData.Cards.Add(card);
            MobiCardData data = new MobiCardData(card);
            registry.ActivateMobiCard(data);
            List<CurrentMobiCardChangedEventArgs> changes = new List<CurrentMobiCardChangedEventArgs>();
            EventHandler<CurrentMobiCardChangedEventArgs> onChanged = (s, e) => changes.Add(e);
            registry.CurrentMobiCardChanged += onChanged;
            try
            {
                Assert.Contains(data, registry.MobiCardList);
                registry.CurrentMobiCardData = data;
                registry.CurrentMobiCardData = data;
                Assert.Same(previous, Assert.Single(changes).OldMobiCardData);
                Assert.Same(data, changes[0].CurrentMobiCardData);

                registry.DeactivateMobiCard(data);
                Assert.DoesNotContain(card, ConfigDataHelper.Instance.ConfigData.Cards);
                Assert.DoesNotContain(data, registry.MobiCardList);
                Assert.Null(registry.CurrentMobiCardData);
                Assert.Same(data, changes[1].OldMobiCardData);
            }
            finally
            {
                registry.CurrentMobiCardChanged -= onChanged;
                if (registry.MobiCardList.Contains(data))
                {
                    registry.DeactivateMobiCard(data);
                }
                registry.CurrentMobiCardData = previous;
            }
        }

        // The folders and date-folder choices set on a card are those the delivery finds by media type
        // (CardMediaRecipientDelegate: JPG "2", video "3", other "1"; a date folder when AddDate is YearMonthDay).
        [Fact]
        public void CardFoldersAndDateFolderAreTheOnesDeliveryReads()
        {
            Card card = NewCard("00-18-56-aa-dd-01");
            MobiCardData data = new MobiCardData(card);
            data.PhotosDestination = "/photos";
            data.VideosDestination = "/videos";
            data.RAWDestination = "/raw";
            data.IsPhotoChecked = true;
            data.IsRAWChecked = true;
            Assert.Equal("2:/photos:1,3:/videos:0,1:/raw:1", Folders(card.MediaTypes));
            Assert.Equal(1, (int)DateFolderSetting.YearMonthDay);

            // a card without a RAW entry (carried over from the old settings) has no RAW folder and ignores one
            card.MediaTypes.RemoveAt(2);
            MobiCardData noRaw = new MobiCardData(card);
            noRaw.RAWDestination = "/elsewhere";
            noRaw.IsRAWChecked = true;
            Assert.Equal(string.Empty, noRaw.RAWDestination);
            Assert.False(noRaw.IsRAWChecked);
        }
    }
}
