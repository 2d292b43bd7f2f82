using System.Collections.Generic;
using System.Xml.Serialization;
using AlnoRexCloud.Setting;

namespace ConfigData
{
    [XmlRoot("Config")]
    public class ConfigData
    {
        public string ApiHost { get; set; }
        public string UpdateHost { get; set; }
        public bool ShowWifiPrompt { get; set; }
        public CloudUserInfo CloudUserInfo { get; set; }
        [XmlArray]
        public List<Card> Cards { get; set; }
        [XmlArray]
        public List<WifiCamera> WifiCameras { get; set; }
        [XmlArray]
        public List<FlashAir> FlashAirs { get; set; }

        public ConfigData()
        {
            this.ApiHost = string.Empty;
            this.UpdateHost = string.Empty;
            this.ShowWifiPrompt = true;
            this.Cards = new List<Card>();
            this.WifiCameras = new List<WifiCamera>();
            this.FlashAirs = new List<FlashAir>();
        }
    }
}
