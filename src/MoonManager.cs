/*
 * Keeps a second BepInEx config file with one section per moon and writes those settings onto the
 * game's SelectableLevel objects. Register takes a snapshot of a level's original values, adds its
 * enemies and scrap to the name lookups, and binds the section's entries with those originals as
 * defaults. Apply parses the entry texts against the lookups and writes the results onto the
 * level. When a moon is disabled, left alone or fails to apply, it uses Restore to copy the
 * snapshot back instead. RegisterAll, RegisterLoadedLevels and RefreshAllInOrbit are the scan
 * entry points; they batch the save and the reference-file write once per scan. Init has to run
 * before anything else here, since every member goes through MoonConfig.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MoonTiers
{
    // The second config file. Every moon gets its own section in it, named after the moon.
    internal static class MoonManager
    {
        /// <summary>
        /// Created by Init; every bind, save and reload in this class goes through it, so calling
        /// any of them before Init throws a NullReferenceException.
        /// </summary>
        internal static ConfigFile MoonConfig;

        /// <summary>
        /// Filled when Register first adds a level to Entries, and kept even after Apply removes
        /// that level's entry, so Restore still has the original values to copy back.
        /// </summary>
        private static readonly Dictionary<SelectableLevel, VanillaSnapshot> Snapshots = new Dictionary<SelectableLevel, VanillaSnapshot>();
        /// <summary>
        /// Levels that currently have a bound section. Register checks this for duplicates;
        /// ApplyAll and ApplyAllTiers loop over a copy of the keys because Apply can remove a key.
        /// </summary>
        internal static readonly Dictionary<SelectableLevel, MoonEntry> Entries = new Dictionary<SelectableLevel, MoonEntry>();
        /// <summary>
        /// Case-insensitive, so a name typed in any letter case finds the enemy. Each enemy goes in
        /// under both its display name and its asset name, and the first enemy to claim a key keeps
        /// it.
        /// </summary>
        private static readonly Dictionary<string, EnemyType> EnemyLookup = new Dictionary<string, EnemyType>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Same rules as EnemyLookup, for scrap items named in Scrap Items.
        /// </summary>
        private static readonly Dictionary<string, Item> ItemLookup = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps the game's dungeon flow asset names to the words written in the config and
        /// reference file. ResolveInterior accepts either form; InteriorDisplayName prefers the
        /// friendly one.
        /// </summary>
        private static readonly Dictionary<string, string> FriendlyInteriorNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Level1Flow", "Facility" },
            { "Level2Flow", "Mansion" },
            { "Level3Flow", "Mineshaft" }
        };

        /// <summary>
        /// True only while Reload rereads both files, so the SettingChanged handler in Init doesn't
        /// write a file back while values are being read in.
        /// </summary>
        private static bool reloading;

        internal static void Init()
        {
            // The second argument asks BepInEx to save the file when it is created, so it exists
            // on disk before any moon is bound.
            MoonConfig = new ConfigFile(Path.Combine(Paths.ConfigPath, "MoonTiers.Moons.cfg"), true);
            // With automatic saving off, changes reach disk only through explicit Save calls: the
            // batch saves in RegisterAll and Register, and the handler below.
            MoonConfig.SaveOnConfigSet = false;
            MoonConfig.SettingChanged += delegate
            {
                // Skips the save while a reload is loading values and while AutoScaling reports
                // itself busy; any other edit is written at once.
                if (reloading || AutoScaling.Busy) return;
                try { MoonConfig.Save(); }
                catch (Exception e) { Plugin.Log.LogWarning("Couldn't save MoonTiers.Moons.cfg: " + e.Message); }
            };
        }

        /// <summary>
        /// Rereads both config files from disk and then re-applies every registered tier, so hand
        /// edits show in the Hazard Level slot. A read error is logged, and tiers are still applied
        /// afterwards.
        /// </summary>
        internal static void Reload()
        {
            try
            {
                reloading = true;
                MoonConfig.Reload();
                // Uses Plugin.Instance, so this can only run once Plugin.Awake has assigned it,
                // which Awake does before its own call to Reload.
                Plugin.Instance.Config.Reload();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't reload config (is there a typo in the file?): " + e.Message);
            }
            finally { reloading = false; }

            ApplyAllTiers();
        }

        // The Hazard Level slot shows the moon's OWN number instead of a letter. A moon whose
        // tier is negative (or whose enabled setting is off) keeps showing the letter the game
        // gave it; every other moon shows its number.
        internal static void ApplyTier(SelectableLevel level)
        {
            // Levels that were never registered, or that Apply removed as left alone, have no
            // entry and are not touched.
            if (level == null || !Entries.TryGetValue(level, out MoonEntry e) || !Snapshots.TryGetValue(level, out VanillaSnapshot snap)) return;
            // Example: Tier 6.28 with format {0:0.00} gives "6.28". Tier -1, a disabled section or
            // the global switch off gives back the letter stored in the snapshot.
            string value = Plugin.ConfigEnabled.Value && e.Enabled.Value && e.Tier.Value >= 0f ? FormatTier(e.Tier.Value) : snap.RiskLevel;
            // Returning early when the text is unchanged avoids a ship screen refresh on every
            // SettingChanged.
            if (level.riskLevel == value) return;
            level.riskLevel = value;
            RefreshShipScreen(level);
        }

        internal static void ApplyAllTiers()
        {
            // Only registered levels are visited; left-alone vanilla moons keep whatever riskLevel
            // they already have.
            foreach (SelectableLevel l in Entries.Keys.ToList()) ApplyTier(l);
        }

        private static void RefreshShipScreen(SelectableLevel level)
        {
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                // The map screen only shows the level the ship is parked at, so any other level,
                // or a round in progress, needs no redraw.
                if (sor == null || sor.currentLevel != level || !sor.inShipPhase) return;
                // Looked up by name through reflection on each call. If the method isn't found, m
                // is null and nothing is invoked.
                MethodInfo m = AccessTools.Method(typeof(StartOfRound), "SetMapScreenInfoToCurrentLevel");
                m?.Invoke(sor, null);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Couldn't refresh the ship screen: " + e.Message); }
        }

        // Gives every moon that has none a section. fresh = the moons that were NOT there on
        // the previous scan, so the user can be told about them. Saves and writes the
        // reference file ONCE per scan instead of once per moon.
        internal static void RegisterAll(IEnumerable<SelectableLevel> levels)
        {
            if (levels == null) return;
            // Left-alone vanilla moons are dropped here, so they never get a section. Distinct
            // drops a level that was passed in twice.
            List<SelectableLevel> list = levels.Where(l => l != null && !LeftAlone(l)).Distinct().ToList();
            // Must be collected before the Register loop below adds to Entries; afterwards every
            // moon would already count as known.
            List<string> fresh = list.Where(l => !Entries.ContainsKey(l)).Select(l => l.PlanetName).ToList();
            if (fresh.Count > 0)
                Plugin.Log.LogInfo($"Moon scan found {list.Count} moon(s); new: {string.Join(", ", fresh)}");
            bool added = false;
            // save: false postpones writing until after the loop. A throw for one level is logged
            // and the others still register; added becomes true if any Register returned true.
            foreach (SelectableLevel l in list) { try { added |= Register(l, save: false); } catch (Exception e) { Plugin.Log.LogError($"Couldn't create a config section for \"{(l != null ? l.PlanetName : "null")}\": {e}"); } }
            // Nothing new was registered, so there is no save, no reference rewrite and no
            // re-apply.
            if (!added) return;

            MoonConfig.Save();
            WriteReferenceFile();
            Plugin.Log.LogInfo($"MoonTiers.Moons.cfg now has {Entries.Values.Select(e => e.Section).Distinct().Count()} moon section(s).");

            if (StartOfRound.Instance != null)
            {
                // In orbit every moon is re-applied. During a round only moons whose name is among
                // the new ones are applied, so the level being played keeps the values it was
                // loaded with.
                if (StartOfRound.Instance.inShipPhase) ApplyAll();
                else { foreach (SelectableLevel l in list.Where(l => fresh.Contains(l.PlanetName))) Apply(l, false); AutoScaling.SaveIfChanged(); }
                TerminalControl.ApplyPrices();
            }
        }

        /// <summary>
        /// Does nothing unless the ship is parked. The optional reload from disk comes before
        /// RegisterAll, so any new section binds against the freshly read file; then everything is
        /// re-applied and terminal prices refreshed.
        /// </summary>
        internal static void RefreshAllInOrbit()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || !sor.inShipPhase) return;
            if (Plugin.ReloadOnRoute.Value) Reload();
            RegisterAll(sor.levels);
            ApplyAll();
            TerminalControl.ApplyPrices();
        }

        // Finds every SelectableLevel the game has loaded anywhere and gives each a section.
        internal static void RegisterLoadedLevels()
        {
            try
            {
                // FindObjectsOfTypeAll also returns loaded assets that are not in any scene, so
                // moons from asset bundles are found before StartOfRound exists. Levels without a
                // planet name are skipped.
                List<SelectableLevel> fromAssets = Resources.FindObjectsOfTypeAll<SelectableLevel>()
                    .Where(l => l != null && !string.IsNullOrWhiteSpace(l.PlanetName)).ToList();
                int before = Entries.Count;
                RegisterAll(fromAssets);
                // The count is taken around RegisterAll, so this logs only the sections that call
                // added.
                if (Entries.Count > before) Plugin.Log.LogInfo($"Added {Entries.Count - before} new moon section(s) to MoonTiers.Moons.cfg.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Moon scan failed, will retry when the ship loads: " + e.Message); }
        }

        /// <summary>
        /// Returns true only when the level had no entry yet. The snapshot has to be taken here,
        /// before Apply ever writes to the level, because Restore and every default below come from
        /// it.
        /// </summary>
        internal static bool Register(SelectableLevel level, bool save = true)
        {
            if (level == null || Entries.ContainsKey(level)) return false;

            VanillaSnapshot snap = TakeSnapshot(level);
            Snapshots[level] = snap;
            // Adding the moon's own enemies and scrap now lets their names from the defaults below
            // resolve later without a full asset scan.
            IndexContent(snap);

            // Also records this level as the owner of the returned name in SectionOwner.
            string section = UniqueSection(level);
            MoonEntry e = new MoonEntry { Section = section };
            List<string> interiorNames = GetInteriorNames();

            // Bind keeps a value already in the file and uses the default given here only for a
            // missing key. So these defaults are the level's original values the first time a moon
            // is seen.
            e.Enabled = MoonConfig.Bind(section, "Enabled", true, "false = this moon uses its normal vanilla/modded values and none of the settings below.");
            e.Tier = MoonConfig.Bind(section, "Tier", DefaultTier(snap.RiskLevel), "YOUR rating of how worth it this moon is, shown in place of the Hazard Level letter (e.g. 6.28).\nIt is never calculated from the settings below; it only changes when you change it. The starting value is just the old letter converted (Safe=0, D=1 ... S+++=8).\n0 shows as 0.00. -1 (any negative number) = show the original text (\"" + snap.RiskLevel + "\") instead.");
            e.MinScrapCount = MoonConfig.Bind(section, "Min Scrap Count", snap.MinScrap, "Fewest pieces of scrap that spawn inside.");
            // The level's maxScrap is an exclusive bound (see Apply), so the file shows one less.
            // Example: minScrap 8, maxScrap 12 shows Max 11, and Apply writes 12 back; minScrap 5,
            // maxScrap 5 shows 5 because of Math.Max.
            e.MaxScrapCount = MoonConfig.Bind(section, "Max Scrap Count", Math.Max(snap.MinScrap, snap.MaxScrap - 1), "Most pieces of scrap that spawn inside (inclusive).");
            e.ScrapValueMultiplier = MoonConfig.Bind(section, "Scrap Value Multiplier", 1f, "Multiplies the value of every piece of scrap on this moon. 1 = normal, 1.5 = +50%, 0.75 = -25%.\nIf Min/Max Total Scrap Value are set (not -1), pieces are filled in to hit that total instead and this is just for reference.");
            e.MinTotalScrapValue = MoonConfig.Bind(section, "Min Total Scrap Value", -1, "Lowest total value of all the scrap on the moon. Individual pieces are rescaled to hit a random total between Min and Max.\n-1 on either Min or Max = vanilla value rolls (no rescaling). Apparatus and hives are not counted.");
            e.MaxTotalScrapValue = MoonConfig.Bind(section, "Max Total Scrap Value", -1, "Highest total value of all the scrap on the moon. -1 = vanilla.");
            e.InteriorSize = MoonConfig.Bind(section, "Interior Size", snap.Size, "Interior size multiplier. Vanilla moons range from about 1.0 to 2.35.");
            e.InsidePower = MoonConfig.Bind(section, "Interior Power", snap.InsidePower, "Max power level of enemies inside (each enemy costs power; higher = more/harder enemies).");
            e.OutsidePower = MoonConfig.Bind(section, "Exterior Power", snap.OutsidePower, "Max power level of nighttime outside enemies.");
            e.DaytimePower = MoonConfig.Bind(section, "Daytime Power", snap.DaytimePower, "Max power level of daytime enemies (bees, manticoils, locusts...).");
            e.Interiors = MoonConfig.Bind(section, "Interiors", SerializeFlows(snap.Flows, interiorNames), "Which interiors can spawn and how likely. Format  Name:Weight, Name:Weight\nWeights are relative (Facility:300, Mansion:100 = 75%/25%). 0 = never. See MoonTiers_Reference.txt for names.");
            e.InsideEnemies = MoonConfig.Bind(section, "Inside Enemies", SerializeEnemies(snap.Inside), "Enemies that spawn inside. Format  EnemyName:Rarity, EnemyName:Rarity  (higher rarity = more common, 0 = never).\nDelete an entry to remove that enemy; add any enemy from MoonTiers_Reference.txt, including modded ones.");
            e.OutsideEnemies = MoonConfig.Bind(section, "Outside Enemies", SerializeEnemies(snap.Outside), "Nighttime outside enemies. Same format as Inside Enemies.");
            e.DaytimeEnemies = MoonConfig.Bind(section, "Daytime Enemies", SerializeEnemies(snap.Daytime), "Daytime enemies. Same format as Inside Enemies.");
            e.ScrapItems = MoonConfig.Bind(section, "Scrap Items", SerializeItems(snap.Scrap), "Which scrap items can spawn and how common. Format  ItemName:Rarity. Leave as-is if you don't care.");
            e.Hidden = MoonConfig.Bind(section, "Hidden", false, "true = left out of the terminal's MOONS list. You can still route to it by typing its name (unless it's also Locked).");
            e.Locked = MoonConfig.Bind(section, "Locked", false, "true = the terminal refuses to route here. It still shows in the list, marked locked (unless it's also Hidden).");
            e.RoutePrice = MoonConfig.Bind(section, "Route Price", -1, "Credits it costs to route here. -1 = the moon's normal price, 0 = free.");
            e.PurchaseMode = MoonConfig.Bind(section, "Purchase Mode", MoonPurchaseMode.Default, "Default = use the Purchase Mode in the general config. Vanilla = pay every trip. Permanent = pay once, free for the rest of the run.");
            e.AutoScale = MoonConfig.Bind(section, "Auto Scale", true, "Only matters when Auto Scaling is turned on in the general config.\ntrue = this moon's scrap, power, size (and optionally price) are worked out from its Tier (see [Auto Scaling] in the general config) and written into this section.\nfalse = keep the values you typed here by hand.");
            // Set only after every Bind succeeded. If one throws, the level stays out of Entries
            // and a later Register runs again, and UniqueSection returns the same name because the
            // level already owns it.
            Entries[level] = e;
            Plugin.Log.LogInfo($"Registered moon \"{level.PlanetName}\" as [{section}].");

            // Show this moon's Tier number on the ship map screen instead of its letter.
            ApplyTier(level);
            // Editing Tier or Enabled, in the file or in-game, updates the shown text at once
            // without waiting for Apply.
            e.Tier.SettingChanged += delegate { ApplyTier(level); };
            e.Enabled.SettingChanged += delegate { ApplyTier(level); };

            // Callers in a batch pass false and do this once themselves, after the loop.
            if (save) { MoonConfig.Save(); WriteReferenceFile(); }
            return true;
        }

        /// <summary>
        /// The lists are copied into new lists and the flow array is cloned, so new lists written
        /// to the level later don't change the snapshot. The enemy, item and flow objects inside
        /// are shared, and a null list becomes empty.
        /// </summary>
        private static VanillaSnapshot TakeSnapshot(SelectableLevel l)
        {
            return new VanillaSnapshot
            {
                RiskLevel = l.riskLevel,
                MinScrap = l.minScrap,
                MaxScrap = l.maxScrap,
                MinTotal = l.minTotalScrapValue,
                MaxTotal = l.maxTotalScrapValue,
                Size = l.factorySizeMultiplier,
                InsidePower = l.maxEnemyPowerCount,
                OutsidePower = l.maxOutsideEnemyPowerCount,
                DaytimePower = l.maxDaytimeEnemyPowerCount,
                Inside = l.Enemies != null ? new List<SpawnableEnemyWithRarity>(l.Enemies) : new List<SpawnableEnemyWithRarity>(),
                Outside = l.OutsideEnemies != null ? new List<SpawnableEnemyWithRarity>(l.OutsideEnemies) : new List<SpawnableEnemyWithRarity>(),
                Daytime = l.DaytimeEnemies != null ? new List<SpawnableEnemyWithRarity>(l.DaytimeEnemies) : new List<SpawnableEnemyWithRarity>(),
                Scrap = l.spawnableScrap != null ? new List<SpawnableItemWithRarity>(l.spawnableScrap) : new List<SpawnableItemWithRarity>(),
                Flows = l.dungeonFlowTypes != null ? (IntWithRarity[])l.dungeonFlowTypes.Clone() : new IntWithRarity[0]
            };
        }

        private static void IndexContent(VanillaSnapshot s)
        {
            // An entry with a null enemyType passes null, which AddEnemyUnsafe ignores.
            foreach (SpawnableEnemyWithRarity e in s.Inside.Concat(s.Outside).Concat(s.Daytime)) AddEnemy(e?.enemyType);
            foreach (SpawnableItemWithRarity i in s.Scrap) AddItem(i?.spawnableItem);
        }

        // Every enemy and scrap item the game currently has loaded. Modded content that
        // lives in asset bundles is loaded by the time a save exists, so this finds it all.
        private static void IndexAllLoadedAssets()
        {
            // Scans every loaded asset. It runs again each time a parsed name is missing, so a
            // config with many unknown names triggers many scans.
            foreach (EnemyType t in Resources.FindObjectsOfTypeAll<EnemyType>()) AddEnemy(t);
            // From this scan only scrap items are indexed; IndexContent adds whatever a moon's
            // scrap list holds.
            foreach (Item i in Resources.FindObjectsOfTypeAll<Item>()) if (i != null && i.isScrap) AddItem(i);
        }

        // One bad asset must not kill the scan, so it is skipped.
        private static void AddEnemy(EnemyType t) { try { AddEnemyUnsafe(t); } catch { } }
        private static void AddItem(Item i) { try { AddItemUnsafe(i); } catch { } }

        /// <summary>
        /// The display name is trimmed, while the asset name is used as it stands. An existing key
        /// is never replaced, so when two enemies share a name, the one indexed first keeps it.
        /// </summary>
        private static void AddEnemyUnsafe(EnemyType t)
        {
            if (t == null) return;
            if (!string.IsNullOrWhiteSpace(t.enemyName) && !EnemyLookup.ContainsKey(t.enemyName.Trim())) EnemyLookup[t.enemyName.Trim()] = t;
            if (!string.IsNullOrWhiteSpace(t.name) && !EnemyLookup.ContainsKey(t.name)) EnemyLookup[t.name] = t;
        }

        /// <summary>
        /// Same rules as AddEnemyUnsafe, keyed by itemName and asset name.
        /// </summary>
        private static void AddItemUnsafe(Item i)
        {
            if (i == null) return;
            if (!string.IsNullOrWhiteSpace(i.itemName) && !ItemLookup.ContainsKey(i.itemName.Trim())) ItemLookup[i.itemName.Trim()] = i;
            if (!string.IsNullOrWhiteSpace(i.name) && !ItemLookup.ContainsKey(i.name)) ItemLookup[i.name] = i;
        }

        /// <summary>
        /// Applies every registered moon with saving held back, then writes the auto scaling
        /// results once instead of once per moon.
        /// </summary>
        internal static void ApplyAll()
        {
            foreach (SelectableLevel l in Entries.Keys.ToList()) Apply(l, saveScaling: false);
            AutoScaling.SaveIfChanged();
        }

        /// <summary>
        /// The one-argument form saves the auto scaling result right after this moon.
        /// </summary>
        internal static void Apply(SelectableLevel level) => Apply(level, true);

        internal static void Apply(SelectableLevel level, bool saveScaling)
        {
            if (level == null) return;
            // A game's own moon that MoonTiers leaves alone gets its vanilla values back and no
            // section in use; listeners are told with -1.
            if (LeftAlone(level))
            {
                // Remove succeeds only for a level that was registered before it became left
                // alone; that level then gets its snapshot written back. A vanilla moon that was
                // never registered is not touched.
                if (Entries.Remove(level)) Restore(level, Snapshots[level]);
                MoonTiersAPI.Raise(level);
                return;
            }
            // Registers a level seen for the first time and saves at once; for a known level it
            // returns false and does nothing.
            Register(level);
            MoonEntry e = Entries[level];
            VanillaSnapshot snap = Snapshots[level];

            // Auto scaling may rewrite this section's values, and the code below reads whatever it
            // left.
            AutoScaling.Scale(level, e);
            if (saveScaling) AutoScaling.SaveIfChanged();

            // With the moon or the whole mod switched off, the original values come back while the
            // section stays bound.
            if (!e.Enabled.Value || !Plugin.ConfigEnabled.Value)
            {
                Restore(level, snap);
                MoonTiersAPI.Raise(level);
                return;
            }

            try
            {
                ApplyTier(level);
                // Example: Min -3, Max 2 gives min 0, max 2 and maxScrap 3. Min 10, Max 4 lifts
                // max to 10, so exactly 10 pieces spawn.
                int min = Math.Max(0, e.MinScrapCount.Value);
                int max = Math.Max(min, e.MaxScrapCount.Value);
                level.minScrap = min;
                // StartOfRound uses Random.Range(minScrap, maxScrap) for the scrap count;
                // Random.Range max is exclusive, so +1 makes "Max Scrap Count" reachable.
                level.maxScrap = max + 1;
                // Floors of 0.1 for size and 0 for power stop zero or negative values in the file
                // from reaching the level.
                level.factorySizeMultiplier = Mathf.Max(0.1f, e.InteriorSize.Value);
                level.maxEnemyPowerCount = Math.Max(0, e.InsidePower.Value);
                level.maxOutsideEnemyPowerCount = Math.Max(0, e.OutsidePower.Value);
                level.maxDaytimeEnemyPowerCount = Math.Max(0, e.DaytimePower.Value);
                // Unknown names are skipped with a warning. An empty result is written as it is,
                // so deleting every entry leaves that kind of enemy with no spawns.
                level.Enemies = BuildEnemies(e.InsideEnemies.Value, level.PlanetName, "InsideEnemies");
                level.OutsideEnemies = BuildEnemies(e.OutsideEnemies.Value, level.PlanetName, "OutsideEnemies");
                level.DaytimeEnemies = BuildEnemies(e.DaytimeEnemies.Value, level.PlanetName, "DaytimeEnemies");
                IntWithRarity[] flows = BuildFlows(e.Interiors.Value, level.PlanetName);
                // Unlike enemies, an interior list with no positive weight falls back to the
                // snapshot's flows.
                level.dungeonFlowTypes = flows.Length > 0 && flows.Any(f => f.rarity > 0) ? flows : snap.Flows;
                List<SpawnableItemWithRarity> items = BuildItems(e.ScrapItems.Value, level.PlanetName);
                // The same fallback applies to scrap, using a copy of the snapshot list.
                level.spawnableScrap = items.Count > 0 && items.Any(s => s.rarity > 0) ? items : new List<SpawnableItemWithRarity>(snap.Scrap);
            }
            catch (Exception ex)
            {
                // An exception can leave the level half-written. Restore resets every field, and
                // ApplyTier then puts the tier text back over the restored letter.
                Plugin.Log.LogError($"[{e.Section}] failed to apply, using original values: {ex}");
                Restore(level, snap);
                ApplyTier(level);
            }
            // Listeners are told after a success and after a failure alike.
            MoonTiersAPI.Raise(level);
        }

        /// <summary>
        /// The lists are copied, but the flow array is assigned directly, so afterwards the level
        /// and the snapshot hold the same array.
        /// </summary>
        private static void Restore(SelectableLevel l, VanillaSnapshot s)
        {
            l.riskLevel = s.RiskLevel;
            l.minScrap = s.MinScrap;
            l.maxScrap = s.MaxScrap;
            l.minTotalScrapValue = s.MinTotal;
            l.maxTotalScrapValue = s.MaxTotal;
            l.factorySizeMultiplier = s.Size;
            l.maxEnemyPowerCount = s.InsidePower;
            l.maxOutsideEnemyPowerCount = s.OutsidePower;
            l.maxDaytimeEnemyPowerCount = s.DaytimePower;
            l.Enemies = new List<SpawnableEnemyWithRarity>(s.Inside);
            l.OutsideEnemies = new List<SpawnableEnemyWithRarity>(s.Outside);
            l.DaytimeEnemies = new List<SpawnableEnemyWithRarity>(s.Daytime);
            l.spawnableScrap = new List<SpawnableItemWithRarity>(s.Scrap);
            l.dungeonFlowTypes = s.Flows;
        }

        // ---------------------------------------------------------------- helpers

        internal static string FormatTier(float tier)
        {
            // Invariant culture always gives a dot as the decimal mark. Format text that
            // string.Format rejects, such as an unclosed brace, falls back to two decimals.
            // Example: format {0:0.0} with 6.28 gives "6.3".
            try { return string.Format(CultureInfo.InvariantCulture, Plugin.TierFormat.Value, tier); }
            catch (FormatException) { return tier.ToString("0.00", CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Splits on commas and uses the last colon, so a name may itself contain colons. Negative
        /// numbers become 0. A piece with no colon, an empty name or a non-integer number is logged
        /// and skipped. Example: "A:B:20, C, D:-5" gives (A:B, 20) and (D, 0), with C skipped.
        /// </summary>
        private static List<(string Name, int Num)> ParseList(string text, string moon, string key)
        {
            List<(string Name, int Num)> raw = new List<(string Name, int Num)>();
            if (string.IsNullOrWhiteSpace(text)) return raw;

            foreach (string piece in text.Split(','))
            {
                string p = piece.Trim();
                if (p.Length == 0) continue;
                int colon = p.LastIndexOf(':');
                if (colon <= 0 || !int.TryParse(p.Substring(colon + 1).Trim(), out int num))
                {
                    Plugin.Log.LogWarning($"[{moon}] {key}: couldn't read \"{p}\" — expected Name:Number. Skipped.");
                    continue;
                }
                raw.Add((p.Substring(0, colon).Trim(), Math.Max(0, num)));
            }
            return raw;
        }

        /// <summary>
        /// A missing name triggers a rescan of all loaded assets before it is given up, so a modded
        /// enemy that is on no moon is found on first use. A name listed twice gives two entries.
        /// </summary>
        private static List<SpawnableEnemyWithRarity> BuildEnemies(string text, string moon, string key)
        {
            List<SpawnableEnemyWithRarity> result = new List<SpawnableEnemyWithRarity>();
            foreach ((string Name, int Num) e in ParseList(text, moon, key))
            {
                if (!EnemyLookup.TryGetValue(e.Name, out EnemyType type))
                {
                    IndexAllLoadedAssets();
                    if (!EnemyLookup.TryGetValue(e.Name, out type))
                    {
                        Plugin.Log.LogWarning($"[{moon}] {key}: no enemy called \"{e.Name}\". Check MoonTiers_Reference.txt. Skipped.");
                        continue;
                    }
                }
                SpawnableEnemyWithRarity spawn = AccessTools.CreateInstance<SpawnableEnemyWithRarity>();
                spawn.enemyType = type;
                spawn.rarity = e.Num;
                result.Add(spawn);
            }
            return result;
        }

        /// <summary>
        /// Same lookup and rescan as BuildEnemies, against ItemLookup.
        /// </summary>
        private static List<SpawnableItemWithRarity> BuildItems(string text, string moon)
        {
            List<SpawnableItemWithRarity> result = new List<SpawnableItemWithRarity>();
            foreach ((string Name, int Num) e in ParseList(text, moon, "ScrapItems"))
            {
                if (!ItemLookup.TryGetValue(e.Name, out Item item))
                {
                    IndexAllLoadedAssets();
                    if (!ItemLookup.TryGetValue(e.Name, out item))
                    {
                        Plugin.Log.LogWarning($"[{moon}] ScrapItems: no scrap item called \"{e.Name}\". Skipped.");
                        continue;
                    }
                }
                SpawnableItemWithRarity spawn = AccessTools.CreateInstance<SpawnableItemWithRarity>();
                spawn.spawnableItem = item;
                spawn.rarity = e.Num;
                result.Add(spawn);
            }
            return result;
        }

        /// <summary>
        /// Returns the entries even when every weight is 0; it only warns, and Apply chooses the
        /// fallback.
        /// </summary>
        private static IntWithRarity[] BuildFlows(string text, string moon)
        {
            List<string> interiors = GetInteriorNames();
            List<IntWithRarity> result = new List<IntWithRarity>();
            foreach ((string Name, int Num) e in ParseList(text, moon, "Interiors"))
            {
                int id = ResolveInterior(e.Name, interiors);
                if (id < 0)
                {
                    Plugin.Log.LogWarning($"[{moon}] Interiors: no interior called \"{e.Name}\". Check MoonTiers_Reference.txt. Skipped.");
                    continue;
                }
                IntWithRarity f = AccessTools.CreateInstance<IntWithRarity>();
                f.id = id;
                f.rarity = e.Num;
                result.Add(f);
            }
            // An empty list or one with no positive weight makes Apply keep the snapshot's flows,
            // which is what the warning states.
            if (result.Count == 0 || result.All(f => f.rarity <= 0))
                Plugin.Log.LogWarning($"[{moon}] Interiors: nothing usable listed, keeping the moon's original interiors.");
            return result.ToArray();
        }

        /// <summary>
        /// Numbers are checked before names: "#2" and "2" both give 2 with no range check, and a
        /// negative number is treated as not found. Otherwise a match on the asset name or the
        /// friendly name gives the index into names. Example: "Mansion" against Level1Flow,
        /// Level2Flow gives 1.
        /// </summary>
        private static int ResolveInterior(string name, List<string> names)
        {
            if (name.StartsWith("#") && int.TryParse(name.Substring(1), out int byNumber)) return byNumber;
            if (int.TryParse(name, out byNumber)) return byNumber;
            if (names == null) return -1;
            for (int i = 0; i < names.Count; i++)
            {
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
                if (FriendlyInteriorNames.TryGetValue(names[i], out string friendly) && string.Equals(friendly, name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        internal static List<string> GetInteriorNames()
        {
            RoundManager rm = RoundManager.Instance;
            // Before RoundManager exists, the three asset names from FriendlyInteriorNames stand
            // in, so friendly names still resolve to 0, 1 and 2.
            if (rm == null) return new List<string> { "Level1Flow", "Level2Flow", "Level3Flow" };
            // RoundManager.dungeonFlowTypes is read by reflection; its order defines the interior
            // indices used in the config. A field that can't be read gives null, which callers
            // treat as having no names.
            FieldInfo field = AccessTools.Field(typeof(RoundManager), "dungeonFlowTypes");
            Array arr = field?.GetValue(rm) as Array;
            if (arr == null) return null;
            List<string> names = new List<string>();
            for (int i = 0; i < arr.Length; i++)
            {
                object o = arr.GetValue(i);
                UnityEngine.Object gen = o as UnityEngine.Object;
                // An element that isn't a Unity object is read through its dungeonFlow field. An
                // element with no name becomes "#i", so the indices still line up.
                if (gen == null && o != null) gen = AccessTools.Field(o.GetType(), "dungeonFlow")?.GetValue(o) as UnityEngine.Object;
                names.Add(gen != null ? gen.name : "#" + i);
            }
            return names;
        }

        internal static string InteriorDisplayName(int id, List<string> names)
        {
            // An id out of range becomes "#id", which ResolveInterior parses back to the same id,
            // so a saved list reads back unchanged.
            if (names == null || id < 0 || id >= names.Count) return "#" + id;
            return FriendlyInteriorNames.TryGetValue(names[id], out string friendly) ? friendly : names[id];
        }

        private static string SerializeEnemies(IEnumerable<SpawnableEnemyWithRarity> list)
        {
            // Writes the display name with commas stripped, so ParseList splits it back correctly.
            return string.Join(", ", list.Where(e => e?.enemyType != null).Select(e => $"{Clean(e.enemyType.enemyName)}:{e.rarity}"));
        }

        /// <summary>
        /// Each item is written inside its own try, so a broken item is left out and the rest are
        /// still listed.
        /// </summary>
        private static string SerializeItems(IEnumerable<SpawnableItemWithRarity> list)
        {
            List<string> parts = new List<string>();
            foreach (SpawnableItemWithRarity s in list)
            {
                try
                {
                    if (s?.spawnableItem != null && !string.IsNullOrWhiteSpace(s.spawnableItem.itemName))
                        parts.Add($"{Clean(s.spawnableItem.itemName)}:{s.rarity}");
                }
                catch { }
            }
            return string.Join(", ", parts);
        }

        private static string SerializeFlows(IEnumerable<IntWithRarity> flows, List<string> names)
        {
            return string.Join(", ", flows.Where(f => f != null).Select(f => $"{InteriorDisplayName(f.id, names)}:{f.rarity}"));
        }

        /// <summary>
        /// Commas separate list entries in ParseList, and a newline would break a one-line config
        /// value, so both are removed.
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace(",", "").Replace("\n", " ").Trim();

        // The starting Tier is the game's letter converted; unknown text gives -1, so the moon
        // keeps showing its old letter until it's tuned.
        private static float DefaultTier(string risk)
        {
            // Example: " s+ " trims and uppercases to "S+", which gives 6.
            switch ((risk ?? "").Trim().ToUpperInvariant())
            {
                case "D": return 1f;
                case "C": return 2f;
                case "B": return 3f;
                case "A": return 4f;
                case "S": return 5f;
                case "S+": return 6f;
                case "S++": return 7f;
                case "S+++": return 8f;
                case "SAFE": return 0f;
                default: return -1f;
            }
        }

        // The game's own moons, as the "Use MoonTiers On Vanilla Moons" description names them.
        private static readonly HashSet<string> VanillaMoons = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Experimentation", "Assurance", "Vow", "March", "Adamance", "Gloom", "Liquidation", "Dine", "Offense", "Rend", "Titan"
        };

        /// <summary>
        /// A game's own moon while "Use MoonTiers On Vanilla Moons" is off or Hard Ignore is on.
        /// </summary>
        internal static bool LeftAlone(SelectableLevel level)
            => (!Plugin.UseOnVanillaMoons.Value || Plugin.HardIgnoreDefaultMoons.Value) && VanillaMoons.Contains(TerminalControl.ShortName(level.PlanetName));

        // Two moons with the same name would both write to one section, and whichever saved
        // last would overwrite the other. Nobody opens a config file to see that happen.
        private static readonly Dictionary<string, SelectableLevel> SectionOwner = new Dictionary<string, SelectableLevel>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tries the short name, then the full planet name, then the planet name with the asset
        /// name. The first candidate that is free, or already owned by this level, is reserved and
        /// returned. Example: a second level with the same PlanetName gets the full planet name if
        /// it differs from the short one, otherwise "planet (asset name)".
        /// </summary>
        private static string UniqueSection(SelectableLevel level)
        {
            string planet = CleanSection(level.PlanetName);
            string clean = CleanSection(TerminalControl.ShortName(level.PlanetName));

            foreach (string candidate in new[] { clean, planet, $"{planet} ({level.name})" })
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                if (!SectionOwner.TryGetValue(candidate, out SelectableLevel owner) || owner == level)
                {
                    SectionOwner[candidate] = level;
                    return candidate;
                }
            }
            // Every name is taken: the asset's instance id makes this moon its own section.
            return $"{planet} {level.GetInstanceID()}";
        }

        // Drops the characters that would break a [Section] header in the config file.
        private static string CleanSection(string planetName)
        {
            StringBuilder sb = new StringBuilder();
            // Example: "Moon[1]" becomes "Moon1". A null name, or one made only of removed
            // characters or whitespace, becomes "Unknown".
            foreach (char c in planetName ?? "Unknown") if ("[]=\n\t\r\"'\\".IndexOf(c) < 0) sb.Append(c);
            string s = sb.ToString().Trim();
            return s.Length > 0 ? s : "Unknown";
        }

        // ------------------------------------------------------- reference file

        internal static void WriteReferenceFile()
        {
            // Switched off by the general setting. When on, it first indexes every loaded asset,
            // so the listing isn't limited to content already found on registered moons.
            if (!Plugin.WriteReferenceFile.Value) return;
            try
            {
                IndexAllLoadedAssets();
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("MoonTiers reference — names you can use in MoonTiers.Moons.cfg (regenerated every launch).");
                sb.AppendLine();
                sb.AppendLine("=== INTERIORS (use the name, or #number) ===");
                List<string> names = GetInteriorNames();
                // Each interior is listed by index and display name, plus the asset name when the
                // two differ; all three forms are accepted by ResolveInterior.
                if (names != null) for (int i = 0; i < names.Count; i++) sb.AppendLine($"#{i}  {InteriorDisplayName(i, names)}" + (InteriorDisplayName(i, names) != names[i] ? $"  (also: {names[i]})" : ""));
                sb.AppendLine();
                sb.AppendLine("=== ENEMIES (name used in config | in-game type) ===");
                // Distinct is needed because each enemy is stored under up to two keys.
                foreach (EnemyType t in EnemyLookup.Values.Distinct().OrderBy(t => t.enemyName))
                {
                    // An enemy flagged both daytime and outside is listed as daytime.
                    string where = t.isDaytimeEnemy ? "daytime" : (t.isOutsideEnemy ? "outside" : "inside");
                    sb.AppendLine($"{Clean(t.enemyName),-28} | {where}, power {t.PowerLevel}, max {t.MaxCount}");
                }
                sb.AppendLine();
                sb.AppendLine("=== SCRAP ITEMS (name | raw value range before the game's x0.4) ===");
                foreach (Item i in ItemLookup.Values.Distinct().OrderBy(i => i.itemName))
                    sb.AppendLine($"{Clean(i.itemName),-28} | {i.minValue}-{i.maxValue}");
                // Replaces the whole file on each call.
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "MoonTiers_Reference.txt"), sb.ToString());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't write reference file: " + e.Message); }
        }
    }
}
