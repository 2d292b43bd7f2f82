using System.Xml.Serialization;

namespace ConfigData
{
    public class Media
    {
        [XmlAttribute]
        public string Type { get; set; }
        public string Folder { get; set; }
        public int AddDate { get; set; }

        public Media()
        {
            this.Folder = string.Empty;
        }
    }
}
