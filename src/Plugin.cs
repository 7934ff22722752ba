/*
 * Plugin entry point for BepInEx. Awake stores the instance and logger in static fields, binds the
 * general settings into the main config, and then hands over to auto scaling, the moon config and
 * the hooks, in that order. The settings sit in public static ConfigEntry fields, so MoonManager
 * and other classes can read them without a reference to the plugin. One startup correction runs
 * before the moon config loads: Hard Ignore is switched back off when vanilla moons aren't
 * managed, because then it has nothing to restore.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace MoonTiers
{
    [BepInDependency("BMX.LobbyCompatibility", BepInDependency.DependencyFlags.HardDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
        // General settings and lists, in plain English.
        public static ConfigEntry<bool> ConfigEnabled;
        /// <summary>
        /// Text in letter=number form; its default comes from Defaults.
        /// </summary>
        public static ConfigEntry<string> RiskLevelMap;
        /// <summary>
        /// The global mode; a moon section whose Purchase Mode is Default defers to it.
        /// </summary>
        public static ConfigEntry<PurchaseMode> PurchaseModeSetting;
        public static ConfigEntry<string> SafeAliases;
        public static ConfigEntry<string> UnsafeAliases;
        public static ConfigEntry<string> AllAliases;
        /// <summary>
        /// The composite format that MoonManager.FormatTier passes to string.Format; text it
        /// rejects falls back to two decimals.
        /// </summary>
        public static ConfigEntry<string> TierFormat;
        /// <summary>
        /// Checked at the start of MoonManager.WriteReferenceFile, which returns without writing
        /// when this is false.
        /// </summary>
        public static ConfigEntry<bool> WriteReferenceFile;

        // Auto Scaling.
        public static ConfigEntry<bool> AutoScalingEnabled;
        public static ConfigEntry<string> BaseScrap;
        public static ConfigEntry<string> BasePower;
        public static ConfigEntry<string> BaseSize;
        public static ConfigEntry<string> BasePrice;
        public static ConfigEntry<string> Exponent;
        public static ConfigEntry<string> ScrapValueMin;
        public static ConfigEntry<string> ScrapValueMax;

        // Extra moon info on the terminal route confirm screen.
        public static ConfigEntry<bool> ShowMoonInfo;
        public static ConfigEntry<bool> ShowScrap;
        public static ConfigEntry<bool> ShowValues;
        public static ConfigEntry<bool> ShowInteriors;
        public static ConfigEntry<bool> ShowPower;
        public static ConfigEntry<bool> ShowSize;

        // Compatibility switches.
        public static ConfigEntry<bool> UseOnVanillaMoons;
        /// <summary>
        /// Read by MoonManager.LeftAlone together with UseOnVanillaMoons: a game moon is left alone
        /// when the first is on or the second is off.
        /// </summary>
        public static ConfigEntry<bool> HardIgnoreDefaultMoons;
        /// <summary>
        /// Checked by MoonManager.RefreshAllInOrbit, which calls Reload before registering and
        /// applying when this is true.
        /// </summary>
        public static ConfigEntry<bool> ReloadOnRoute;

        /// <summary>
        /// Set at the start of Awake, before anything that logs.
        /// </summary>
        public static ManualLogSource Log;
        /// <summary>
        /// MoonManager.Reload reads Instance.Config, so this must be set before that call in Awake.
        /// </summary>
        public static Plugin Instance;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // BepInEx saves sections ordered by name, so the letter prefixes keep the groups in A
            // to D order in the file.
            const string general = "A. General";
            // Checked by MoonManager.ApplyTier and Apply; when false, every moon gets its snapshot
            // values and original letter back.
            ConfigEnabled = Config.Bind(general, "Enabled", true,
                "false = MoonTiers does nothing at all (no size/scrap/power/price changes, no hazard letters, original terminal menu).\nHost setting: a connected player always sees the host's value.");
            RiskLevelMap = Config.Bind(general, "Hazard Level Letters", Defaults.DefaultRiskMapText,
                "How each Hazard Level letter is worth, for Auto Scaling.\nFormat: letter=number, comma-separated. S is the highest.\nSAFE is the zeropoint moon.");
            // Default Vanilla means every route is paid unless a moon section overrides it.
            PurchaseModeSetting = Config.Bind(general, "Purchase Mode", PurchaseMode.Vanilla,
                "How moon routing is paid for (a moon section's \"Purchase Mode\" can override this per moon).\n\nVanilla = pay every time you route there.\nPermanent = pay once, route there for free for the rest of the run. Per moon, per save.\nFree = always free. Use this if you want route confirm off. Per moon only.\n\nPermanent sharing (everyone pays once) is on the roadmap.");
            SafeAliases = Config.Bind(general, "Safe Moon Names", Defaults.DefaultSafeAliases,
                "The Safe moon can be routed to with these names (commas). SAFE also matches any moon whose Hazard Level letter is SAFE.");
            UnsafeAliases = Config.Bind(general, "Unsafe Moon Names", Defaults.DefaultUnsafeAliases,
                "Names that route to every hazardous moon (anything that isn't SAFE). Comma-separated.");
            AllAliases = Config.Bind(general, "All Moon Names", Defaults.DefaultAllAliases,
                "Names that route to every moon. Comma-separated.");
            TierFormat = Config.Bind(general, "Hazard Level Format", Defaults.DefaultTierFormat,
                "How a moon's Tier number is written in the Hazard Level slot. Composite .NET format text, {0} being the Tier: \"{0:0.00}\" = 6.28. Per-moon override: Tier Format.");
            WriteReferenceFile = Config.Bind(general, "Write Reference File", true,
                "Writes MoonTiers_Reference.txt in the BepInEx config folder every launch, listing every interior, enemy and scrap item you can name in the moon files. Safe to delete.");

            const string scaling = "B. Auto Scaling";
            // Off by default, so moon values come only from what is written in each section.
            AutoScalingEnabled = Config.Bind(scaling, "Auto Scaling", false,
                "When on, a moon's scrap/power/size/price are worked out from its Tier number and applied every time a save loads.\nWhen off, moons keep whatever you write in their files.");
            BaseScrap = Config.Bind(scaling, "1. Scrap", Defaults.DefaultBaseScrap,
                "AVERAGE number of scrap pieces on the given moon. Applies every time a save loads (per moon).\n\nYou can write simple math, too!  There is a handy calculator main page in the GitHub, Nexus page and Thunderstore page.\n- One number = average pieces\n- A range like 25-40 (number of pieces)\n- A % range like 100-200% (of vanilla scrap)\nMath is allowed, like 25+5. Separate moons with commas; the last value is used for any moon named afterwards.");
            BasePower = Config.Bind(scaling, "2. Power", Defaults.DefaultBasePower,
                "The total MAX POWER cost of enemies that can spawn for a given moon. Applies every time a save loads (per moon).\n\nYou can write simple math, too!\n- One number = average total level difficulty\n- A range like 25-40\n- A % range like 100-200% (of prior level/vanilla enemy difficulty values)\nMath is allowed, like 25+5. Separate moons with commas; the last value is used for any moon named afterwards.");
            BaseSize = Config.Bind(scaling, "3. Size", Defaults.DefaultBaseSize,
                "Interior map size (1.0 = vanilla size). Applies every time a save loads (per moon).\n\nWe care about MAP SIZE, not scrap spread count. Spreading scrap out further might take effort. Size changes allow you to adjust this as desired.\n\nYou can write simple math, too!\n- One number = size multiplier (1.0 = vanilla)\n- A range like 1-2\nMath is allowed, like 0.5+2. Separate moons with commas; the last value is used for any moon named afterwards.");
            // Blank by default; the description tells users that a blank value keeps each moon's
            // own Route Price.
            BasePrice = Config.Bind(scaling, "4. Price", "",
                "MOON PURCHASE/ROUTE PRICE (like a toll to the moon). Applies every time a save loads (per moon, saved back into that moon's file).\nLeave blank (the default) to just keep whatever you write in each moon's Route Price.\n\nOptional formula — AVERAGE toll in credits, without the B. Exponent:\n- 100   (every unscaled moon costs about 100 credits)\n- 5-10  (every moon at about 5-10 credits)\n- A % range like 100-200% (of real vanilla prices)\nMath is allowed, like 10%+5 (what???). Separate moons with commas; the last value is used for any moon named afterwards.");
            Exponent = Config.Bind(scaling, "5. Exponent", Defaults.DefaultExponent,
                "Strength of the non-linear (Tier-based) scaling. Applies every time a save loads.\nAt 1.6, S-tier moons are noticeably larger, have more power, and cost noticeably more than F-tier moons, scaling upwards on a curve.\n\nHigher Exponent = massive gap between higher tier moons = power creep.");
            // Blank by default, as is the maximum below; both are per-moon texts.
            ScrapValueMin = Config.Bind(scaling, "6. Scrap Value Min", "",
                "OPTIONAL: every piece of scrap must spawn at least this many credits in value. Applies every time a save loads (per moon).\n\nBlank (default): scrap halts when total value of all scrap appears. This suddenly stops spawning in specfic scrap value saves (see vanilla minValue/maxValue standards of items).\n- Example: It chooses to stop spawning scrap worth 9 credits to force spawn a scrap worth 10 credits. However sometimes, it's better to spawn a scrap worth 12 credits. This rubberbanding does not occur with this option unticked.\n\n- ANY kind of rounding or clean filtering will inadvertantly create that rubberbanding issue as a result of overshooting the target amount by too much.\nYou can write simple math, too! Separate moons with commas; the last value is used for any moon named afterwards.\nThe lowest moons produce some very cheap, low-value scrap!");
            ScrapValueMax = Config.Bind(scaling, "7. Scrap Value Max", "",
                "OPTIONAL: every piece of scrap must spawn at least this many credits in value. Applies every time a save loads (per moon).\n\nWhat this basically does is determines when the scrap vault is closed. May prevent more scrap of certain values appearing after a specified point.\n\n- Blank (default): scrap is removed to not exceed this cap.\nYou can write simple math, too! Separate moons with commas; the last value is used for any moon named afterwards.");

            const string info = "C. Terminal Display";
            // On by default; the Show options below choose what the ROUTING TO line includes.
            ShowMoonInfo = Config.Bind(info, "Show Moon Info While Routing", true,
                "Shows a ROUTING TO line on the terminal route confirm screen before you confirm a route.\nHost setting: the whole server sees the same thing.");
            ShowScrap = Config.Bind(info, "Show Scrap", true, "Add the scrap count to the ROUTING TO line.");
            ShowValues = Config.Bind(info, "Show Values", true, "Add the scrap value range to the ROUTING TO line.");
            ShowInteriors = Config.Bind(info, "Show Interiors", true, "Add the interior names and how often each one is picked.");
            ShowPower = Config.Bind(info, "Show Power", true, "Add the total enemy power (inside / outside / daytime).");
            ShowSize = Config.Bind(info, "Show Size", false, "Add the interior size multiplier.");

            const string extra = "D. Extra";
            // Off by default. With this off, MoonManager.LeftAlone leaves the game's own moons
            // out, so they get no section and keep their values.
            UseOnVanillaMoons = Config.Bind(extra, "Use MoonTiers On Vanilla Moons", false,
                "OPTIONAL, default off: false = this mod never touches the game's own original\nmoons (Experimentation, Assurance, Vow, March, Adamance, Gloom, Liquidation, Dine,\nOffense, Rend, Titan) — they keep their normal hazard letter, size, scrap and\nprice, and don't eat a MoonTiers.Moons.cfg section.\ntrue = treat those vanilla moons like any other moon, fully controlled by the\nconfig file (a section is created for each) and counted by Auto Scaling.\nHost setting: a connected player always sees the host's value.");
            HardIgnoreDefaultMoons = Config.Bind(extra, "Hard Ignore",
                false,
                "OPTIONAL: use this to finally remove a mod as a dependency, which only works when the mod is not in use.\n\n- If Use MoonTiers On Vanilla Moons is on (MoonTiers is managing this moon), turning this ON will:\nRestore the moon’s original vanilla values (risk level, scrap, size, route price, etc.) and stop MoonTiers from applying any future changes.\n\n- If Use MoonTiers On Vanilla Moons is off (moon already uses normal vanilla behavior)\nVanilla is restored automatically, and the setting will revert to off with a message explaining why.\n\nThis option is fully locked to HOST ONLY.\nIf you encounter this value is on, it requires host confirm before the reset can occur.");
            // On by default; read by MoonManager.RefreshAllInOrbit.
            ReloadOnRoute = Config.Bind(extra, "Reload Config When Routing", true,
                "true = the host reloads MoonTiers.Moons.cfg from disk and reapplies everything every time a route confirm window opens, so edits take effect without waiting for the next save load. Takes effect with a one-screen delay (the game asks while the ship is parked above the planet and applies destinations a screen later). Only other moons reload; the one you are at keeps the values it arrived with.");

            // Hard Ignore only restores vanilla moons that MoonTiers is used on.
            if (HardIgnoreDefaultMoons.Value && !UseOnVanillaMoons.Value)
            {
                // Setting Value goes through the config entry, so code that reads the flag later
                // sees false. With the flag off and vanilla moons unmanaged, LeftAlone still
                // leaves those moons alone.
                HardIgnoreDefaultMoons.Value = false;
                Log.LogInfo("Hard Ignore set back to false: Use MoonTiers On Vanilla Moons is off, so the vanilla moons already keep their own values.");
            }

            // These three are bound under "General", a section separate from "A. General".
            LockedMessage = Config.Bind("General", "Locked Message", "{0} is locked. Unlock a higher tier to travel here.",
                "Terminal message when someone tries to route to a locked moon. {0} is the moon's name.");
            LockedTag = Config.Bind("General", "Locked Tag", "[LOCKED]",
                "Added after a locked moon's name in the MOONS list. Leave empty to show nothing.");
            OwnedTag = Config.Bind("General", "Owned Tag", "[OWNED]",
                "Added after a permanently purchased moon's name in the MOONS list. Leave empty to show nothing.");

            // Auto scaling binds its settings before the moon config exists. MoonManager.Init must
            // come before Reload, because Reload rereads MoonConfig as well as the main config
            // bound above.
            AutoScaling.Bind(Config);
            MoonManager.Init();
            MoonManager.Reload();

            // Runs only after every setting and the moon config are loaded.
            Hooks.ApplyAll();
            Log.LogInfo($"{NAME} {VERSION} loaded.");
            WarnAboutPriceMods();
        }
    }
}
