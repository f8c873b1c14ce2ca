/*
 * Maps a machine's MediaRegistry element for XML serialization inside the installer. Its HardDisks
 * child binds to the HardDisks class of InstallerUtils, while the DVDImages and FloppyImages
 * children bind only as plain strings of their text.
 */
using System.Xml.Serialization;
using BrilaLix.hyperDroid.InstallerUtils;

namespace BrilaLix.hyperDroid.Installer
{
	[XmlRoot(ElementName = "MediaRegistry", Namespace="http://www.innotek.de/VirtualBox-settings")]
	public class MediaRegistry
	{
		/// <summary>
		/// Null when the settings file has no HardDisks element in this namespace.
		/// </summary>
		[XmlElement(ElementName = "HardDisks", Namespace="http://www.innotek.de/VirtualBox-settings")]
		public HardDisks HardDisks { get; set; }
                                                                                      
		[XmlElement(ElementName = "DVDImages", Namespace="http://www.innotek.de/VirtualBox-settings")]                                                                                    
		public string DVDImages { get; set; }
                                                                                      
		[XmlElement(ElementName = "FloppyImages", Namespace="http://www.innotek.de/VirtualBox-settings")]                                                                                    
		public string FloppyImages { get; set; }
	}
}
