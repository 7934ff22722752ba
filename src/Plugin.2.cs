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
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Other mods name this GUID for their dependencies; changing it breaks them.
        /// </summary>
        public const string GUID = "bribetro.MoonTiers";
        public const string NAME = "MoonTiers";
        public const string VERSION = "2.0.4";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<string> TierFormat;
        internal static ConfigEntry<bool> ReloadOnRoute;
        internal static ConfigEntry<bool> WriteReferenceFile;
        internal static ConfigEntry<string> LockedMessage, LockedTag;
        internal static ConfigEntry<PurchaseMode> DefaultPurchaseMode;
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
                var overlapping = BepInEx.Bootstrap.Chainloader.PluginInfos.Values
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

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Used as a composite format with the tier as argument 0, so the text must be a valid
            // format string.
            TierFormat = Config.Bind("General", "Tier Format", "{0:0.00}",
                "How the tier is shown where the Hazard Level letter used to be. {0} is the tier number.\n" +
                "Examples: \"{0:0.00}\" -> 6.28 | \"Tier {0:0.00}\" -> Tier 6.28 | \"{0:0.0}\" -> 6.3");
            ReloadOnRoute = Config.Bind("General", "Reload Config On Route", true,
                "Re-read this file every time you route to / land on a moon, so you can tweak values mid-session without restarting.");
            WriteReferenceFile = Config.Bind("General", "Write Reference File", true,
                "Writes BepInEx/config/MoonTiers_Reference.txt listing every enemy name and interior name you can use below (includes modded ones).");
            LockedMessage = Config.Bind("General", "Locked Message", "{0} is locked. Unlock a higher tier to travel here.",
                "Terminal message when someone tries to route to a locked moon. {0} is the moon's name.");
            LockedTag = Config.Bind("General", "Locked Tag", "[LOCKED]",
                "Added after a locked moon's name in the MOONS list. Leave empty to show nothing.");
            DefaultPurchaseMode = Config.Bind("General", "Purchase Mode", PurchaseMode.Vanilla,
                "How paid moons work for every moon whose own Purchase Mode is Default.\n" +
                "Vanilla   = you pay every time you route there (the trip is only 'free' while you're already orbiting it).\n" +
                "Permanent = pay once, then routing there is free for the rest of the run (until you get fired). Saved with your save file.");
            OwnedTag = Config.Bind("General", "Owned Tag", "[OWNED]",
                "Added after a permanently purchased moon's name in the MOONS list. Leave empty to show nothing.");

            // Settings and moon entries are set up before Hooks.ApplyAll, since the hooked methods
            // read them.
            AutoScaling.Bind(Config);
            MoonManager.Init();
            Hooks.ApplyAll();
            Log.LogInfo("MoonTiers 2.0.4 loaded.");
            WarnAboutPriceMods();
        }
    }
}
