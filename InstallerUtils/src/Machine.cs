/*
 * Maps the Machine element: its uuid, the media registry and the storage controllers that an
 * upgrade rewrites. Every other child (Hardware, ExtraData, ...) and attribute is kept as raw
 * XML, in place between the media registry and the controllers, so a file read and written back
 * loses nothing.
 */
using System.Xml;
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "Machine", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Machine
    {
        [XmlElement(ElementName = "MediaRegistry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public MediaRegistry MediaRegistry { get; set; }
        [XmlAnyElement]
        public XmlElement[] AnyElements { get; set; }
        [XmlElement(ElementName = "StorageControllers", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public StorageControllers StorageControllers { get; set; }
        [XmlAttribute(AttributeName = "uuid")]
        public string Uuid { get; set; }
        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttributes { get; set; }
    }
}
