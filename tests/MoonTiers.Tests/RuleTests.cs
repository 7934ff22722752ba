/*
 * Plays the mod's rules through the example host: each test builds a Game, either from raw content
 * or from config entries given as (file, section, key, value) tuples, then types terminal commands
 * and checks the printed text, the startup log or the rewritten config. Set changes a config entry
 * between commands, so one test can check a rule and then its fallback on the same run.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace MoonTiers.Tests
{
    /// <summary>The rules, branches and error paths that the features rest on, played through the example host.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds a config entry aimed at the Nimbus section of the moons file, so tests can pass
        /// several overrides to Game.With without repeating the file and section.
        /// </summary>
        static (string, string, string, string) Nimbus(string key, string value) => (Game.Moons, "Nimbus", key, value);

        [Fact]
        public void Sections_stay_unique_when_moons_share_a_name()
        {
            // A fresh temp directory per run keeps this content file from colliding with other
            // tests.
            string content = Path.Combine(Directory.CreateTempSubdirectory("moontiers-").FullName, "content.txt");
            string moon = "scrap = 1-2\nsize = 1\npower = 1 / 1 / 1\ninteriors = Level1Flow:1\nprice = 0\nhazard = C\n";
            // All three moons share the display name "77 Nimbus" and differ only by id and scene,
            // which forces the section naming to disambiguate.
            File.WriteAllText(content, "[interior Level1Flow]\n" +
                "[moon 77 Nimbus]\nid = 0\nscene = NimbusA\n" + moon +
                "[moon 77 Nimbus]\nid = 1\nscene = NimbusB\n" + moon +
                "[moon 77 Nimbus]\nid = 2\nscene = NimbusC\n" + moon);
            using var game = new Game(null, "--content", content);
            string moons = game.Read(Game.Moons);
            // The expected headers show the three-step naming: the first moon gets the bare name,
            // the second the full name with its number, and the third adds its scene in
            // parentheses.
            Assert.Contains("[Nimbus]", moons);
            Assert.Contains("[77 Nimbus]", moons);
            Assert.Contains("[77 Nimbus (NimbusC)]", moons);
            // Single, not Contains, also proves that the section count is logged exactly once at
            // startup.
            Assert.Single(Regex.Matches(game.Startup, "now has 3 moon section"));
        }

        [Fact]
        public void Interiors_resolve_by_number_and_nothing_usable_keeps_the_originals()
        {
            // Max Scrap Count 4 is below Min 9, and the checks below expect 9 pieces, so the
            // minimum wins when the two are crossed.
            using var game = Game.With(Nimbus("Interiors", "#2:5, Level1Flow:0"), Nimbus("Min Scrap Count", "9"), Nimbus("Max Scrap Count", "4"));
            string first = game.Play("nimbus", "confirm", "land", "leave");
            // The "#2" entry resolves by number, and here it picks Level3Flow.
            Assert.Contains("interior Level3Flow", first);
            Assert.Contains("Scrap: 9 pieces", first);
            // Neither entry is usable, since Facility has weight 0 and Nowhere doesn't exist, so
            // the moon keeps its original Level1Flow or Level2Flow.
            game.Set(Game.Moons, "Nimbus", "Interiors", "Facility:0, Nowhere:9");
            game.Set(Game.Moons, "Nimbus", "Scrap Items", "Nothing:3");
            string landed = game.Type("land");
            Assert.Contains("no interior called \"Nowhere\"", landed);
            Assert.Contains("nothing usable listed, keeping the moon's original interiors", landed);
            Assert.Matches("interior Level[12]Flow", landed);
            Assert.Contains("no scrap item called \"Nothing\"", landed);
            // With the only scrap name unknown, no Gold bar spawns from the earlier list.
            Assert.DoesNotContain("Gold bar", landed);
        }

        [Fact]
        public void A_disabled_moon_gets_its_vanilla_values_back()
        {
            using var game = Game.With(Nimbus("Interior Size", "2.5"), Nimbus("Interior Power", "30"));
            Assert.Contains("size 2.50", game.Play("nimbus", "confirm", "land"));
            game.Play("leave");
            // Disabling must also undo the 2.5 size applied on the first landing, which brings
            // back the vanilla 1.30 and the vanilla power figures.
            game.Set(Game.Moons, "Nimbus", "Enabled", "false");
            string landed = game.Type("land");
            Assert.Contains("size 1.30", landed);
            Assert.Contains("Power: inside 7, outside 6, daytime 4", landed);
        }

        [Fact]
        public void The_tier_format_is_the_players_text_and_a_broken_one_falls_back()
        {
            using var game = Game.With((Game.General, "A. General", "Hazard Level Format", "Tier {0:0.0}"));
            Assert.Contains("Hazard Level: Tier 3.0", game.Play("nimbus", "confirm"));
            // "{1}" names a format argument that isn't supplied, so the default two-decimal text
            // "3.00" is shown instead.
            game.Set(Game.General, "A. General", "Hazard Level Format", "{1}");
            Assert.Contains("Hazard Level: 3.00", game.Type("nimbus"));
        }

        [Fact]
        public void Scrap_value_multiplier_and_total_range_rules()
        {
            using var game = Game.With(Nimbus("Scrap Value Multiplier", "2"), Nimbus("Min Scrap Count", "5"), Nimbus("Max Scrap Count", "5"));
            Match multiplied = Regex.Match(game.Play("nimbus", "confirm", "land"), @"Scrap value x2: 5 pieces, (\d+) -> (\d+)\.");
            Assert.True(multiplied.Success);
            // The logged value after the multiplier must be exactly twice the value before it.
            Assert.Equal(2 * int.Parse(multiplied.Groups[1].Value), int.Parse(multiplied.Groups[2].Value));
            game.Type("leave");
            game.Set(Game.Moons, "Nimbus", "Min Total Scrap Value", "3");
            // Max Total 1 is below Min Total 3, so both ends collapse to 3, the multiplier line
            // disappears, and the five pieces total 5.
            game.Set(Game.Moons, "Nimbus", "Max Total Scrap Value", "1");
            string landed = game.Type("land");
            Assert.Contains("total target 3 (3-3)", landed);
            Assert.DoesNotContain("Scrap value x2", landed);
            Assert.Contains("Scrap: 5 pieces worth 5 total", landed);
        }

        [Fact]
        public void Auto_scaling_between_two_anchors_and_its_waiting_states()
        {
            using var game = Game.With((Game.General, "Auto Scaling", "Enabled", "true"), (Game.General, "Auto Scaling", "Base Moon", "Nowhere"),
                (Game.General, "D. Extra", "Use MoonTiers On Vanilla Moons", "true"));
            // The missing Base Moon is reported at startup as a waiting state, not an error.
            Assert.Contains("Auto Scaling waiting: no moon called \"Nowhere\" (Base Moon) has a section yet", game.Startup);
            game.Set(Game.General, "Auto Scaling", "Base Moon", "Nimbus");
            game.Set(Game.General, "Auto Scaling", "Peak Moon", "Nimbus");
            // A Peak Moon equal to the Base Moon is rejected, because scaling needs two different
            // tiers.
            Assert.Contains("the Peak Moon needs its own Tier", game.Type("titan"));
            game.Set(Game.General, "Auto Scaling", "Peak Moon", "Verdance");
            game.Set(Game.Moons, "Verdance", "Tier", "5");
            game.Set(Game.Moons, "Verdance", "Interior Size", "2.3");
            game.Set(Game.Moons, "Nimbus", "Tier", "1");
            // Turning off Auto Scale for Titan should leave its own value at 2.2 while
            // Experimentation at tier 3 is scaled.
            game.Set(Game.Moons, "Titan", "Auto Scale", "false");
            game.Set(Game.Moons, "Experimentation", "Tier", "3");
            Assert.Contains("Auto Scaling active: between Nimbus (tier 1.00) and Verdance (tier 5.00)", game.Type("titan"));
            Assert.Contains("Interior Size = 1.57\n", game.Section("Experimentation"));
            Assert.Contains("Min Scrap Count = 13\n", game.Section("Experimentation"));
            Assert.Contains("Interior Size = 2.2\n", game.Section("Titan"));
            game.Set(Game.General, "Auto Scaling", "Growth Per Tier", "1");
            game.Set(Game.General, "Auto Scaling", "Full Tier Bonus", "1");
            game.Type("titan");
            // With growth and bonus both 1, tier 3 sits halfway from tier 1 to 5, and 1.8 is
            // exactly midway between Nimbus's 1.30 and Verdance's 2.3.
            Assert.Contains("Interior Size = 1.8\n", game.Section("Experimentation"));
        }

        [Fact]
        public void Base_prices_come_back_and_tags_follow_their_settings()
        {
            using var game = Game.With(Nimbus("Route Price", "0"), (Game.General, "General", "Locked Tag", ""), Nimbus("Locked", "true"),
                (Game.Moons, "Verdance", "Purchase Mode", "Permanent"));
            // With an empty Locked Tag, a locked moon still shows its weather but gets no tag
            // text.
            Assert.Contains("* Nimbus (Stormy)", game.Type("moons"));
            game.Set(Game.Moons, "Nimbus", "Locked", "false");
            Assert.Contains("is 0.", game.Type("nimbus"));
            game.Set(Game.Moons, "Nimbus", "Route Price", "-1");
            // A Route Price of -1 restores the base price of 250, unlike 0, which makes the route
            // free.
            Assert.Contains("is 250.", game.Type("nimbus"));
            // The starting 1000 minus Verdance's 400 leaves 600; once owned, Verdance costs 0,
            // while Nimbus still charges 250 on each purchase (600 to 350 to 100).
            Assert.Contains("Your new balance is 600.", game.Play("verdance", "confirm"));
            Assert.Contains("* Verdance [OWNED]", game.Type("moons"));
            Assert.Contains("is 0.", game.Type("verdance"));
            Assert.Contains("Your new balance is 350.", game.Play("nimbus", "confirm"));
            Assert.Contains("Your new balance is 100.", game.Play("nimbus", "confirm"));
        }

        [Fact]
        public void Firing_the_crew_clears_the_roster_and_a_reset_save_forgets_it()
        {
            using var game = Game.With((Game.General, "A. General", "Purchase Mode", "Permanent"));
            game.Play("nimbus", "confirm", "verdance", "confirm", "save");
            Assert.Contains("Run over, permanent moon purchases cleared.", game.Type("fired"));
            Assert.DoesNotContain("[OWNED]", game.Type("moons"));
            Assert.Contains("is 250.", game.Type("nimbus"));
            game.Play("reset");
            game.Quit();
            // A second Game on the same directory reloads the saved state, which shows the reset
            // really cleared the stored purchases.
            using var again = new Game(game.Dir);
            Assert.DoesNotContain("permanently purchased moon(s) from the save", again.Startup);
            Assert.DoesNotContain("[OWNED]", again.Type("moons"));
        }

        [Fact]
        public void Free_routes_cost_nothing_unless_the_moon_says_otherwise()
        {
            using var game = Game.With((Game.General, "A. General", "Purchase Mode", "Free"), (Game.Moons, "Verdance", "Purchase Mode", "Vanilla"));
            Assert.Contains("Your new balance is 1000.", game.Play("nimbus", "confirm"));
            // The per-moon Vanilla mode overrides the general Free mode, so Verdance is quoted its
            // 400 again.
            Assert.Contains("is 400.", game.Type("verdance"));
            Assert.Contains("is 700.", game.Type("titan"));
        }

        [Fact]
        public void Hard_Ignore_goes_back_off_while_vanilla_moons_are_not_used()
        {
            using var game = Game.With((Game.General, "D. Extra", "Hard Ignore", "true"));
            Assert.Contains("Hard Ignore set back to false", game.Startup);
            // The reverted value is also written back to the general config file, not only logged.
            Assert.Contains("Hard Ignore = false", game.Read(Game.General));
        }
    }
}
