namespace BrilaLix.hyperDroid.Common
{
    /// <summary>Which engine is running, kept in the registry as its name.</summary>
    public enum EngineState
    {
        NotRunning,
        Legacy,
        Plus
    }

    /// <summary>Where the guest's GPS location comes from.</summary>
    public enum GpsSourceTypes
    {
        Desktop,
        Manual
    }

    /// <summary>How the legacy engine carries GL traffic.</summary>
    public enum GlLegacyTransportConfigType
    {
        Pipe,
        HostMemory
    }

    /// <summary>How the Plus engine carries GL buffers.</summary>
    public enum GlPlusTransportConfigType
    {
        HostMemory,
        AHardwareBufferPreferred
    }
}
