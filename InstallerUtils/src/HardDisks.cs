/*
 * Maps the HardDisks element; its HardDisk children are gathered, in document order, into one
 * list that is never null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "HardDisks", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class HardDisks
    {
        [XmlElement(ElementName = "HardDisk", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public List<HardDisk> HardDisk { get; set; } = new List<HardDisk>();
    }
}
