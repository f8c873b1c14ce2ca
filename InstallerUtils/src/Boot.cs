/*
 * Maps the Boot element; each repeated Order child is gathered, in document order, into the Order
 * list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "Boot", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Boot
    {
        [XmlElement(ElementName = "Order", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public List<Order> Order { get; set; }
    }
}
