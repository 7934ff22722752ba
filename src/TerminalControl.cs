using System;
using System.Collections.Generic;
using System.Linq;

namespace MoonTiers
{
    /// <summary>
    /// The terminal's side of each moon: its short name, its route price, and whether it is locked
    /// or hidden.
    /// </summary>
    internal static class TerminalControl
    {
        /// <summary>
        /// Runtime overrides set through MoonTiersAPI. They win over the moon's own Locked / Hidden.
        /// </summary>
        internal static readonly Dictionary<SelectableLevel, bool> LockOverride = new Dictionary<SelectableLevel, bool>();
        internal static readonly Dictionary<SelectableLevel, bool> HiddenOverride = new Dictionary<SelectableLevel, bool>();

        /// <summary>
        /// Each moon's route price as the terminal had it before ApplyPrices first wrote one.
        /// </summary>
        private static readonly Dictionary<SelectableLevel, int> BasePrices = new Dictionary<SelectableLevel, int>();

        /// <summary>
        /// The planet name without its leading number: "41 Experimentation" -> "Experimentation".
        /// </summary>
        internal static string ShortName(string planetName)
        {
            if (string.IsNullOrEmpty(planetName) || !char.IsDigit(planetName[0])) return planetName;
            string name = planetName.TrimStart("0123456789".ToCharArray()).TrimStart(' ', '-');
            return name.Length > 0 ? name : planetName;
        }

        internal static bool IsLocked(SelectableLevel level) => Check(level, LockOverride, e => e.Locked.Value);
        internal static bool IsHidden(SelectableLevel level) => Check(level, HiddenOverride, e => e.Hidden.Value);

        private static bool Check(SelectableLevel level, Dictionary<SelectableLevel, bool> overrides, Func<MoonEntry, bool> setting)
        {
            if (level == null || !Plugin.ConfigEnabled.Value) return false;
            if (overrides.TryGetValue(level, out bool value)) return value;
            return MoonManager.Entries.TryGetValue(level, out MoonEntry e) && e.Enabled.Value && setting(e);
        }

        /// <summary>
        /// LethalLevelLoader's first price when it lists the moon, else the terminal's first.
        /// </summary>
        internal static int BasePrice(SelectableLevel level)
        {
            if (LLL.TryOriginalPrice(level, out int price)) return price;
            if (level != null && !BasePrices.ContainsKey(level)) RememberBasePrices();
            return level != null && BasePrices.TryGetValue(level, out price) ? price : 0;
        }

        /// <summary>
        /// The price MoonTiers sets for the moon, or -1 when it sets none.
        /// </summary>
        internal static int OverridePrice(SelectableLevel level)
        {
            if (level == null || !Plugin.ConfigEnabled.Value || MoonManager.LeftAlone(level)) return -1;
            if (PurchaseTracker.IsOwned(level)) return 0;
            bool own = MoonManager.Entries.TryGetValue(level, out MoonEntry e) && e.Enabled.Value;
            // Free covers every moon whose own Purchase Mode is Default.
            if (Plugin.PurchaseModeSetting.Value == PurchaseMode.Free && (!own || e.PurchaseMode.Value == MoonPurchaseMode.Default)) return 0;
            return own && e.RoutePrice.Value >= 0 ? e.RoutePrice.Value : -1;
        }

        /// <summary>
        /// The ROUTING TO line for a handled moon's route page, with the parts that Show Moon Info's
        /// switches turn on; empty when it is off.
        /// </summary>
        internal static string RoutingInfo(SelectableLevel level)
        {
            if (level == null || !Plugin.ConfigEnabled.Value || !Plugin.ShowMoonInfo.Value
                || !MoonManager.Entries.TryGetValue(level, out MoonEntry e) || !e.Enabled.Value) return "";
            var parts = new List<string>();
            if (Plugin.ShowScrap.Value) parts.Add($"scrap {level.minScrap}-{level.maxScrap - 1}");
            if (Plugin.ShowValues.Value)
                parts.Add(e.MinTotalScrapValue.Value >= 0 && e.MaxTotalScrapValue.Value >= 0
                    ? $"value {e.MinTotalScrapValue.Value}-{Math.Max(e.MinTotalScrapValue.Value, e.MaxTotalScrapValue.Value)} total"
                    : FormattableString.Invariant($"value x{e.ScrapValueMultiplier.Value:0.##}"));
            if (Plugin.ShowInteriors.Value)
            {
                List<string> names = MoonManager.GetInteriorNames();
                IntWithRarity[] flows = level.dungeonFlowTypes.Where(f => f != null && f.rarity > 0).ToArray();
                parts.Add("interiors " + string.Join(", ", flows.Select(f =>
                    $"{MoonManager.InteriorDisplayName(f.id, names)} {Math.Round(100.0 * f.rarity / flows.Sum(x => x.rarity))}%")));
            }
            if (Plugin.ShowPower.Value)
                parts.Add($"power {level.maxEnemyPowerCount} inside / {level.maxOutsideEnemyPowerCount} outside / {level.maxDaytimeEnemyPowerCount} daytime");
            if (Plugin.ShowSize.Value) parts.Add(FormattableString.Invariant($"size x{level.factorySizeMultiplier:0.##}"));
            return $"ROUTING TO {ShortName(level.PlanetName)}: {string.Join(" | ", parts)}\n";
        }

        /// <summary>
        /// Writes each moon's price into its route page and confirm page, and through
        /// LethalLevelLoader.
        /// </summary>
        internal static void ApplyPrices()
        {
            RememberBasePrices();
            foreach (var (level, route, confirm) in RoutePages())
            {
                int price = OverridePrice(level);
                if (price < 0) price = BasePrice(level);
                route.itemCost = price;
                confirm.itemCost = price;
                LLL.SetPrice(level, price);
            }
        }

