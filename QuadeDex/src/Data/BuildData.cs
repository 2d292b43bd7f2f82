/*
 * Plain XML-serializable record of a build's version, path and mode, with root element Build and
 * the parameterless constructor XmlSerializer needs.
 */
using System;
using System.Xml.Serialization;

namespace QuadeDex.Data
{
    [XmlRoot("Build", IsNullable = true)]
    public class BuildData
    {
        public string Version
        {
            get;
            set;
        }
        public string Path
        {
            get;
            set;
        }
        public int Mode{
            get;
            set;
        }
        public BuildData()
        {
        }
    }
}
