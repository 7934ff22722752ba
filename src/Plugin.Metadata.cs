using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace MoonTiers
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Other mods name this GUID for their dependencies; changing it breaks them.
        /// </summary>
        public const string GUID = "bribetro.MoonTiers";
        public const string NAME = "MoonTiers";
        public const string VERSION = "2.0.4";

        internal static ConfigEntry<string> LockedMessage, LockedTag;
        internal static ConfigEntry<string> OwnedTag;

        // Other moon price mods also write moon prices, so whichever runs last wins.
        // Prints a warning (never throws) if one of them is loaded.
        static void WarnAboutPriceMods()
        {
            // Any failure is swallowed so this check can never stop loading.
            try
            {
                string[] known = { "LethalMoonUnlocks", "Lethal Moon Unlocks", "Custom Moon Prices",
                                   "MoonsPlus", "Moons Plus" };
                // Matched on the display name, ignoring case, not on GUID; Distinct collapses
                // duplicate names.
                var overlapping = Chainloader.PluginInfos.Values
                    .Select(p => p.Metadata.Name)
                    .Where(n => known.Any(k => string.Equals(n, k, StringComparison.OrdinalIgnoreCase)))
                    .Distinct().ToList();
                if (overlapping.Count > 0)
                    Log.LogWarning("These mods also control moon prices and override MoonTiers' Route Price " +
                                   "(and Hidden/Locked/Purchase Mode): " + string.Join(", ", overlapping) +
                                   ". Set prices in one place only.");
            }
            catch { /* cosmetic check, never let it block loading */ }
        }
    }
}
