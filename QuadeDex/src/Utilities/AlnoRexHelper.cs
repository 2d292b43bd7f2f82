using System;
using System.Globalization;
using System.Security.Cryptography;
using ConfigData;
using QuadeDex.Data;

namespace QuadeDex.Utilities
{
    public static class AlnoRexHelper
    {
        // An activation code is 48 hexadecimal digits (printed in capitals, read in either case): the 24 bytes
        //   card MAC address (6) | entropy, the card's upload key (16) | check (2)
        // where the check is the first two bytes of the MD5 of the 22 bytes before it. The code is also the
        // passphrase of the card's own Wi-Fi network (SettingDataManager keeps it as the card's KeyInfo).
        private const int MAC_LENGTH = 6;
        private const int ENTROPY_LENGTH = 16;
        private const int CODE_LENGTH = MAC_LENGTH + ENTROPY_LENGTH + 2;

        // MacAddress "xx-xx-xx-xx-xx-xx" and Entropy (32 hex digits), both in lower case; both empty when the
        // code is not an activation code.
        public static ActivationData DecodeActivationCode(string activationCode)
        {
            ActivationData data = new ActivationData() { MacAddress = string.Empty, Entropy = string.Empty };
            string code = (activationCode ?? string.Empty).Trim();
            if (code.Length != CODE_LENGTH * 2)
            {
                return data;
            }

            byte[] bytes = new byte[CODE_LENGTH];
            for (int i = 0; i < CODE_LENGTH; i++)
            {
                if (!byte.TryParse(code.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return data;
                }
            }

            using (MD5 md5 = MD5.Create())
            {
                byte[] check = md5.ComputeHash(bytes, 0, MAC_LENGTH + ENTROPY_LENGTH);
                if (check[0] != bytes[CODE_LENGTH - 2] || check[1] != bytes[CODE_LENGTH - 1])
                {
                    return data;
                }
            }

            data.MacAddress = BitConverter.ToString(bytes, 0, MAC_LENGTH).ToLowerInvariant();
            data.Entropy = BitConverter.ToString(bytes, MAC_LENGTH, ENTROPY_LENGTH).Replace("-", string.Empty).ToLowerInvariant();
            return data;
        }

        // Puts the card the wizard activated (the one SettingDataManager holds) into the settings and the registry,
        // in place of an earlier activation of the same card, and saves the settings.
        public static Card SaveActivatedCard(ConfigDataHelper configDataHelper)
        {
            Card card = SettingDataManager.Instance.Card;
            foreach (MobiCardData data in ConfigDataManager.Instance.MobiCardList)
            {
                if (data.MacAddress == card.MacAddress)
                {
                    ConfigDataManager.Instance.DeactivateMobiCard(data);
                }
            }
            configDataHelper.ConfigData.Cards.RemoveAll(item => item.MacAddress == card.MacAddress);
            configDataHelper.ConfigData.Cards.Add(card);
            configDataHelper.SaveConfigData();
            ConfigDataManager.Instance.ActivateMobiCard(new MobiCardData(card));
            return card;
        }
    }
}
