/*
 * Maps one network Adapter element of the VirtualBox settings for XmlSerializer. The DisabledModes
 * and NAT children bind to their own classes, and every attribute, including slot, MAC address and
 * speed, is held as a raw string, so no parsing or range check happens during deserialization.
 */
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "Adapter", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Adapter
    {
        [XmlElement(ElementName = "DisabledModes", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public DisabledModes DisabledModes { get; set; }
        [XmlElement(ElementName = "NAT", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public NAT NAT { get; set; }
        [XmlAttribute(AttributeName = "slot")]
        public string Slot { get; set; }
        [XmlAttribute(AttributeName = "enabled")]
        public string Enabled { get; set; }
        [XmlAttribute(AttributeName = "MACAddress")]
        public string MACAddress { get; set; }
        [XmlAttribute(AttributeName = "cable")]
        public string Cable { get; set; }
        [XmlAttribute(AttributeName = "speed")]
        public string Speed { get; set; }
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
    }
}
