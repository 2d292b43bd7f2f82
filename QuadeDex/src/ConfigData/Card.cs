using System.Collections.Generic;
using System.Xml.Serialization;

namespace ConfigData
{
    public class Card
    {
        [XmlAttribute]
        public string MacAddress { get; set; }
        public string UploadKey { get; set; }
        public bool IsMobiPro { get; set; }
        public bool IsAutoConnected { get; set; }
        public bool IsRAWEnable { get; set; }
        public int TimeOutOption { get; set; }
        public ConfigInfo ConfigInfo { get; set; }
        [XmlArray]
        public List<Media> MediaTypes { get; set; }

        public Card()
        {
            this.MacAddress = string.Empty;
            this.UploadKey = "00000000000000000000000000000000";
            this.ConfigInfo = new ConfigInfo();
            this.MediaTypes = new List<Media>();
        }
    }
}
