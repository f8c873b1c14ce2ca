/*
 * XML-serializable wrapper for a machine registry element; its repeated MachineEntry child
 * elements deserialize into a list of MachineEntry records in the same namespace.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BrilaLix.hyperDroid.Installer
{
	[XmlRoot(ElementName = "MachineRegistry", Namespace="http://www.innotek.de/VirtualBox-settings")]
	public class MachineRegistry
	{
		[XmlElement(ElementName = "MachineEntry", Namespace="http://www.innotek.de/VirtualBox-settings")]                                                                                    
		public List<MachineEntry> MachineEntry { get; set; }
	}
}
