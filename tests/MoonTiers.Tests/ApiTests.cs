/*
 * Runs the example host inside the test process, once for all of ApiTests. The tests can then call
 * MoonTiersAPI, Plugin's settings and the game objects directly, and read the printed log. The
 * three tests share one game, so each one returns the ship to orbit and undoes any lock, listener
 * or setting it changes. Undo steps sit in finally blocks wherever a failed assertion could
 * otherwise skip them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoonTiers.Example;
using Xunit;

namespace MoonTiers.Tests
{
    /// <summary>The example host in this process, once, for what only code in the game's process can reach.</summary>
    public sealed class HostInProcess : IDisposable
    {
        public readonly Host Host;
        /// <summary>
        /// A new temporary folder per fixture holds the config, plug-in and save folders. Dispose
        /// deletes it with everything inside.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("moontiers-").FullName;

        public HostInProcess()
        {
            Host = new Host(dir, Path.Combine(AppContext.BaseDirectory, "content.txt"), 100000, "LCSaveFile1");
            // Created before Start, which needs it, with this process as the server.
            new Unity.Netcode.NetworkManager(isServer: true);
            Host.Start();
        }

        /// <summary>
        /// Throws unless exactly one level has that planet name.
        /// </summary>
        public SelectableLevel Level(string planetName) => Host.Ship.levels.Single(l => l.PlanetName == planetName);

        /// <summary>Plays the lines and gives back what was printed, the log included.</summary>
        public string Play(params string[] lines)
        {
            var printed = new StringWriter();
            TextWriter console = Console.Out;
            // The plug-ins' log also writes to Console.Out, so swapping the writer captures log
            // lines along with the game's output. The old writer comes back even if a line throws.
            Console.SetOut(printed);
            try { foreach (string line in lines) Host.Do(line); }
            finally { Console.SetOut(console); }
            return printed.ToString();
        }

        public void Dispose() => Directory.Delete(dir, true);
    }

    public class ApiTests : IClassFixture<HostInProcess>
    {
        readonly HostInProcess game;

        public ApiTests(HostInProcess game) { this.game = game; }

        [Fact]
        public void The_API_reads_tiers_overrides_locks_and_tells_of_applied_moons()
        {
            SelectableLevel nimbus = game.Level("77 Nimbus");
            // A tier can be read by level or by name. 77 NIMBUS finds 77 Nimbus, and a name that
            // matches no moon gives -1.
            Assert.Equal(3f, MoonTiersAPI.GetTier(nimbus));
            Assert.Equal(3f, MoonTiersAPI.GetTier("77 NIMBUS"));
            Assert.Equal(-1f, MoonTiersAPI.GetTier("Nowhere"));
            Assert.Equal(4f, MoonTiersAPI.GetAllTiers()[game.Level("404 Verdance")]);

            // A locked moon refuses its route and a hidden one leaves the MOONS page. Setting null
            // afterwards drops both overrides, so later tests see Nimbus as its file sets it.
            MoonTiersAPI.SetLocked(nimbus, true);
            MoonTiersAPI.SetHidden(nimbus, true);
            Assert.True(MoonTiersAPI.IsLocked(nimbus) && MoonTiersAPI.IsHidden(nimbus));
            Assert.Contains("Nimbus is locked.", game.Play("nimbus"));
            Assert.DoesNotContain("Nimbus", game.Play("moons"));
            MoonTiersAPI.SetLocked(nimbus, null);
            MoonTiersAPI.SetHidden(nimbus, null);
            Assert.False(MoonTiersAPI.IsLocked(nimbus) || MoonTiersAPI.IsHidden(nimbus));

            var applied = new List<(SelectableLevel, float)>();
            Action<SelectableLevel, float> listener = (level, tier) => applied.Add((level, tier));
            // A listener that throws must not stop the other listeners or the route. The log names
            // its exception, and the good listener still hears both moons, Titan with tier -1.
            Action<SelectableLevel, float> faulty = (level, tier) => throw new InvalidOperationException("listener fault");
            MoonTiersAPI.OnMoonApplied += listener;
            MoonTiersAPI.OnMoonApplied += faulty;
            string log;
            // The listeners come off in finally, so a failed assertion cannot leave them on the
            // shared game.
            try { log = game.Play("titan", "confirm", "nimbus", "confirm"); }
            finally { MoonTiersAPI.OnMoonApplied -= listener; MoonTiersAPI.OnMoonApplied -= faulty; }
            Assert.Contains((nimbus, 3f), applied);
            Assert.Contains((game.Level("8 Titan"), -1f), applied);
            Assert.Contains("An OnMoonApplied listener threw: System.InvalidOperationException: listener fault", log);
            // Nimbus was routed to last, so it is the current moon.
            Assert.Equal(3f, MoonTiersAPI.GetCurrentTier());
        }

        [Fact]
        public void Scrap_values_changed_after_the_sync_are_set_and_sent_again()
        {
            // leave comes first in case an earlier test left the ship landed, because Land refuses
            // otherwise.
            game.Play("leave", "verdance", "confirm", "land");
            GrabbableObject piece = game.Host.Round.scrapObjects[0];
            int wanted = piece.scrapValue;
            // One piece is changed after MoonTiers set it. The check at four seconds of game time
            // is expected to count it and put the wanted value back.
            piece.SetScrapValue(wanted + 7);
            string log = game.Play("wait 4");
            Assert.Contains("1 of", log);
            Assert.Contains("were changed after MoonTiers set them", log);
            Assert.Equal(wanted, piece.scrapValue);
            Assert.DoesNotContain("Scrap received", log);
            // Back to orbit so the next test can route.
            game.Play("leave");
        }

        [Fact]
        public void The_host_refunds_a_route_to_an_owned_moon_that_a_client_paid_for()
        {
            // The setting lives on the shared game, so it is put back to Vanilla in finally.
            Plugin.PurchaseModeSetting.Value = PurchaseMode.Permanent;
            try
            {
                game.Play("leave", "verdance", "confirm");
                Terminal terminal = game.Host.Terminal;
                int credits = terminal.groupCredits;
                // Calls the server RPC as a client would after paying 400 for Verdance, a moon
                // already owned through the route above. The host is expected to hand the 400
                // back.
                game.Host.Ship.ChangeLevelServerRpc(game.Level("404 Verdance").levelID, credits - 400);
                Assert.Equal(credits, terminal.groupCredits);
            }
            finally { Plugin.PurchaseModeSetting.Value = PurchaseMode.Vanilla; }
        }
    }
}
