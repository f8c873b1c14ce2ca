/*
 * Maps the NAT element of a network adapter; its Alias child binds to the Alias class.
 */
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "NAT", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class NAT
    {
        [XmlElement(ElementName = "Alias", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public Alias Alias { get; set; }
    }
}
