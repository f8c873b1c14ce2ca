/*
 * Maps the Image element of an attached device: the uuid of the HardDisk it refers to.
 */
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "Image", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Image
    {
        [XmlAttribute(AttributeName = "uuid")]
        public string Uuid { get; set; }
    }
}
