using HarmonyLib;

namespace MoonTiers
{
    /// <summary>
    /// Compatibility fallback that hands MoonsPlus the override route price when one is set.
    /// </summary>
    internal static class CompatPatches
    {
        static bool warned;

        /// <summary>
        /// Harmony-style parameters: __result holds MoonsPlus's price, replaced only when an
        /// override exists.
        /// </summary>
        static void DarmuhMoonsPlus_GetPrice(object __instance, ref int __result)
        {
            try
            {
                // Reads the instance's "Level" field by name. A negative price means no override.
                int price = TerminalControl.OverridePrice(Traverse.Create(__instance).Field("Level").GetValue<SelectableLevel>());
                if (price >= 0) __result = price;
            }
            catch (System.Exception ex)
            {
                // Only the first failure is logged. Every failure leaves MoonsPlus's own price.
                if (!warned) Plugin.Log.LogWarning("MoonsPlus price compatibility failed: " + ex.Message);
                warned = true;
            }
        }
    }
}
