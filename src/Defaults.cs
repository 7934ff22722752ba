/*
 * Holds the text each general setting is bound with: a map from risk labels to numbers (SAFE=0 up
 * to S+++=8), alias names, the tier number format, and the base scrap, power, size and exponent
 * values.
 */
namespace MoonTiers
{
    /// <summary>
    /// Defaults of the general settings that Plugin.cs binds.
    /// </summary>
    internal static class Defaults
    {
        internal const string DefaultRiskMapText = "SAFE=0, D=1, C=2, B=3, A=4, S=5, S+=6, S++=7, S+++=8";
        internal const string DefaultSafeAliases = "Safe";
        internal const string DefaultUnsafeAliases = "Unsafe";
        internal const string DefaultAllAliases = "All";
        internal const string DefaultTierFormat = "{0:0.00}";
        internal const string DefaultBaseScrap = "100%";
        internal const string DefaultBasePower = "100%";
        internal const string DefaultBaseSize = "1.0";
        internal const string DefaultExponent = "1.6";
    }
}
