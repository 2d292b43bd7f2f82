using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ConfigData;
using QuadeDex.Data;
using QuadeDex.Utilities;
using Xunit;

namespace QuadeDex.Tests
{
    // The activation code and the card a finished activation leaves (AlnoRexHelper, SettingDataManager,
    // ConfigDataManager). The wizard's view models (InputActivationCodePageViewModel, ActivationCodeValidRule,
    // ActivateAlnoRexWizardViewModel) use WPF types (Visibility, ValidationRule) and cannot load here.
    public class ActivationTests
    {
        private const string MAC = "00-18-56-61-d2-65";
        private const string ENTROPY = "0123456789abcdef0123456789abcdef";

        // The code printed for a card: MAC (6 bytes), entropy (16 bytes), the first two bytes of their MD5.
        private static string EncodeActivationCode(string mac, string entropy)
        {
            byte[] data = Convert.FromHexString(mac.Replace("-", string.Empty) + entropy);
            return Convert.ToHexString(data.Concat(MD5.HashData(data).Take(2)).ToArray());
        }

        // The code entered (or read from the card) gives back the card's MAC and its upload key.
        [Fact]
        public void ActivationCodeIsDecodedToMacAndEntropy()
        {
            string code = EncodeActivationCode(MAC, ENTROPY);
            Assert.Equal(48, code.Length);
            foreach (string entered in new[] { code, code.ToLowerInvariant(), " " + code + "\r\n" })
            {
                ActivationData data = AlnoRexHelper.DecodeActivationCode(entered);
                Assert.Equal(MAC, data.MacAddress);
                Assert.Equal(ENTROPY, data.Entropy);
            }
        }

        // A damaged code gives an empty MAC, which the page and the validation rule refuse.
        [Fact]
        public void DamagedActivationCodesAreRefused()
        {
            string code = EncodeActivationCode(MAC, ENTROPY);
            char changed = code[20] == 'A' ? 'B' : 'A';
            string[] damaged =
            {
                code.Substring(0, 20) + changed + code.Substring(21),   // one digit changed: the check fails
                code.Substring(0, 47),                                   // a digit short
                code + "0",                                              // a digit too many
                code.Substring(0, 46) + "G" + code.Substring(47),        // not hexadecimal
                string.Empty,
                null,
            };
            foreach (string entered in damaged)
            {
                ActivationData data = AlnoRexHelper.DecodeActivationCode(entered);
                Assert.True(data.MacAddress == string.Empty && data.Entropy == string.Empty, "accepted: " + entered);
            }
        }

        // A completed activation (ActivateAlnoRexWizardViewModel.Complete) leaves the card, its upload key
        // and its network in the saved settings and in the registry; activating the same card again replaces it.
        [Fact]
        public void CompletedActivationLeavesOneCardInSettingsAndRegistry()
        {
            string code = EncodeActivationCode(MAC, ENTROPY);
            string ssid = "AlnoRex Card 61d265";
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoRex");
            ConfigDataManager registry = ConfigDataManager.Instance;
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    ActivationData data = AlnoRexHelper.DecodeActivationCode(code);
                    SettingDataManager.Instance.SetConfigInfo(ssid, code, data.MacAddress, data.Entropy);
                    AlnoRexHelper.SaveActivatedCard(ConfigDataHelper.Instance);
                }

                Card saved = Assert.Single(new ConfigDataHelper(folder).ConfigData.Cards, item => item.MacAddress == MAC);
                Assert.Equal(new[] { ENTROPY, ssid, code, ssid },
                    new[] { saved.UploadKey, saved.ConfigInfo.SSIDName, saved.ConfigInfo.KeyInfo, saved.ConfigInfo.CustomName });
                Assert.Equal(3, saved.MediaTypes.Count);
                MobiCardData active = Assert.Single(registry.MobiCardList, item => item.MacAddress == MAC);
                Assert.Equal(new[] { ENTROPY, ssid, code }, new[] { active.UploadKey, active.SSIDName, active.KeyInfo });
                Assert.Single(ConfigDataHelper.Instance.ConfigData.Cards, item => item.MacAddress == MAC);
            }
            finally
            {
                foreach (MobiCardData data in registry.MobiCardList.Where(item => item.MacAddress == MAC))
                {
                    registry.DeactivateMobiCard(data);
                }
                ConfigDataHelper.Instance.ConfigData.Cards.RemoveAll(item => item.MacAddress == MAC);
                ConfigDataHelper.Instance.SaveConfigData();
                SettingDataManager.Instance.SetConfigInfo(string.Empty, string.Empty, string.Empty, MobiCardData.DEFAULT_UPLOADKEY);
            }
        }
    }
}
