/*
 * Maps the DisabledModes element of a network adapter, the settings of the attachment modes not
 * in use; it holds a NAT element of its own.
 */
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "DisabledModes", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class DisabledModes
    {
        [XmlElement(ElementName = "NAT", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public NAT NAT { get; set; }
    }
}