        private static void RememberBasePrices()
        {
            foreach (var (level, route, _) in RoutePages())
                if (!BasePrices.ContainsKey(level)) BasePrices[level] = route.itemCost;
        }

        /// <summary>
        /// Each moon's route page and the confirm page it leads to, from the terminal's keywords.
        /// </summary>
        private static IEnumerable<(SelectableLevel level, TerminalNode route, TerminalNode confirm)> RoutePages()
        {
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal?.terminalNodes?.allKeywords == null) yield break;
            foreach (TerminalKeyword keyword in terminal.terminalNodes.allKeywords)
            {
                TerminalNode route = keyword?.specialKeywordResult;
                TerminalNode confirm = ConfirmOf(route);
                SelectableLevel level = LevelOf(confirm);
                if (level != null) yield return (level, route, confirm);
            }
        }

        private static TerminalNode ConfirmOf(TerminalNode route)
            => route != null && route.buyRerouteToMoon == -2
                ? route.terminalOptions?.Select(o => o?.result).FirstOrDefault(n => n != null && n.buyRerouteToMoon >= 0)
                : null;

        /// <summary>
        /// The moon that a route page or a confirm page routes to; null for any other page.
        /// </summary>
        internal static SelectableLevel LevelOf(TerminalNode node)
        {
            if (node != null && node.buyRerouteToMoon == -2) node = ConfirmOf(node);
            if (node == null || node.buyRerouteToMoon < 0) return null;
            return StartOfRound.Instance?.levels?.FirstOrDefault(l => l != null && l.levelID == node.buyRerouteToMoon);
        }
    }

    /// <summary>
    /// Terminal patches, applied by Hooks.ApplyAll.
    /// </summary>
    internal static class TerminalPatches
    {
        static void Terminal_Start() => TerminalControl.ApplyPrices();

        // A route page re-reads the files and re-prices every moon first, so it shows and
        // charges the current price; a locked moon's pages become the Locked Message.
        static void Terminal_LoadNewNode(ref TerminalNode node)
        {
            if (node != null && node.buyRerouteToMoon == -2 && TerminalControl.LevelOf(node) != null)
            {
                MoonManager.RefreshAllInOrbit();
                TerminalControl.ApplyPrices();
            }
            node = RefuseLocked(node);
        }

        static void Terminal_LoadNewNodeIfAffordable(ref TerminalNode node) => node = RefuseLocked(node);

        static TerminalNode RefuseLocked(TerminalNode node)
        {
            SelectableLevel level = TerminalControl.LevelOf(node);
            if (level == null || !TerminalControl.IsLocked(level)) return node;
            TerminalNode refused = UnityEngine.ScriptableObject.CreateInstance<TerminalNode>();
            refused.displayText = string.Format(Plugin.LockedMessage.Value, TerminalControl.ShortName(level.PlanetName)) + "\n\n";
            return refused;
        }

        // The MOONS list: hidden moons' lines go, and so do they from the catalogue the game
        // takes each line's weather from, so every other moon keeps its own weather.
        static void Terminal_TextPostProcess_Pre(Terminal __instance, ref string modifiedDisplayText, out SelectableLevel[] __state)
        {
            __state = null;
            SelectableLevel[] catalogue = __instance.moonsCatalogueList;
            if (catalogue == null || modifiedDisplayText == null || !modifiedDisplayText.Contains("[planetTime]")) return;
            List<string> lines = modifiedDisplayText.Split('\n').ToList();
            foreach (SelectableLevel level in catalogue.Where(TerminalControl.IsHidden))
            {
                int i = LineOf(lines, level);
                if (i >= 0) lines.RemoveAt(i);
            }
            modifiedDisplayText = string.Join("\n", lines);
            __state = catalogue;
            __instance.moonsCatalogueList = catalogue.Where(l => !TerminalControl.IsHidden(l)).ToArray();
        }

        // A route page gets its ROUTING TO line; the MOONS list gets its catalogue back and tags
        // after locked and owned moons' names.
        static void Terminal_TextPostProcess(Terminal __instance, TerminalNode node, ref string __result, SelectableLevel[] __state)
        {
            if (node != null && node.buyRerouteToMoon == -2) __result += TerminalControl.RoutingInfo(TerminalControl.LevelOf(node));
            if (__state == null) return;
            __instance.moonsCatalogueList = __state;
            string[] lines = __result.Split('\n');
            foreach (SelectableLevel level in __state)
            {
                int i = LineOf(lines, level);
                string tags = string.Join("", new[]
                {
                    TerminalControl.IsLocked(level) ? Plugin.LockedTag.Value : "",
                    PurchaseTracker.IsOwned(level) ? Plugin.OwnedTag.Value : ""
                }.Where(t => !string.IsNullOrEmpty(t)).Select(t => " " + t));
                if (i < 0 || tags.Length == 0) continue;
                string name = "* " + TerminalControl.ShortName(level.PlanetName);
                lines[i] = lines[i].Insert(lines[i].IndexOf(name, StringComparison.OrdinalIgnoreCase) + name.Length, tags);
            }
            __result = string.Join("\n", lines);
        }

        /// <summary>
        /// The line "* Name" of the moon, by its short name; -1 when the list has none.
        /// </summary>
        private static int LineOf(IList<string> lines, SelectableLevel level)
        {
            string name = "* " + TerminalControl.ShortName(level.PlanetName);
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].TrimStart();
                if (line.StartsWith(name, StringComparison.OrdinalIgnoreCase) && (line.Length == name.Length || " ([\r".IndexOf(line[name.Length]) >= 0))
                    return i;
            }
            return -1;
        }
    }
}
