/*
 * Reads and writes emulator settings as HKLM registry values with no caching. Every getter opens
 * its key and reads the value named after the property, and every setter creates the key, writes
 * and flushes. RegistryManager is one eagerly built instance. It holds installation values, global
 * Config values and a name-keyed map of InstanceRegistry objects, one per VM in VmList, which use
 * the same Get and Set on that VM's keys. SetAccessPermissions and GrantAllAccessPermission add an
 * Everyone full-control rule to the base key and optionally its subkeys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// The emulator's settings in HKLM\Software\BrilaLix, read and written through at once:
    /// installation facts on the base key, global settings under Config, per VM settings
    /// (mVmKeys) under Guests\&lt;vm&gt;. The value name is the property name.
    /// </summary>
    public class RegistryManager
    {
        /// <summary>
        /// Built when the type is first used, so Instance never returns null.
        /// </summary>
        private static readonly RegistryManager sInstance = new RegistryManager();
        /// <summary>
        /// Null until mVmKeys is first read or ReInit runs; it is replaced as a whole, never edited
        /// in place.
        /// </summary>
        private Dictionary<string, InstanceRegistry> mVmKeysByName;

        public static RegistryManager Instance
        {
            get { return sInstance; }
        }

        /// <summary>
        /// This is a path relative to HKLM; every key path in this class starts with it.
        /// </summary>
        public string BaseKeyPath
        {
            get { return Strings.RegistryBaseKey; }
        }

        private string ConfigPath
        {
            get { return BaseKeyPath + @"\Config"; }
        }

        /// <summary>
        /// The per VM settings, built from VmList at first use or by ReInit.
        /// </summary>
        public Dictionary<string, InstanceRegistry> mVmKeys
        {
            get
            {
                if (mVmKeysByName == null)
                {
                    // The map is built from the registry's VmList on first read only. VMs added to
                    // VmList later are missing until ReInit is called.
                    ReInit(VmList);
                }
                return mVmKeysByName;
            }
        }

        public void ReInit(string[] vmList)
        {
            Dictionary<string, InstanceRegistry> keys = new Dictionary<string, InstanceRegistry>(StringComparer.OrdinalIgnoreCase);
            // A null vmList means "use the registry's VmList". Names compare case-insensitively,
            // so "Android" and "android" collapse into one entry; it keeps the first spelling as
            // key and holds the later one's InstanceRegistry.
            foreach (string vmName in vmList ?? VmList)
            {
                keys[vmName] = new InstanceRegistry(vmName);
            }
            // The map is filled in a local first, so readers of mVmKeys never see a partial one.
            mVmKeysByName = keys;
            Logger.Info("RegistryManager: VM keys for {0}", string.Join(",", keys.Keys));
        }

        /* Installation facts, values of the base key itself */
        public string InstallDir { get => Get(BaseKeyPath, ""); set => Set(BaseKeyPath, value); }
        /// <summary>
        /// These values sit on the base key itself. For example, DataDir reads the value "DataDir"
        /// there and gives "" when it is absent.
        /// </summary>
        public string DataDir { get => Get(BaseKeyPath, ""); set => Set(BaseKeyPath, value); }
        public string UserDefinedDir { get => Get(BaseKeyPath, ""); set => Set(BaseKeyPath, value); }
        public string LogDir { get => Get(BaseKeyPath, ""); set => Set(BaseKeyPath, value); }
        public string InstallPlatform { get => Get(BaseKeyPath, ""); set => Set(BaseKeyPath, value); }
        public string Version { get => Get(BaseKeyPath, ""); set => Set(BaseKeyPath, value); }
        /// <summary>
        /// Version parts are DWORDs. A REG_SZ such as "7" is converted by Get, and text that is not
        /// a number reads as 0.
        /// </summary>
        public int VersionMajor { get => Get(BaseKeyPath, 0); set => Set(BaseKeyPath, value); }
        public int VersionMinor { get => Get(BaseKeyPath, 0); set => Set(BaseKeyPath, value); }
        public int VersionPatch { get => Get(BaseKeyPath, 0); set => Set(BaseKeyPath, value); }
        public int VersionBuild { get => Get(BaseKeyPath, 0); set => Set(BaseKeyPath, value); }
        public string UserGuid { get => Get(BaseKeyPath, ""); set => Set(BaseKeyPath, value); }
        public string Oem { get => Get(BaseKeyPath, ""); set => Set(BaseKeyPath, value); }
        public string CampaignName { get => Get(BaseKeyPath, ""); set => Set(BaseKeyPath, value); }

        /* Global settings, under Config */
        public string[] VmList { get => Get(ConfigPath, new string[] { "Android" }); set => Set(ConfigPath, value); }
        /// <summary>
        /// The explicit name overrides CallerMemberName, so this property is stored as the value
        /// SYSTEM_GUID rather than SystemGuid.
        /// </summary>
        public string SystemGuid { get => Get(ConfigPath, "", "SYSTEM_GUID"); set => Set(ConfigPath, value, "SYSTEM_GUID"); }
        /// <summary>
        /// An absent value reads as true. Bools are DWORDs and any nonzero value is true; a REG_SZ
        /// "true" fails ToInt32 and falls back to true as well.
        /// </summary>
        public bool IsIncludeMachineGUID { get => Get(ConfigPath, true); set => Set(ConfigPath, value); }
        public bool IsUpgrade { get => Get(ConfigPath, false); set => Set(ConfigPath, value); }
        public string Host { get => Get(ConfigPath, ""); set => Set(ConfigPath, value); }
        public string Host2 { get => Get(ConfigPath, ""); set => Set(ConfigPath, value); }
        public int TroubleshooterDuration { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        public int TroubleshooterFrequency { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        public int SystemInfoStats2 { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        public int SystemStats { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        public int GlLegacyTransportConfig { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        public int GlPlusTransportConfig { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        public int SendBotsCheckStats { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        public string CurrentEngine { get => Get(ConfigPath, ""); set => Set(ConfigPath, value); }
        public string EnginePreference { get => Get(ConfigPath, ""); set => Set(ConfigPath, value); }
        public int IsTimelineStatsEnabled { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        /// <summary>
        /// Features and FeaturesHigh are the low and high halves of the feature mask. A DWORD with
        /// its top bit set comes back as a negative int, and Features.IsFeatureEnabled casts it
        /// through uint to recover the bits.
        /// </summary>
        public int Features { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        public int FeaturesHigh { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        public int LogRotatorBacklogCount { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        public int LogRotatorMaxSize { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        public int LogRotatorInterval { get => Get(ConfigPath, 0); set => Set(ConfigPath, value); }
        /// <summary>
        /// Read as a REG_MULTI_SZ. A REG_SZ here cannot be converted to string[], so the empty
        /// default is returned.
        /// </summary>
        public string[] LogRotatorRules { get => Get(ConfigPath, new string[0]); set => Set(ConfigPath, value); }
        public string UpdaterManifestUrl { get => Get(ConfigPath, ""); set => Set(ConfigPath, value); }
        public string RegisteredEmail { get => Get(ConfigPath, ""); set => Set(ConfigPath, value); }
        public string Token { get => Get(ConfigPath, ""); set => Set(ConfigPath, value); }
        /// <summary>
        /// Written as DWORD 1 or 0 by Set. BSData.BackUpUserInfo saves this with RegisteredEmail
        /// and Token as "Name value" lines.
        /// </summary>
        public bool IsPremium { get => Get(ConfigPath, false); set => Set(ConfigPath, value); }
        public string WelcomePageUrl { get => Get(ConfigPath, ""); set => Set(ConfigPath, value); }

        /// <summary>
        /// Grants Everyone full control on the base key (inherited by its subkeys); with
        /// isRecursive also explicitly on every subkey, for those that do not inherit.
        /// </summary>
        public void SetAccessPermissions(bool isRecursive)
        {
            // The base key is created if absent. Failures are logged and never reach the caller.
            Logger.Info("SetAccessPermissions on HKLM\\{0}, recursive: {1}", BaseKeyPath, isRecursive);
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(BaseKeyPath))
                {
                    GrantTree(key, isRecursive);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("SetAccessPermissions failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when this key and every key below it were granted. The first failure
        /// stops the walk, leaving its later siblings untouched. With isRecursive false it grants
        /// only this key and returns false, a result SetAccessPermissions ignores.
        /// </summary>
        private static bool GrantTree(RegistryKey key, bool isRecursive)
        {
            if (!GrantAllAccessPermission(key) || !isRecursive)
            {
                return false;
            }
            foreach (string name in key.GetSubKeyNames())
            {
                // Subkeys open read-only; when changing their ACL is refused,
                // GrantAllAccessPermission reopens them with ChangePermissions rights.
                using (RegistryKey subKey = key.OpenSubKey(name))
                {
                    if (subKey != null && !GrantTree(subKey, true))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Adds an inheritable Everyone (S-1-1-0) full control rule to the key. Logs and returns
        /// false where the platform refuses ACLs; never throws.
        /// </summary>
        public static bool GrantAllAccessPermission(RegistryKey key)
        {
            // A null key is not rejected up front: AddEveryoneFullControl throws, and the outer
            // catch turns that into false.
            string name = key == null ? "(null)" : key.Name;
            try
            {
                try
                {
                    AddEveryoneFullControl(key);
                }
                catch (UnauthorizedAccessException)
                {
                    // A key opened for writing lacks WRITE_DAC: reopen the HKLM key for ChangePermissions.
                    string hklm = Registry.LocalMachine.Name + @"\";
                    // key.Name carries the hive prefix, so it is stripped to get a path OpenSubKey
                    // accepts. For example, "HKEY_LOCAL_MACHINE\Software\X" becomes "Software\X".
                    using (RegistryKey dacKey = Registry.LocalMachine.OpenSubKey(name.Substring(hklm.Length),
                        RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ChangePermissions | RegistryRights.ReadPermissions))
                    {
                        // If the key was deleted meanwhile, OpenSubKey returns null, the call
                        // throws, and the outer catch reports false.
                        AddEveryoneFullControl(dacKey);
                    }
                }
                Logger.Info("Granted Everyone full control on {0}", name);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not grant Everyone full control on {0}: {1}: {2}", name, ex.GetType().Name, ex.Message);
                return false;
            }
        }

        private static void AddEveryoneFullControl(RegistryKey key)
        {
            RegistrySecurity security = key.GetAccessControl();
            // The rule is added to the existing ones rather than replacing them. ContainerInherit
            // with ObjectInherit and no propagation limits lets subkeys that inherit receive it
            // too.
            security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier("S-1-1-0"), RegistryRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            // The whole modified security descriptor is written back in one call.
            key.SetAccessControl(security);
        }

        /// <summary>
        /// Reads value `name` of HKLM\path; def when the key or value is absent or of another type.
        /// Bools are DWORDs 0/1.
        /// </summary>
        internal static T Get<T>(string path, T def, [CallerMemberName] string name = null)
        {
            // Opened read-only, and a missing key gives def. Exceptions from opening the key
            // itself are not caught here.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                object data = key == null ? null : key.GetValue(name);
                try
                {
                    if (data == null)
                    {
                        return def;
                    }
                    if (typeof(T) == typeof(bool))
                    {
                        // Bools are read as a number, so DWORD 1 gives true and 0 gives false. A
                        // REG_SZ "5" also gives true.
                        return (T)(object)(Convert.ToInt32(data, CultureInfo.InvariantCulture) != 0);
                    }
                    // Values already of type T are returned directly; otherwise they are
                    // converted. For example, DWORD 5 read as string gives "5", and REG_SZ "12"
                    // read as int gives 12.
                    return data is T ? (T)data : (T)Convert.ChangeType(data, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
                {
                    // Only failed conversions become the default. For example, REG_SZ "abc" read
                    // as int, or a REG_SZ read as string[], lands here.
                    Logger.Error("Registry value {0}\\{1} has an unexpected type: {2}", path, name, ex.Message);
                    return def;
                }
            }
        }

        /// <summary>
        /// Creates HKLM\path and writes value `name`: int and bool as DWORD, string[] as
        /// multi-string, string as REG_SZ.
        /// </summary>
        internal static void Set<T>(string path, T value, [CallerMemberName] string name = null)
        {
            // Creates any missing keys along the path and opens the last one writable.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                // SetValue would store a bool as the text "True" in a REG_SZ. Converting it to 1
                // or 0 makes it a DWORD that Get's ToInt32 can read back.
                object data = value is bool flag ? (flag ? 1 : 0) : (object)value;
                // SetValue rejects null, so a null string is stored as "" and a null string[] as
                // an empty multi-string. An int or string[] value keeps the DWORD or multi-string
                // kind SetValue picks for it.
                key.SetValue(name, data ?? (typeof(T) == typeof(string[]) ? (object)new string[0] : string.Empty));
                // Each setter forces the write to disk before returning, so a batch of assignments
                // costs one flush each.
                key.Flush();
            }
        }
    }

    /// <summary>
    /// The settings of one VM: HKLM\Software\BrilaLix\Guests\&lt;vm&gt;\Config, and FrameBuffer\0
    /// for the frame-buffer values.
    /// </summary>
    public class InstanceRegistry
    {
        private readonly string mConfig;
        private readonly string mFrameBuffer;

        /// <summary>
        /// No registry access happens here; keys are touched only when a property is read or
        /// written.
        /// </summary>
        public InstanceRegistry(string vmName)
        {
            VmName = vmName;
            // vmName is used verbatim, so "Android" maps to <base>\Guests\Android\Config.
            mConfig = Strings.RegistryBaseKey + @"\Guests\" + vmName + @"\Config";
            mFrameBuffer = Strings.RegistryBaseKey + @"\Guests\" + vmName + @"\FrameBuffer\0";
        }

        public string VmName { get; private set; }

        /* Frame buffer */
        public int GuestWidth { get => RegistryManager.Get(mFrameBuffer, 0); set => RegistryManager.Set(mFrameBuffer, value); }
        /// <summary>
        /// Frame-buffer values live under FrameBuffer\0, not Config, and read as 0 when absent.
        /// </summary>
        public int GuestHeight { get => RegistryManager.Get(mFrameBuffer, 0); set => RegistryManager.Set(mFrameBuffer, value); }
        public int WindowWidth { get => RegistryManager.Get(mFrameBuffer, 0); set => RegistryManager.Set(mFrameBuffer, value); }
        public int WindowHeight { get => RegistryManager.Get(mFrameBuffer, 0); set => RegistryManager.Set(mFrameBuffer, value); }
        public int Depth { get => RegistryManager.Get(mFrameBuffer, 0); set => RegistryManager.Set(mFrameBuffer, value); }
        public int HideBootProgress { get => RegistryManager.Get(mFrameBuffer, 0); set => RegistryManager.Set(mFrameBuffer, value); }

        /* Config */
        public string BootParameters { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        /// <summary>
        /// Memory and the other Config values are read afresh on every access. BSData splits
        /// BootParameters on spaces into Name=Value entries to pick out its codes.
        /// </summary>
        public int Memory { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        /// <summary>
        /// An absent value reads as 2 here, unlike most ints, which default to 0.
        /// </summary>
        public int VCPUs { get => RegistryManager.Get(mConfig, 2); set => RegistryManager.Set(mConfig, value); }
        public string Kernel { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string Initrd { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public int DisableRobustness { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public string VirtType { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string Title { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string DisplayName { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string Locale { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string BlockDevice0Name { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string BlockDevice0Path { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string BlockDevice1Name { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string BlockDevice1Path { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string BlockDevice2Name { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string BlockDevice2Path { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string BlockDevice3Name { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string BlockDevice3Path { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string BlockDevice4Name { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string BlockDevice4Path { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        /// <summary>
        /// The default of -1 lets callers tell "never set" apart from a stored 0.
        /// </summary>
        public int GlRenderMode { get => RegistryManager.Get(mConfig, -1); set => RegistryManager.Set(mConfig, value); }
        public int GlMode { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int Camera { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int ConfigSynced { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int HScroll { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int GpsMode { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int FileSystem { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int StopZygoteOnClose { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int FenceSyncType { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int FrontendNoClose { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int GpsSource { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        /// <summary>
        /// Latitude and longitude are kept as text; no numeric parsing happens here.
        /// </summary>
        public string GpsLatitude { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string GpsLongitude { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public int GlPort { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int HostSensorPort { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int SoftControlBarHeightLandscape { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int SoftControlBarHeightPortrait { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int GrabKeyboard { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int DisableDWM { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int DisablePcIme { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int EnableBSTVC { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int GlHotAttach { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int ForceVMLegacyMode { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int FrontendServerPort { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int AgentServerPort { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int BstAndroidPort { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int TriggerMemoryTrimThreshold { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int TriggerMemoryTrimTimerInterval { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int UserConfigEnable { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int UserConfigHeight { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int UserConfigWidth { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int WindowConfigId { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int UpdatedVersion { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        /// <summary>
        /// Stored as a multi-string, one rule per entry, with an empty array when absent.
        /// </summary>
        public string[] NetworkInboundRules { get => RegistryManager.Get(mConfig, new string[0]); set => RegistryManager.Set(mConfig, value); }
        public int NetworkRedirectTcp5555 { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int NetworkRedirectTcp6666 { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int NetworkRedirectTcp7777 { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int NetworkRedirectTcp9999 { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public int NetworkRedirectUdp12000 { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        /// <summary>
        /// Each shared folder is three independent values (Name, Path, Writable), indexed 0 to 5.
        /// Nothing here keeps the three of one index consistent.
        /// </summary>
        public string SharedFolder0Name { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string SharedFolder0Path { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public int SharedFolder0Writable { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public string SharedFolder1Name { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string SharedFolder1Path { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public int SharedFolder1Writable { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public string SharedFolder2Name { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string SharedFolder2Path { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public int SharedFolder2Writable { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public string SharedFolder3Name { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string SharedFolder3Path { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public int SharedFolder3Writable { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public string SharedFolder4Name { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string SharedFolder4Path { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public int SharedFolder4Writable { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
        public string SharedFolder5Name { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public string SharedFolder5Path { get => RegistryManager.Get(mConfig, ""); set => RegistryManager.Set(mConfig, value); }
        public int SharedFolder5Writable { get => RegistryManager.Get(mConfig, 0); set => RegistryManager.Set(mConfig, value); }
    }
}
