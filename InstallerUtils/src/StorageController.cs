/*
 * Maps one StorageController element: its attached devices, name and type; other attributes
 * (port count, host cache, ...) and children are kept as raw XML.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "StorageController", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class StorageController
    {
        [XmlElement(ElementName = "AttachedDevice", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public List<AttachedDevice> AttachedDevice { get; set; } = new List<AttachedDevice>();
        [XmlAnyElement]
        public XmlElement[] AnyElements { get; set; }
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttributes { get; set; }
    }
}
