/*
 * Maps one HardDisk element. Differencing images (snapshots) are nested HardDisk elements and
 * bind to HardDisk1; other children and attributes are kept as raw XML.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "HardDisk", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class HardDisk
    {
        [XmlElement(ElementName = "HardDisk", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public List<HardDisk> HardDisk1 { get; set; } = new List<HardDisk>();
        [XmlAnyElement]
        public XmlElement[] AnyElements { get; set; }
        [XmlAttribute(AttributeName = "uuid")]
        public string Uuid { get; set; }
        [XmlAttribute(AttributeName = "location")]
        public string Location { get; set; }
        [XmlAttribute(AttributeName = "format")]
        public string Format { get; set; }
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttributes { get; set; }
    }
}
