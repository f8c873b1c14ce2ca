/*
 * Maps the Alias element of the VirtualBox settings; its three attributes, including the
 * hyphenated proxy-only and use-same-ports names, bind to string properties unchanged.
 */
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "Alias", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Alias
    {
        [XmlAttribute(AttributeName = "logging")]
        public string Logging { get; set; }
        [XmlAttribute(AttributeName = "proxy-only")]
        public string Proxyonly { get; set; }
        [XmlAttribute(AttributeName = "use-same-ports")]
        public string Usesameports { get; set; }
    }
}
