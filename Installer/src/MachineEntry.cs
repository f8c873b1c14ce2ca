/*
 * XML-serializable record for one machine entry element, mapping its uuid and src attributes to
 * string properties in a fixed settings namespace.
 */
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.Installer
{
    [XmlRoot(ElementName = "MachineEntry", Namespace="http://www.innotek.de/VirtualBox-settings")]
    public class MachineEntry
    {
        [XmlAttribute(AttributeName = "uuid")]
        public string Uuid { get; set; }

        [XmlAttribute(AttributeName = "src")]
        public string Src { get; set; }
    }
}
