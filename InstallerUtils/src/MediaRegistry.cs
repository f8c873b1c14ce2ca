/*
 * Maps the MediaRegistry element of a machine; only its HardDisks list is used.
 */
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "MediaRegistry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class MediaRegistry
    {
        [XmlElement(ElementName = "HardDisks", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public HardDisks HardDisks { get; set; }
    }
}
