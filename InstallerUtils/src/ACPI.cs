/*
 * Maps the ACPI element of the VirtualBox settings, keeping its enabled attribute as raw text.
 */
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.InstallerUtils
{
    [XmlRoot(ElementName = "ACPI", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class ACPI
    {
        [XmlAttribute(AttributeName = "enabled")]
        public string Enabled { get; set; }
    }
}
