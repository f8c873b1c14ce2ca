/*
 * Maps the "Global" element of a VirtualBox settings XML document for XmlSerializer, with
 * ExtraData, NetserviceRegistry and USBDeviceFilters held as plain strings and the machine and
 * media registries mapped to their own types.
 */
using System.Xml;
using System.Xml.Serialization;
using BrilaLix.hyperDroid.Common;

namespace BrilaLix.hyperDroid.Installer
{
    /// <summary>
    /// The root and every element carry the same namespace, because XmlSerializer matches elements
    /// only when both name and namespace agree.
    /// </summary>
    [XmlRoot(ElementName = "Global", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Global
    {
        [XmlElement(ElementName = "ExtraData", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public string ExtraData
        {
            get;
            set;
        }
        /// <summary>
        /// Binds to a nested MachineRegistry object.
        /// </summary>
        [XmlElement(ElementName = "MachineRegistry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public MachineRegistry MachineRegistry
        {
            get;
            set;
        }
        [XmlElement(ElementName = "MediaRegistry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public MediaRegistry MediaRegistry
        {
            get;
            set;
        }
        [XmlElement(ElementName = "NetserviceRegistry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public string NetserviceRegistry
        {
            get;
            set;
        }
        [XmlElement(ElementName = "USBDeviceFilters", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public string USBDeviceFilters
        {
            get;
            set;
        }
    }
}
