/*
 * Root of a VM's .bstk settings file: its version attribute and the one Machine element.
 */
using System.Xml;
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "VirtualBox", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class VirtualBox
    {
        [XmlElement(ElementName = "Machine", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public Machine Machine { get; set; }
        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }
        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttributes { get; set; }
    }
}
