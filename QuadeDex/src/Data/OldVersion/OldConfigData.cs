/*
 * XML model of the earlier settings format: a Config root with a version attribute, a received
 * counter and a list of cards, each with its keys, transfer settings and Media entries.
 * XmlSerializer builds these objects through their parameterless constructors, so the values those
 * constructors set remain for any element the file omits.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuadeDex.Data.OldVersion
{
    [XmlRoot("Config", IsNullable = true)]
    public class ConfigData
    {
        [XmlAttribute]
        public string version { get; set; }
        public string ApiHost { get; set; }

        public bool ShowThumbnailPreview { get; set; }
        public MIB MIB { get; set; }
        [XmlArray]
        public List<Card> Cards { get; set; }
        /// <summary>
        /// Defaults for a fresh config: version 2.0, thumbnail preview on, and an empty MIB and
        /// card list so neither is null after construction.
        /// </summary>
        public ConfigData()
        {
            this.version = "2.0";
            this.ApiHost = "XapiX.cardservice.example";

            this.ShowThumbnailPreview = true;
            this.MIB = new MIB();
            this.Cards = new List<Card>();
        }
    }
    public class MIB
    {
        public int ReceivedCounter { get; set; }
        public MIB()
        {
            this.ReceivedCounter = 0;
        }
    }
    public class Card
    {
        [XmlAttribute]
        public string MacAddress { get; set; }
        public string UploadKey { get; set; }
        public string DownsyncKey { get; set; }
        public int TransferMode { get; set; }
        public long TransferModeTimestamp { get; set; }

        [XmlArray]
        public List<Media> MediaTypes { get; set; }

        /// <summary>
        /// Gives MediaTypes an empty list and DownsyncKey an empty string rather than null.
        /// </summary>
        public Card()
        {
            this.UploadKey = "00000000000000000000000000000000";
            this.MacAddress = "00-18-56-61-d2-65";
            this.TransferMode = 34;
            this.MediaTypes = new List<Media>();
            this.DownsyncKey = string.Empty;
        }
    }
    public class Media
    {
        [XmlAttribute]
        public string Type { get; set; }
        public string Folder { get; set; }
        public int AddDate { get; set; }
        public int DateType { get; set; }
        public string CustomDateFormat { get; set; }
        /// <summary>
        /// DateType defaults to 1 and CustomDateFormat to empty, while Type, Folder and AddDate
        /// keep their type defaults.
        /// </summary>
        public Media()
        {
            this.DateType = 1;
            this.CustomDateFormat = string.Empty;
        }
    }
}
