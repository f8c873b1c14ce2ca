namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// The 64-bit OEM feature mask, kept in the registry as the Features (low) and FeaturesHigh
    /// (high) DWORDs.
    /// </summary>
    public static class Features
    {
        public static void GetHighLowFeatures(ulong features, out uint high, out uint low)
        {
            high = (uint)(features >> 32);
            low = (uint)(features & 0xFFFFFFFFUL);
        }

        public static bool IsFeatureEnabled(ulong feature)
        {
            ulong features = ((ulong)(uint)RegistryManager.Instance.FeaturesHigh << 32) | (uint)RegistryManager.Instance.Features;
            return feature != 0 && (features & feature) == feature;
        }
    }
}
