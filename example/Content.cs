/*
 * Turns the content text file into game objects in one pass. Blocks yields each [kind name] header
 * with its key = value lines, and Load handles the blocks in file order. Interior, enemy and item
 * blocks become objects that later blocks look up. Each moon block becomes a SelectableLevel that
 * refers back to those objects, so interiors, enemies and items must appear above any moon that
 * names them. The route price of each moon is collected while reading and is used once at the end
 * by Pages, which builds the MOONS page and one route page and one confirm page per moon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MoonTiers.Example
{
    /// <summary>
    /// The game's content, built from a plain text file of [kind name] blocks with "key = value"
    /// lines: interiors, enemies, scrap items and moons, and the terminal pages for the moons.
    /// </summary>
    public sealed class Content
    {
        /// <summary>
        /// Kept in file order. A moon's interior weights become indices into this array, matched by
        /// exact, case-sensitive name.
        /// </summary>
        public DungeonFlow[] Interiors;
        public SelectableLevel[] Levels;
        public TerminalNodesList Nodes;

        /// <summary>
        /// Enemy and item names are matched ignoring case. A moon that names an enemy or item that
        /// was never declared throws KeyNotFoundException when the moon is read.
        /// </summary>
        readonly Dictionary<string, EnemyType> enemies = new Dictionary<string, EnemyType>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Item> items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);

        public static Content Load(string file)
        {
            var content = new Content();
            var interiors = new List<DungeonFlow>();
            var levels = new List<SelectableLevel>();
            // Blocks is lazy, so the file is read when this loop first asks for a block.
            foreach (var (kind, name, values) in Blocks(file))
            {
                switch (kind)
                {
                    case "interior":
                        interiors.Add(new DungeonFlow { name = name });
                        break;
                    // where = inside gives an inside enemy. daytime gives one that is both outside
                    // and daytime. Any other text, such as outside, gives an outside enemy that is
                    // not daytime. max is parsed as a float and truncated, so 2.9 gives 2.
                    case "enemy":
                        content.enemies[name] = new EnemyType
                        {
                            name = name, enemyName = name, PowerLevel = Number(values["power"]), MaxCount = (int)Number(values["max"]),
                            isOutsideEnemy = values["where"] != "inside", isDaytimeEnemy = values["where"] == "daytime"
                        };
                        break;
                    case "item":
                        // value = 102-210 gives minValue 102 and maxValue 210.
                        var (min, max) = Range(values["value"]);
                        content.items[name] = new Item { name = name, itemName = name, isScrap = true, minValue = min, maxValue = max };
                        break;
                    case "moon":
                        // Moon sees the interiors, enemies and items only as they stand at this
                        // point, which means only the blocks above this one.
                        levels.Add(content.Moon(name, values, interiors));
                        break;
                    default:
                        // A misspelt kind stops the whole load instead of being skipped.
                        throw new FormatException($"{file}: unknown block [{kind} {name}]");
                }
            }
            content.Interiors = interiors.ToArray();
            content.Levels = levels.ToArray();
            // Runs after every block, so the MOONS page lists every moon, in file order.
            content.Nodes = content.Pages(levels);
            return content;
        }

        SelectableLevel Moon(string name, Dictionary<string, string> values, List<DungeonFlow> interiors)
        {
            var (minScrap, maxScrap) = Range(values["scrap"]);
            // power = 7/6/4 gives inside 7, outside 6 and daytime 4. Fewer than three parts throws
            // IndexOutOfRangeException.
            int[] power = values["power"].Split('/').Select(p => (int)Number(p)).ToArray();
            // name and sceneName both come from the scene key, and the header's name becomes
            // PlanetName. An interior name that no earlier interior block declared gets id -1.
            // weather is optional and defaults to None. When given, it must spell a
            // LevelWeatherType member with matching case, because Enum.Parse is called here
            // without ignoring case.
            var level = new SelectableLevel
            {
                name = values["scene"], sceneName = values["scene"], PlanetName = name, levelID = (int)Number(values["id"]),
                riskLevel = values["hazard"], minScrap = minScrap, maxScrap = maxScrap, factorySizeMultiplier = Number(values["size"]),
                maxEnemyPowerCount = power[0], maxOutsideEnemyPowerCount = power[1], maxDaytimeEnemyPowerCount = power[2],
                Enemies = Enemies(values, "inside"), OutsideEnemies = Enemies(values, "outside"), DaytimeEnemies = Enemies(values, "daytime"),
                spawnableScrap = Weighted(values, "items").Select(w => new SpawnableItemWithRarity { spawnableItem = items[w.Name], rarity = w.Weight }).ToList(),
                dungeonFlowTypes = Weighted(values, "interiors").Select(w => new IntWithRarity { id = interiors.FindIndex(i => i.name == w.Name), rarity = w.Weight }).ToArray(),
                currentWeather = values.TryGetValue("weather", out string weather) ? Enum.Parse<LevelWeatherType>(weather) : LevelWeatherType.None,
            };
            // The price is kept beside the level, keyed by the level object, for Pages to put on
            // the terminal pages.
            prices[level] = (int)Number(values["price"]);
            return level;
        }

        /// <summary>
        /// Field initializers run when the Content is constructed, so this dictionary already
        /// exists when Load calls Moon, even though it is declared below Moon.
        /// </summary>
        readonly Dictionary<SelectableLevel, int> prices = new Dictionary<SelectableLevel, int>();

        /// <summary>
        /// The MOONS page, and for each moon a keyword (its name without the number) leading to its
        /// route page, whose CONFIRM leads to the confirm page that routes there.
        /// </summary>
        TerminalNodesList Pages(List<SelectableLevel> levels)
        {
            // One confirm word, one deny word and one cancel page are shared by every moon's route
            // page. They are reached only through terminalOptions and are not in allKeywords.
            TerminalKeyword confirm = Word("confirm"), deny = Word("deny");
            TerminalNode denied = Page("You have cancelled the order.\n");
            var keywords = new List<TerminalKeyword>
            {
                Word("moons", Page("Welcome to the exomoons catalogue.\nTo route the autopilot to a moon, type its name.\n\n" +
                    string.Concat(levels.Select(l => $"* {ShortName(l)} [planetTime]\n")) + "\n"))
            };
            foreach (SelectableLevel level in levels)
            {
                // The confirm page carries the moon's price and its levelID. The route page below
                // carries the same price with -2. Other pages keep Page's defaults of 0 and -1.
                TerminalNode confirmed = Page($"Routing autopilot to {level.PlanetName}.\nYour new balance is [playerCredits].\n", prices[level], level.levelID);
                TerminalNode route = Page($"The cost to route to {level.PlanetName} is [totalCost].\nYou have [playerCredits] credits.\n\nPlease CONFIRM or DENY.\n", prices[level], -2);
                route.terminalOptions = new[] { new CompatibleNoun { noun = confirm, result = confirmed }, new CompatibleNoun { noun = deny, result = denied } };
                // The keyword is the short name in lower case, so 77 Nimbus is reached with
                // nimbus.
                keywords.Add(Word(ShortName(level).ToLowerInvariant(), route));
            }
            return new TerminalNodesList { allKeywords = keywords.ToArray() };
        }

        /// <summary>
        /// Drops the leading words that start with a digit: 77 Nimbus gives Nimbus. Two spaces
        /// right after the number give an empty word, and w[0] throws on it.
        /// </summary>
        static string ShortName(SelectableLevel level) => string.Join(" ", level.PlanetName.Split(' ').SkipWhile(w => char.IsDigit(w[0])));

        static TerminalNode Page(string text, int cost = 0, int route = -1) => new TerminalNode { displayText = text, itemCost = cost, buyRerouteToMoon = route };

        static TerminalKeyword Word(string word, TerminalNode result = null) => new TerminalKeyword { name = word, word = word, specialKeywordResult = result };

        List<SpawnableEnemyWithRarity> Enemies(Dictionary<string, string> values, string key)
            => Weighted(values, key).Select(w => new SpawnableEnemyWithRarity { enemyType = enemies[w.Name], rarity = w.Weight }).ToList();

        /// <summary>
        /// A missing key or an empty value gives no entries. Centipede:30, Flowerman:15 gives
        /// (Centipede, 30) and (Flowerman, 15). Names are trimmed and weights are truncated to int.
        /// An entry without a colon throws.
        /// </summary>
        static IEnumerable<(string Name, int Weight)> Weighted(Dictionary<string, string> values, string key)
            => (values.TryGetValue(key, out string list) ? list : "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(':')).Select(p => (p[0].Trim(), (int)Number(p[1])));

        /// <summary>
        /// Invariant culture makes 1.3 mean one point three whatever the machine's locale.
        /// Surrounding spaces are allowed.
        /// </summary>
        static float Number(string text) => float.Parse(text.Trim(), CultureInfo.InvariantCulture);

        /// <summary>
        /// 12-15 gives (12, 15). Because the text is split on '-', a negative end cannot be
        /// written, and a single number with no dash throws.
        /// </summary>
        static (int, int) Range(string text)
        {
            string[] ends = text.Split('-');
            return ((int)Number(ends[0]), (int)Number(ends[1]));
        }

        /// <summary>
        /// A block is yielded each time the next header begins and once more after the last line,
        /// so the final block is not lost.
        /// </summary>
        static IEnumerable<(string Kind, string Name, Dictionary<string, string> Values)> Blocks(string file)
        {
            (string, string, Dictionary<string, string>) block = default;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                // Blank lines and # comments are skipped anywhere, including inside a block.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("["))
                {
                    if (block.Item1 != null) yield return block;
                    string header = line.Trim('[', ']');
                    int space = header.IndexOf(' ');
                    // The header is split at its first space: [moon 77 Nimbus] gives kind moon and
                    // name 77 Nimbus. A header with no space throws ArgumentOutOfRangeException.
                    block = (header.Substring(0, space), header.Substring(space + 1), new Dictionary<string, string>());
                }
                else
                {
                    int eq = line.IndexOf('=');
                    // The value is everything after the first =, trimmed. A repeated key keeps its
                    // last value. A key line with no = throws, and so does one above any header.
                    block.Item3[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            if (block.Item1 != null) yield return block;
        }
    }
}
