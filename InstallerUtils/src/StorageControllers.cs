/*
 * Maps the StorageControllers element; the controllers keep their document order, which the
 * upgrade relies on (index 1 holds the data disks).
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "StorageControllers", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class StorageControllers
    {
        [XmlElement(ElementName = "StorageController", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public List<StorageController> StorageController { get; set; } = new List<StorageController>();
    }
}
