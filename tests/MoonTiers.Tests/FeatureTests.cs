/*
 * Each test starts its own game through Game. Most first write settings or moon values into the
 * config, then play typed lines and match the printed output or the config files. Game.General
 * holds the general settings, and Game.Moons holds one [Name] section per moon, named without its
 * number. Edits made with Set while a game is running are expected to count from the next route or
 * landing. A test that restarts the game reopens the same folder through Dir.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace MoonTiers.Tests
{
    /// <summary>One test a feature, each played through the example host.</summary>
    public class FeatureTests
    {
        [Fact]
        public void Load_binds_the_settings_creates_the_moon_file_and_applies_every_hook()
        {
            using var game = new Game();
            // 17 hooks with no other mods installed. The MoonsPlus test below expects 18.
            Assert.Contains("All 17 game hooks applied.", game.Startup);
            Assert.Contains("MoonTiers 2.0.4 loaded.", game.Startup);
            string general = game.Read(Game.General);
            // Each setting is written with its default, here DefaultTierFormat.
            Assert.Contains("Hazard Level Format = {0:0.00}", general);
            Assert.Contains("Locked Tag = [LOCKED]", general);
            Assert.Contains("Scrap Count Scaling = FollowInteriorSize", general);
            Assert.Contains("[Nimbus]", game.Read(Game.Moons));
            // No other mod is installed, so neither the LethalLevelLoader notice nor the price-mod
            // warning may appear.
            Assert.DoesNotContain("LethalLevelLoader", game.Startup);
            Assert.DoesNotContain("These mods also control moon prices", game.Startup);
        }

        [Fact]
        public void Every_moon_gets_a_section_with_its_vanilla_values()
        {
            using var game = new Game();
            string nimbus = game.Section("Nimbus");
            // The trailing \n makes each value match whole, so Tier = 30 would fail. Tier 3 agrees
            // with Nimbus's vanilla hazard B, which DefaultRiskMapText maps to 3.
            Assert.Contains("Tier = 3\n", nimbus);
            Assert.Contains("Min Scrap Count = 12\n", nimbus);
            Assert.Contains("Max Scrap Count = 15\n", nimbus);
            Assert.Contains("Interior Size = 1.3\n", nimbus);
            // The lists keep the content file's names, weights and order.
            Assert.Contains("Inside Enemies = Centipede:30, Flowerman:15\n", nimbus);
            Assert.Contains("Interiors = Facility:100, Mansion:100\n", nimbus);
            Assert.Contains("Scrap Items = Cash register:20, Toy robot:30, Brass bell:30\n", nimbus);
            Assert.Contains("[Verdance]", game.Read(Game.Moons));
        }

        [Fact]
        public void The_tier_takes_the_hazard_level_slot_and_follows_edits()
        {
            using var game = Game.With((Game.Moons, "Nimbus", "Tier", "6.283"));
            // The tier takes the hazard slot in the Hazard Level Format {0:0.00}, so 6.283 shows
            // as 6.28.
            Assert.Contains("[map] Orbiting: 77 Nimbus | Hazard Level: 6.28", game.Play("nimbus", "confirm"));
            // Tier -1 gives the slot back to the vanilla letter. Turning the moon off below does
            // the same even with a tier set.
            game.Set(Game.Moons, "Nimbus", "Tier", "-1");
            Assert.Contains("[map] Orbiting: 77 Nimbus | Hazard Level: B", game.Type("nimbus"));
            game.Set(Game.Moons, "Nimbus", "Tier", "4");
            Assert.Contains("[map] Orbiting: 77 Nimbus | Hazard Level: 4.00", game.Type("nimbus"));
            game.Set(Game.Moons, "Nimbus", "Enabled", "false");
            Assert.Contains("[map] Orbiting: 77 Nimbus | Hazard Level: B", game.Type("nimbus"));
        }

        [Fact]
        public void Routing_and_landing_apply_the_moon_values()
        {
            // Nobody names no enemy, so a warning is expected and only Spectre is kept. Mineshaft
            // is expected to resolve to the interior called Level3Flow. An empty Daytime Enemies
            // is expected to empty that list.
            using var game = Game.With(
                (Game.Moons, "Nimbus", "Min Scrap Count", "3"), (Game.Moons, "Nimbus", "Max Scrap Count", "3"),
                (Game.Moons, "Nimbus", "Interior Size", "2.5"), (Game.Moons, "Nimbus", "Interior Power", "1"),
                (Game.Moons, "Nimbus", "Exterior Power", "2"), (Game.Moons, "Nimbus", "Daytime Power", "3"),
                (Game.Moons, "Nimbus", "Inside Enemies", "Spectre:5, Nobody:3"), (Game.Moons, "Nimbus", "Outside Enemies", "Flowerman:2"),
                (Game.Moons, "Nimbus", "Daytime Enemies", ""), (Game.Moons, "Nimbus", "Interiors", "Mineshaft:1"),
                (Game.Moons, "Nimbus", "Scrap Items", "Gold bar:1"));
            string landed = game.Play("nimbus", "confirm", "land");
            Assert.Contains("no enemy called \"Nobody\"", landed);
            // A 3-3 range fixes the count, so exactly three Gold bar pieces are expected.
            Assert.Contains("Spawning scrap: count 3-3,", landed);
            Assert.Contains("Landed on 77 Nimbus: interior Level3Flow, size 2.50", landed);
            Assert.Contains("Power: inside 1, outside 2, daytime 3", landed);
            Assert.Contains("Inside enemies: Spectre:5\n", landed);
            Assert.Contains("Outside enemies: Flowerman:2\n", landed);
            Assert.Contains("Daytime enemies: none", landed);
            Assert.Matches(@"Scrap: 3 pieces worth \d+ total \(Gold bar \d+, Gold bar \d+, Gold bar \d+\)", landed);
        }

        [Fact]
        public void Edits_count_at_the_next_route_and_landing_without_a_restart()
        {
            // Routing happens before the scrap edits. They can reach the landing only if the
            // values are read again at landing.
            using var game = Game.With();
            game.Play("nimbus", "confirm");
            game.Set(Game.Moons, "Nimbus", "Min Scrap Count", "2");
            game.Set(Game.Moons, "Nimbus", "Max Scrap Count", "2");
            Assert.Contains("Scrap: 2 pieces", game.Type("land"));
            game.Type("leave");
            game.Set(Game.Moons, "Nimbus", "Locked", "true");
            // With reloading on routing turned off, the unlock below is never read, so Nimbus
            // stays locked.
            game.Set(Game.General, "D. Extra", "Reload Config When Routing", "false");
            Assert.Contains("Nimbus is locked.", game.Type("nimbus"));
            game.Set(Game.Moons, "Nimbus", "Locked", "false");
            Assert.Contains("Nimbus is locked.", game.Type("nimbus"));
        }

        [Fact]
        public void The_reference_file_lists_interiors_enemies_and_scrap()
        {
            using var game = new Game();
            string reference = game.Read("MoonTiers_Reference.txt");
            // Interiors are listed by index with the other names that reach them. Enemies are
            // listed with where they spawn, their power and their max. Items are listed with their
            // value range.
            Assert.Contains("#1  Mansion  (also: Level2Flow)", reference);
            Assert.Contains("#3  GrottoFlow", reference);
            Assert.Matches(@"Spectre +\| inside, power 2, max 2", reference);
            Assert.Matches(@"Manticoil +\| daytime, power 1, max 10", reference);
            Assert.Matches(@"Gold bar +\| 102-210", reference);
        }

        [Fact]
        public void A_total_scrap_value_range_sets_the_pieces_and_is_checked_later()
        {
            // Equal bounds of 500 fix the total, whatever the number of pieces.
            using var game = Game.With((Game.Moons, "Nimbus", "Min Total Scrap Value", "500"), (Game.Moons, "Nimbus", "Max Total Scrap Value", "500"));
            Assert.Matches(@"Scrap: \d+ pieces worth 500 total", game.Play("nimbus", "confirm", "land"));
            // The check comes four seconds after landing: nothing at 3 s, then the check at 3 + 1
            // = 4 s.
            Assert.DoesNotContain("Scrap check", game.Type("wait 3"));
            Assert.Matches(@"Scrap check: \d+ pieces worth 500 total, as set\.", game.Type("wait 1"));
        }

        [Fact]
        public void Auto_scaling_from_one_anchor_writes_the_moon_file_once()
        {
            // Nimbus, at tier 3, is the anchor and keeps its values. Higher tiers such as
            // Verdance, at tier 4, are scaled from it. Total scrap value scaling is off.
            using var game = Game.With((Game.General, "Auto Scaling", "Enabled", "true"), (Game.General, "Auto Scaling", "Base Moon", "Nimbus"),
                (Game.General, "Auto Scaling", "Scale Min/Max Total Scrap Value", "false"));
            Assert.Contains("Auto Scaling active: from Nimbus (tier 3.00) upward", game.Startup);
            Assert.Contains("Auto Scaling preview (highest tier ", game.Startup);
            // Exactly one write at startup, not one per later event.
            Assert.Single(Regex.Matches(game.Startup, "Auto Scaling: updated moon values written"));
            string verdance = game.Section("Verdance");
            // One tier above Nimbus, size 1.3 becomes 1.5, scrap 12-15 becomes 14-17, and values
            // are multiplied by 1.62.
            Assert.Contains("Interior Size = 1.5\n", verdance);
            Assert.Contains("Min Scrap Count = 14\n", verdance);
            Assert.Contains("Max Scrap Count = 17\n", verdance);
            Assert.Contains("Interior Power = 9\n", verdance);
            Assert.Contains("Scrap Value Multiplier = 1.62\n", verdance);
            Assert.Contains("Interior Size = 1.3\n", game.Section("Nimbus"));
            // With the new curve settings, routing to Verdance writes the file again, now giving
            // Min Scrap Count 120.
            foreach (var (key, value) in new[] { ("Scrap Count Scaling", "LowHigh"), ("Scrap Count Curve", "Exponential"), ("Growth Per Tier", "1"), ("Full Tier Bonus", "1") })
                game.Set(Game.General, "Auto Scaling", key, value);
            game.Type("verdance");
            Assert.Contains("Min Scrap Count = 120\n", game.Section("Verdance"));
        }

        [Fact]
        public void The_terminal_hides_tags_refuses_and_charges_the_route_price()
        {
            // Nimbus is hidden but still reachable by name at a price of 5. Verdance is listed but
            // refuses its route.
            using var game = Game.With((Game.Moons, "Nimbus", "Hidden", "true"), (Game.Moons, "Nimbus", "Route Price", "5"),
                (Game.Moons, "Verdance", "Locked", "true"));
            string moons = game.Type("moons");
            Assert.DoesNotContain("Nimbus", moons);
            Assert.Contains("* Titan (Foggy)\n", moons);
            // Verdance has no weather, so a space stays before the line break after the locked
            // tag.
            Assert.Contains("* Verdance [LOCKED] \n", moons);
            Assert.Contains("Verdance is locked. Unlock a higher tier to travel here.", game.Type("verdance"));
            // After a refused route no route page is open, so confirm has nothing to act on.
            Assert.Contains("[There was no action supplied with the word.]", game.Type("confirm"));
            Assert.Contains("The cost to route to 77 Nimbus is 5.", game.Type("nimbus"));
            // 995 means 5 was charged, not the vanilla 250.
            Assert.Contains("Your new balance is 995.", game.Type("confirm"));
        }

        [Fact]
        public void A_permanent_purchase_routes_free_and_survives_a_restart()
        {
            using var game = Game.With((Game.General, "A. General", "Purchase Mode", "Permanent"));
            // Nimbus costs its vanilla 250: 1000 - 250 = 750. Verdance's 400 then leaves 350, and
            // the owned Nimbus costs 0, so the balance stays 350.
            Assert.Contains("Your new balance is 750.", game.Play("nimbus", "confirm"));
            game.Play("verdance", "confirm");
            Assert.Contains("* Nimbus [OWNED] (Stormy)", game.Type("moons"));
            Assert.Contains("The cost to route to 77 Nimbus is 0.", game.Type("nimbus"));
            Assert.Contains("Your new balance is 350.", game.Type("confirm"));
            // The game is saved, quit and started again on the same folder, and the purchases must
            // come back from the save.
            game.Type("save");
            game.Quit();
            using var again = new Game(game.Dir);
            Assert.Contains("Loaded 2 permanently purchased moon(s) from the save.", again.Startup);
            Assert.Contains("* Nimbus [OWNED]", again.Type("moons"));
        }

        [Fact]
        public void A_joining_client_gets_the_hosts_permanent_purchases()
        {
            var permanent = (Game.General, "A. General", "Purchase Mode", "Permanent");
            string port = Game.FreePort();
            using var host = new Game(Game.Folder(permanent), "--credits", "1000", "--host", port);
            // A client that joins before any purchase receives an empty list and shows no [OWNED]
            // tag.
            using (var first = new Game(Game.Folder(permanent), "--client", port))
            {
                first.WaitFor("Received 0 permanently purchased moon(s) from the host.");
                Assert.DoesNotContain("[OWNED]", first.Type("moons"));
            }
            // After the host buys Nimbus, a newly joining client receives it and routes there
            // free, keeping all 1000 credits.
            host.Play("nimbus", "confirm");
            using var client = new Game(Game.Folder(permanent), "--credits", "1000", "--client", port);
            client.WaitFor("Received 1 permanently purchased moon(s) from the host.");
            Assert.Contains("* Nimbus [OWNED]", client.Type("moons"));
            Assert.Contains("Your new balance is 1000.", client.Play("nimbus", "confirm"));
        }

        [Fact]
        public void A_route_page_shows_the_moon_info_its_switches_ask_for()
        {
            using var game = Game.With();
            // By default the line shows the scrap count, the value multiplier, the interior
            // chances and the power. Facility:100, Mansion:100 gives 50% each.
            Assert.Contains("ROUTING TO Nimbus: scrap 12-15 | value x1 | interiors Facility 50%, Mansion 50% | power 7 inside / 6 outside / 4 daytime\n",
                game.Type("nimbus"));
            // Titan is a vanilla moon, which MoonTiers leaves alone by default, so it gets no
            // line.
            Assert.DoesNotContain("ROUTING TO", game.Type("titan"));
            game.Set(Game.General, "C. Terminal Display", "Show Size", "true");
            game.Set(Game.General, "C. Terminal Display", "Show Scrap", "false");
            game.Set(Game.Moons, "Nimbus", "Min Total Scrap Value", "300");
            game.Set(Game.Moons, "Nimbus", "Max Total Scrap Value", "500");
            // #2 names an interior by index, here Mineshaft. Weights 3 and 1 give 75% and 25%. A
            // total value range takes the multiplier's place on the line.
            game.Set(Game.Moons, "Nimbus", "Interiors", "Facility:3, #2:1");
            Assert.Contains("ROUTING TO Nimbus: value 300-500 total | interiors Facility 75%, Mineshaft 25% | power 7 inside / 6 outside / 4 daytime | size x1.3\n",
                game.Type("nimbus"));
            game.Set(Game.General, "C. Terminal Display", "Show Moon Info While Routing", "false");
            Assert.DoesNotContain("ROUTING TO", game.Type("nimbus"));
        }

        [Fact]
        public void With_the_master_switch_off_MoonTiers_changes_nothing()
        {
            // Every moon edit here would show if it were applied. Instead the vanilla values must
            // appear: prices of 400 and 250, and size 1.30.
            using var game = Game.With((Game.General, "A. General", "Enabled", "false"), (Game.Moons, "Nimbus", "Hidden", "true"),
                (Game.Moons, "Nimbus", "Interior Size", "2.5"), (Game.Moons, "Nimbus", "Route Price", "5"), (Game.Moons, "Verdance", "Locked", "true"));
            string moons = game.Type("moons");
            Assert.Contains("* Nimbus (Stormy)", moons);
            Assert.Contains("* Verdance \n", moons);
            Assert.Contains("The cost to route to 404 Verdance is 400.", game.Type("verdance"));
            string nimbus = game.Type("nimbus");
            Assert.Contains("The cost to route to 77 Nimbus is 250.", nimbus);
            Assert.DoesNotContain("ROUTING TO", nimbus);
            string landed = game.Play("confirm", "land");
            Assert.Contains("Hazard Level: B", landed);
            Assert.Contains("size 1.30", landed);
        }

        [Fact]
        public void Vanilla_moons_are_left_alone_unless_MoonTiers_is_used_on_them()
        {
            using var game = Game.With((Game.Moons, "Titan", "Interior Size", "3"));
            Assert.DoesNotContain("Titan", game.Startup);
            // Titan's Interior Size 3 is ignored, so the vanilla S+ and 2.20 remain and startup
            // never names Titan.
            Assert.Contains("Hazard Level: S+", game.Play("titan", "confirm"));
            Assert.Contains("size 2.20", game.Type("land"));
            game.Quit();

            // Written while the game is stopped, so the switch counts from the next start.
            Game.Set(game.Dir, Game.General, "D. Extra", "Use MoonTiers On Vanilla Moons", "true");
            using var used = new Game(game.Dir, "--credits", "5000");
            Assert.Contains("Registered moon \"8 Titan\" as [Titan].", used.Startup);
            // S+ now becomes tier 6 through DefaultRiskMapText and shows as 6.00, and size 3
            // applies.
            Assert.Contains("Hazard Level: 6.00", used.Play("titan", "confirm"));
            Assert.Contains("size 3.00", used.Play("land", "leave"));
            // After Hard Ignore and a route to Nimbus, Titan is vanilla again, yet its section
            // stays in the moon file.
            used.Set(Game.General, "D. Extra", "Hard Ignore", "true");
            used.Type("nimbus");
            Assert.Contains("Hazard Level: S+", used.Play("titan", "confirm"));
            Assert.Contains("size 2.20", used.Type("land"));
            Assert.Contains("[Titan]", used.Read(Game.Moons));
        }

        [Fact]
        public void LethalLevelLoader_carries_the_route_prices_and_gives_the_base_prices()
        {
            // LethalLevelLoader gets the price 5 at startup. Route Price -1 then brings back the
            // base price of 250 on the next route page.
            using var game = new Game(Game.WithOtherMods(Game.Folder((Game.Moons, "Nimbus", "Route Price", "5"))), "--credits", "1000");
            Assert.Contains("LethalLevelLoader found: route prices will be set through it as well.", game.Startup);
            Assert.Contains("[Info   :LethalLevelLoader] 77 Nimbus route price 5.", game.Startup);
            game.Set(Game.Moons, "Nimbus", "Route Price", "-1");
            string page = game.Type("nimbus");
            Assert.Contains("77 Nimbus route price 250.", page);
            Assert.Contains("The cost to route to 77 Nimbus is 250.", page);
        }

        [Fact]
        public void MoonsPlus_gives_the_Route_Price_and_the_other_price_mods_are_named()
        {
            // With MoonsPlus installed, one more hook is applied and both price mods are named in
            // one warning. The moonsplus command shows MoonTiers' price 5 for Nimbus and the base
            // price 400 for Verdance.
            using var game = new Game(Game.WithOtherMods(Game.Folder((Game.Moons, "Nimbus", "Route Price", "5"))));
            Assert.Contains("Compatibility enabled: darmuh's MoonsPlus (prices).", game.Startup);
            Assert.Contains("All 18 game hooks applied.", game.Startup);
            Assert.Contains("These mods also control moon prices and override MoonTiers' Route Price (and Hidden/Locked/Purchase Mode): " +
                "LethalMoonUnlocks, MoonsPlus. Set prices in one place only.", game.Startup);
            string prices = game.Type("moonsplus");
            Assert.Contains("* 77 Nimbus $5\n", prices);
            Assert.Contains("* 404 Verdance $400\n", prices);
        }
    }
}
