/*
 * Maps one boot Order element; position and device stay unparsed strings.
 */
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "Order", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Order
    {
        [XmlAttribute(AttributeName = "position")]
        public string Position { get; set; }
        [XmlAttribute(AttributeName = "device")]
        public string Device { get; set; }
    }
}
