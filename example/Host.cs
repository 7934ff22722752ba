/*
 * Runs one game session from typed text. Start sets up the BepInEx folders and the save folder,
 * then loads and wakes the plug-ins and builds the content. After that it starts the menu, the
 * ship and the terminal and loads the ship scene. Do then takes one line at a time: it runs its
 * own commands against Ship, Round, GameNetworkManager and Time, and hands any other line to the
 * terminal. Land is the only way onto a moon. Ship, Round and Terminal are null until Start has
 * run, so Do must come after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoonTiers.Example
{
    /// <summary>
    /// The host's part: loads the plug-ins as BepInEx does, builds the game's content, plays the
    /// main menu and the ship scene, then takes typed lines: the terminal's words, and what the game
    /// does without the terminal (land, leave, save, fired, reset, wait N, quit).
    /// </summary>
    public sealed class Host
    {
        readonly string dir, contentFile, saveName;
        readonly int credits;

        public Host(string dir, string contentFile, int credits, string saveName)
        {
            this.dir = Path.GetFullPath(dir);
            this.contentFile = contentFile;
            this.credits = credits;
            this.saveName = saveName;
        }

        public StartOfRound Ship { get; private set; }
        public RoundManager Round { get; private set; }
        public Terminal Terminal { get; private set; }

        /// <summary>Needs NetworkManager.Singleton made first: the network role is the starter's choice.</summary>
        public void Start()
        {
            // Must be set before LoadPlugins, because each plug-in's constructor builds its .cfg
            // path from Paths.ConfigPath.
            Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
            string plugins = Path.Combine(dir, "BepInEx", "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(plugins);
            // ES3 keeps its save files under this path, so saves sit beside the BepInEx folder.
            Application.persistentDataPath = dir;
            new GameNetworkManager { currentSaveFileName = saveName };
            // Plug-ins wake before the ship, round and terminal exist. Whatever they set up in
            // Awake is therefore in place before Ship.Start and Terminal.Start run.
            LoadPlugins(plugins);
            Content content = Content.Load(contentFile);
            // Each line break in the map text is shown as |, giving output such as [map] Orbiting:
            // 77 Nimbus | Hazard Level: B.
            StartOfRound.MapScreenRefreshed += text => Console.WriteLine("[map] " + text.Replace("\n", " | "));

            new MenuManager().Start();
            SceneManager.LoadScene("MainMenu");

            // The ship and the terminal share the same content.Levels array. The round gets the
            // interiors that the levels' interior ids index into.
            Ship = new StartOfRound { levels = content.Levels };
            Round = new RoundManager { dungeonFlowTypes = content.Interiors };
            Terminal = new Terminal { terminalNodes = content.Nodes, moonsCatalogueList = content.Levels, startingCredits = credits };
            Ship.Start();
            Terminal.Start();
            SceneManager.LoadScene("SampleSceneRelay");
            Console.WriteLine($"In orbit above {Ship.currentLevel.PlanetName} with {Terminal.groupCredits} credits. Type a terminal word, or land, leave, save, fired, reset, wait N, quit.");
        }

        /// <summary>
        /// Every [BepInPlugin] class, MoonTiers' own first, is entered in PluginInfos; then each is
        /// created and awoken.
        /// </summary>
        static void LoadPlugins(string folder)
        {
            // MoonTiers' own Plugin is always first in the list. A .dll that is not a valid
            // assembly makes LoadFrom throw, which ends Start.
            var types = new List<Type> { typeof(Plugin) };
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
                types.AddRange(Assembly.LoadFrom(file).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null));
            // Every GUID is entered before any plug-in is created, so a plug-in's Awake can find
            // any other plug-in in PluginInfos whatever the load order. When two plug-ins share a
            // GUID, only the later entry is kept, but both are still created.
            foreach (Type type in types)
                Chainloader.PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
            foreach (Type type in types)
            {
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                // Awake is found whether it is public or not and is called by reflection. A
                // plug-in without an Awake is only constructed.
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
            }
        }

        /// <summary>One typed line; false once the player quits.</summary>
        public bool Do(string line)
        {
            // Blank input leaves no words, so FirstOrDefault gives null and the switch does
            // nothing.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only the first word is matched, ignoring case, so Land and LAND both land.
            switch (words.FirstOrDefault()?.ToLowerInvariant())
            {
                case null:
                    break;
                case "quit":
                    return false;
                case "land":
                    Land();
                    break;
                case "leave":
                    // leave only marks the ship as in orbit. Typing it while already in orbit does
                    // nothing more than print the message again.
                    Ship.inShipPhase = true;
                    Console.WriteLine($"Back in orbit above {Ship.currentLevel.PlanetName}.");
                    break;
                case "save":
                    GameNetworkManager.Instance.SaveGame();
                    Console.WriteLine("Saved.");
                    break;
                case "fired":
                    Ship.ResetShip();
                    Console.WriteLine($"Fired. The ship starts over with {Terminal.groupCredits} credits.");
                    break;
                case "reset":
                    GameNetworkManager.Instance.ResetSavedGameValues();
                    Console.WriteLine("Save reset.");
                    break;
                case "wait":
                    // With no number, wait advances one second. The number is parsed with
                    // invariant culture, so wait 0.5 is half a second on any locale. Text that is
                    // not a number throws FormatException.
                    Time.Advance(words.Length > 1 ? float.Parse(words[1], CultureInfo.InvariantCulture) : 1f);
                    Console.WriteLine($"Game time {Time.time:0.#} s.");
                    break;
                default:
                    // The whole untrimmed line goes to the terminal, so a moon name or confirm
                    // reaches it unchanged.
                    Terminal.OnSubmit(line);
                    Console.Write(Terminal.currentText);
                    break;
            }
            return true;
        }

        void Land()
        {
            // inShipPhase is true while in orbit. Land clears it at once, so a second land before
            // leave is refused here.
            if (!Ship.inShipPhase)
            {
                Console.WriteLine("Already landed. Type leave first.");
                return;
            }
            Ship.inShipPhase = false;
            SelectableLevel level = Ship.currentLevel;
            // Environment.TickCount seeds the level, so landings vary from run to run. The scene,
            // the floor and the scrap then follow in that order.
            Round.LoadNewLevel(Environment.TickCount, level);
            SceneManager.LoadScene(level.sceneName);
            Round.GenerateNewFloor();
            Round.SpawnScrapInLevel();

            // An interior id outside the array, such as -1, prints as #-1 instead of throwing.
            string interior = Round.currentDungeonType >= 0 && Round.currentDungeonType < Round.dungeonFlowTypes.Length
                ? Round.dungeonFlowTypes[Round.currentDungeonType].name : "#" + Round.currentDungeonType;
            // The size is printed with two decimals in invariant culture, so 1.3 prints as 1.30.
            Console.WriteLine($"Landed on {level.PlanetName}: interior {interior}, size {Round.mapSizeMultiplier.ToString("0.00", CultureInfo.InvariantCulture)}");
            Console.WriteLine($"Power: inside {level.maxEnemyPowerCount}, outside {level.maxOutsideEnemyPowerCount}, daytime {level.maxDaytimeEnemyPowerCount}");
            Console.WriteLine("Inside enemies: " + Enemies(level.Enemies));
            Console.WriteLine("Outside enemies: " + Enemies(level.OutsideEnemies));
            Console.WriteLine("Daytime enemies: " + Enemies(level.DaytimeEnemies));
            // With no scrap, the bracketed list of names and values is left out.
            Console.WriteLine($"Scrap: {Round.scrapObjects.Count} pieces worth {Round.scrapObjects.Sum(s => s.scrapValue)} total" +
                (Round.scrapObjects.Count > 0 ? " (" + string.Join(", ", Round.scrapObjects.Select(s => $"{s.itemProperties.itemName} {s.scrapValue}")) + ")" : ""));
        }

        /// <summary>
        /// Gives none for an empty list, otherwise name:weight pairs such as Centipede:30,
        /// Flowerman:15.
        /// </summary>
        static string Enemies(List<SpawnableEnemyWithRarity> list)
            => list.Count == 0 ? "none" : string.Join(", ", list.Select(e => $"{e.enemyType.enemyName}:{e.rarity}"));
    }
}
