/*
 * Maps the BootMenu element, keeping its mode attribute as an unparsed string.
 */
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "BootMenu", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class BootMenu
    {
        [XmlAttribute(AttributeName = "mode")]
        public string Mode { get; set; }
    }
}
