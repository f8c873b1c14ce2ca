/*
 * Maps an AttachedDevice element, the kind of entry InstallVmConfig splices into Android.bstk on a
 * partial upgrade. The Image child binds to the Image class. Port, device, type and the flag
 * attributes stay strings, so a value such as port 5 is not converted.
 */
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "AttachedDevice", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class AttachedDevice
    {
        [XmlElement(ElementName = "Image", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public Image Image { get; set; }
        [XmlAttribute(AttributeName = "passthrough")]
        public string Passthrough { get; set; }
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
        [XmlAttribute(AttributeName = "hotpluggable")]
        public string HotPluggable { get; set; }
        [XmlAttribute(AttributeName = "port")]
        public string Port { get; set; }
        [XmlAttribute(AttributeName = "device")]
        public string Device { get; set; }
    }
}
