using System.Collections.Generic;
using System.Xml.Serialization;

namespace ConfigData
{
    public class WifiCamera
    {
        [XmlAttribute]
        public string MacAddress { get; set; }
        public string IPAddress { get; set; }
        public int BrandType { get; set; }
        public int GoProType { get; set; }
        public bool IsAutoConnected { get; set; }
        public bool IsVideoTransfer { get; set; }
        public WifiConfigInfo WifiConfigInfo { get; set; }
        [XmlArray]
        public List<Media> MediaTypes { get; set; }

        public WifiCamera()
        {
            this.MacAddress = string.Empty;
            this.IPAddress = string.Empty;
            this.IsVideoTransfer = true;
            this.WifiConfigInfo = new WifiConfigInfo();
            this.MediaTypes = new List<Media>();
        }
    }
}
