using System.Collections.Generic;
using System.Xml.Serialization;

namespace ConfigData
{
    public class FlashAir
    {
        [XmlAttribute]
        public string MacAddress { get; set; }
        // host[:port] of the card's web server (the address the card gives itself on its own network)
        public string IPAddress { get; set; }
        public int ModelType { get; set; }
        public WifiConfigInfo WifiConfigInfo { get; set; }
        [XmlArray]
        public List<Media> MediaTypes { get; set; }

        public FlashAir()
        {
            this.MacAddress = string.Empty;
            this.IPAddress = "192.168.0.1";
            this.WifiConfigInfo = new WifiConfigInfo();
            this.MediaTypes = new List<Media>();
        }
    }
}
