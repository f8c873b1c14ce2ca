/*
 * Maps the AudioAdapter element of the VirtualBox settings for XmlSerializer; the controller,
 * driver and enabled attributes are kept as unparsed strings.
 */
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "AudioAdapter", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class AudioAdapter
    {
        [XmlAttribute(AttributeName = "controller")]
        public string Controller { get; set; }
        [XmlAttribute(AttributeName = "driver")]
        public string Driver { get; set; }
        [XmlAttribute(AttributeName = "enabled")]
        public string Enabled { get; set; }
    }
}
