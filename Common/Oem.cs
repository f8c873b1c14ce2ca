/*
 * Serves OEM settings from one lazily created instance. The instance reads Oem.cfg once into a
 * case-insensitive dictionary. Each property looks up its own name through CallerMemberName: Text
 * returns the string as is, Number parses decimal or 0x hex, and Flag accepts 1/0/true/false. Each
 * falls back to the default written in the property. If the file is missing or unreadable, the
 * dictionary stays empty and every property returns its default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// The OEM customisation: Name=Value lines of Oem.cfg in the ProgramData folder (blank lines
    /// and # comments ignored). Every setting has a default for when the file or line is missing.
    /// </summary>
    public class Oem
    {
        private static readonly object sLock = new object();
        private static Oem sInstance;
        private readonly Dictionary<string, string> mValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Oem Instance
        {
            get
            {
                lock (sLock)
                {
                    // Creation happens under the lock, so racing threads share one instance. The
                    // file is read only at that first access; later edits to it are not seen.
                    return sInstance ?? (sInstance = new Oem());
                }
            }
        }

        private Oem()
        {
            string path = Path.Combine(Configs.getProgamDataDir(), "Oem.cfg");
            try
            {
                if (!File.Exists(path))
                {
                    Logger.Info("No {0}, using the default OEM settings", path);
                    return;
                }
                Utils.ReadNameValueLines(path, mValues);
                Logger.Info("Read {0} OEM settings from {1}", mValues.Count, path);
            }
            catch (Exception ex)
            {
                // An exception ends reading early, and whatever entries were already added stay in
                // use.
                Logger.Error("Could not read {0}, using the default OEM settings: {1}", path, ex.Message);
            }
        }

        public string OEM => Text("BrilaLix");
        public string DNSValue => Text("8.8.8.8");
        public string DesktopShortcutFileName => Text("BrilaLix.lnk");
        public string UninstallerExeName => Text(Strings.BrilalixUninstallerExeName);
        public string CustomDPI => Text("");
        public string EnginePreference => Text("");
        /// <summary>
        /// The feature masks are parsed by Number, so a bad or missing entry yields 0.
        /// </summary>
        public ulong WindowsOEMFeatures => Number(0);
        public ulong AndroidFeatureBits => Number(0);
        public ulong AppsOEMFeaturesBits => Number(0);
        /// <summary>
        /// Flags fall back to the default shown when the entry is absent or not one of the accepted
        /// spellings.
        /// </summary>
        public bool IsShowUIDuringInstallationUninstallation => Flag(false);
        public bool IsCreateControlPanelUninstallEntry => Flag(true);
        public bool IsKeepAgentAlive => Flag(true);
        public bool IsRunDirectoryPermissionOnBrilaLixFolder => Flag(true);
        public bool IsRestoreUserInfoFromTemp => Flag(true);
        public bool IsAddMessagingSupport => Flag(false);
        public bool IsInstallationForBGP => Flag(false);
        public bool IsLookForPartnerFile => Flag(false);
        public bool IsPixelParityToBeIgnored => Flag(false);
        public bool IsSendInstallationStats => Flag(false);
        public bool IsStreamWindowEnabled => Flag(false);
        public bool IsTagTextFilePresentForOem => Flag(false);
        public bool IsUseProgramFilesAsInstallDir => Flag(false);

        /// <summary>
        /// Comma-separated shortcut file names; empty by default.
        /// </summary>
        public BindingList<string> DeleteDesktopShortcutFileNames =>
            new BindingList<string>(Text("").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToList());

        /// <summary>
        /// Number and Flag pass their own name argument through, so the lookup uses the calling
        /// property's name rather than "Number" or "Flag".
        /// </summary>
        private string Text(string def, [CallerMemberName] string name = null)
        {
            string value;
            return mValues.TryGetValue(name, out value) ? value : def;
        }

        /// <summary>
        /// Decimal, or hexadecimal with a 0x prefix.
        /// </summary>
        private ulong Number(ulong def, [CallerMemberName] string name = null)
        {
            string text = Text(null, name);
            ulong value;
            bool isHex = text != null && text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            // With NumberStyles.None, signs, spaces and separators fail and the default is used.
            // For example, "0x1F" gives 31 and "31" gives 31, while "-1", " 31", "1,000" or a bare
            // "0x" give def.
            return text != null && ulong.TryParse(isHex ? text.Substring(2) : text,
                isHex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : def;
        }

        private bool Flag(bool def, [CallerMemberName] string name = null)
        {
            string text = Text(null, name);
            // "1" and "0" must match exactly, and true/false in any case. Anything else, such as
            // "yes", returns def.
            if (text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (text == "0" || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return def;
        }
    }
}
