// Stand-ins for three other mods that set moon prices: LethalLevelLoader (its ExtendedLevel route
// prices), MoonsPlus (its MoonInfo prices and a terminal word that lists them) and LethalMoonUnlocks
// (its name only). Each reads the game's prices when the ship loads, before anything else sets them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LethalLevelLoader
{
    public class ExtendedLevel
    {
        public SelectableLevel SelectableLevel;
        internal TerminalNode Route, Confirm;
        internal int routePrice;

        /// <summary>What it is set to is the moon's price on its route and confirm pages.</summary>
        public int RoutePrice
        {
            get => routePrice;
            set
            {
                if (value != routePrice) LethalLevelLoaderPlugin.Log.LogInfo($"{SelectableLevel.PlanetName} route price {value}.");
                routePrice = Route.itemCost = Confirm.itemCost = value;
            }
        }
    }

    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
    }

    [BepInPlugin("standin.LethalLevelLoader", "LethalLevelLoader", "1.0.0")]
    public class LethalLevelLoaderPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            new Harmony("standin.LethalLevelLoader").Patch(AccessTools.Method(typeof(StartOfRound), "Start"),
                prefix: new HarmonyMethod(typeof(LethalLevelLoaderPlugin), nameof(ReadLevels)));
        }

        static void ReadLevels(StartOfRound __instance)
        {
            PatchedContent.ExtendedLevels.Clear();
            foreach (var (level, route, confirm) in MoonPages.Of(__instance))
                PatchedContent.ExtendedLevels.Add(new ExtendedLevel { SelectableLevel = level, Route = route, Confirm = confirm, routePrice = route.itemCost });
        }
    }

    /// <summary>Each moon's route page and the confirm page it leads to, from the terminal's keywords.</summary>
    internal static class MoonPages
    {
        internal static IEnumerable<(SelectableLevel Level, TerminalNode Route, TerminalNode Confirm)> Of(StartOfRound ship)
        {
            foreach (TerminalKeyword keyword in Object.FindObjectOfType<Terminal>().terminalNodes.allKeywords)
            {
                TerminalNode confirm = keyword.specialKeywordResult?.terminalOptions.Select(o => o.result).FirstOrDefault(n => n.buyRerouteToMoon >= 0);
                SelectableLevel level = ship.levels.FirstOrDefault(l => l.levelID == confirm?.buyRerouteToMoon);
                if (level != null) yield return (level, keyword.specialKeywordResult, confirm);
            }
        }
    }
}

namespace TerminalStuff.MoonsTweaks
{
    public class MoonInfo
    {
        public SelectableLevel Level;
        internal int Price;

        /// <summary>The price that MoonsPlus holds for the moon.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetPrice() => Price;
    }

    /// <summary>Its word "moonsplus" lists its moons with their prices.</summary>
    [BepInPlugin("standin.MoonsPlus", "MoonsPlus", "1.0.0")]
    public class MoonsPlusPlugin : BaseUnityPlugin
    {
        static readonly List<MoonInfo> Moons = new List<MoonInfo>();
        static TerminalNode page;

        void Awake()
        {
            var harmony = new Harmony("standin.MoonsPlus");
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Start"), prefix: new HarmonyMethod(typeof(MoonsPlusPlugin), nameof(ReadMoons)));
            harmony.Patch(AccessTools.Method(typeof(Terminal), "LoadNewNode"), prefix: new HarmonyMethod(typeof(MoonsPlusPlugin), nameof(ShowMoons)));
        }

        static void ReadMoons(StartOfRound __instance)
        {
            Moons.Clear();
            Moons.AddRange(LethalLevelLoader.MoonPages.Of(__instance).Select(p => new MoonInfo { Level = p.Level, Price = p.Route.itemCost }));
            page = ScriptableObject.CreateInstance<TerminalNode>();
            TerminalNodesList nodes = Object.FindObjectOfType<Terminal>().terminalNodes;
            nodes.allKeywords = nodes.allKeywords.Append(new TerminalKeyword { word = "moonsplus", specialKeywordResult = page }).ToArray();
        }

        static void ShowMoons(TerminalNode node)
        {
            if (node == page) node.displayText = "MoonsPlus prices:\n" + string.Concat(Moons.Select(m => $"* {m.Level.PlanetName} ${m.GetPrice()}\n"));
        }
    }
}

namespace LethalMoonUnlocks
{
    [BepInPlugin("standin.LethalMoonUnlocks", "LethalMoonUnlocks", "1.0.0")]
    public class LethalMoonUnlocksPlugin : BaseUnityPlugin { }
}
