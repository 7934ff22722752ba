using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MoonTiers
{
    internal static class Patches
    {
        // Retry point: moons added by other mods may only be loaded by now, so register them again.
        static void MenuManager_Start()
        {
            MoonManager.RegisterLoadedLevels();
        }

        // Collect moons once the ship (and moon array) exists
        static void StartOfRound_Start(StartOfRound __instance)
        {
            // Registration comes first because the reference file, ApplyAll and ApplyPrices all
            // read the registered entries.
            MoonManager.RegisterAll(__instance.levels);
            MoonManager.RegisterLoadedLevels();
            MoonManager.WriteReferenceFile();
            MoonManager.ApplyAll();
            AutoScaling.LogCurve();
            // Prices go last so they are computed from the values ApplyAll just set.
            TerminalControl.ApplyPrices();
        }

        // Every time we route to a new moon (before landing) apply its values
        static void StartOfRound_ChangeLevel(StartOfRound __instance)
        {
            // The file is re-read before Apply, so this route already uses the edited values.
            if (Plugin.ReloadOnRoute.Value) MoonManager.Reload();
            MoonManager.Apply(__instance.currentLevel);
        }

        // Interior moons load via RoundManager instead, apply here too
        static void RoundManager_LoadNewLevel(object[] __args)
        {
            // The level is picked by argument type, not position; if no argument is a
            // SelectableLevel, null is passed on to Apply.
            var level = __args?.OfType<SelectableLevel>().FirstOrDefault();
            if (Plugin.ReloadOnRoute.Value) MoonManager.Reload();
            MoonManager.Apply(level);
        }

        // Apply once more when the floor is generated
        static void RoundManager_GenerateNewFloor(RoundManager __instance)
        {
            // Third application for the same landing; Apply runs again on the level RoundManager
            // now holds.
            MoonManager.Apply(__instance.currentLevel);
        }

        // Scrap value control: arm around scrap generation only
        static void RoundManager_SpawnScrapInLevel(RoundManager __instance)
            => ScrapValueControl.Arm(__instance);
        static void RoundManager_SpawnScrapInLevel_Post(RoundManager __instance)
            => ScrapValueControl.Disarm(__instance);
        static void RoundManager_SyncScrapValues(object[] __args)
        {
            // Both arrays are found by type. The references may be missing; OnValuesSent then
            // changes the values but sets no objects.
            var values = __args?.OfType<int[]>().FirstOrDefault();
            var refs = __args?.OfType<NetworkObjectReference[]>().FirstOrDefault();
            if (values != null) ScrapValueControl.OnValuesSent(values, refs);
        }
    }

    // -------- Scrap value control (per moon: Scrap Value Multiplier + Min/Max Total Scrap Value) --------
    // Armed by RoundManager.SpawnScrapInLevel. The rolled values are changed when they are synced
    // (SyncScrapValuesClientRpc), then set on the spawned objects and checked again a little later.
    // Two optional halves:
    //  - Multiplier: multiply every rolled value, once.
    //  - Total range: pick a random total between Min and Max and rescale the rolled values to it.
    // The total range overrides the multiplier (the two are incompatible).
    internal static class ScrapValueControl
    {
        /// <summary>
        /// Shared state between Arm and the next value sync; it holds one spawn at a time.
        /// </summary>
        static bool armed, totalArmed;
        static int pendingTarget = -1;
        static float pendingMult = 1f;
        static string pendingMoon;
        static bool resending;

        internal static void Arm(RoundManager rm)
        {
            // Reset first, so every early return below leaves the control disarmed and nothing
            // from the previous landing carries over.
            armed = totalArmed = false; pendingTarget = -1; pendingMult = 1f;
            var level = rm != null ? rm.currentLevel : null;
            pendingMoon = level != null ? level.PlanetName : "?";
            if (level == null || !MoonManager.Entries.TryGetValue(level, out var entry))
                { Plugin.Log.LogWarning($"[{pendingMoon}] Scrap is spawning but this moon has no MoonTiers section; scrap value left alone."); return; }
            if (!entry.Enabled.Value || !Plugin.ConfigEnabled.Value) return;
            // A negative multiplier counts as 0; since every piece is later floored at 1, that
            // gives value 1 per piece.
            pendingMult = Math.Max(0f, entry.ScrapValueMultiplier.Value);
            int lo = entry.MinTotalScrapValue.Value, hi = entry.MaxTotalScrapValue.Value;
            // The total range is on only when both Min and Max are 0 or more; a negative value on
            // either side turns it off.
            if (lo >= 0 && hi >= 0)
            {
                // Max below Min is treated as Min. Range's upper bound is exclusive for ints,
                // hence +1: Min 300, Max 500 picks from 300 to 500 inclusive.
                if (hi < lo) hi = lo;
                pendingTarget = UnityEngine.Random.Range(lo, hi + 1);
                totalArmed = true;
            }
            armed = true;
            Plugin.Log.LogInfo($"[{pendingMoon}] Spawning scrap: count {level.minScrap}-{level.maxScrap - 1}, value x{pendingMult:0.##}" +
                               (totalArmed ? $", total target {pendingTarget} ({lo}-{hi})." : ", no total range."));
        }

        // Generation is over: a spawn whose sync was empty or never came leaves nothing armed
        // for a later, unrelated sync.
        internal static void Disarm(RoundManager rm) { armed = totalArmed = false; }

        internal static void OnValuesSent(int[] values, NetworkObjectReference[] refs)
        {
            if (values == null || values.Length == 0) return;
            // Summed as long so a large roll cannot overflow int.
            long rolled = values.Sum(v => (long)v);
            // Not armed means a sync outside our spawn or our own resend; resending suppresses the
            // log for the latter.
            if (!armed)
            {
                if (!resending)
                    Plugin.Log.LogInfo($"[{pendingMoon}] Scrap received: {values.Length} pieces worth {rolled} total.");
                return;
            }
            // Disarmed before the work, so only the first sync after Arm is changed, even if the
            // step below throws.
            armed = false;
            try { ApplyAndVerify(values, refs, rolled); }
            catch (Exception e) { Plugin.Log.LogError($"[{pendingMoon}] Scrap value step failed: {e}"); }
        }

        static void ApplyAndVerify(int[] values, NetworkObjectReference[] refs, long rolled)
        {
            // The multiplier is skipped when a total range is set, and when it is within 0.0001 of
            // 1.
            if (!totalArmed && Math.Abs(pendingMult - 1f) > 0.0001f)
            {
                for (int i = 0; i < values.Length; i++)
                    values[i] = Math.Max(1, (int)Math.Round(values[i] * pendingMult));
                Plugin.Log.LogInfo($"[{pendingMoon}] Scrap value x{pendingMult:0.##}: {values.Length} pieces, {rolled} -> {values.Sum(v => (long)v)}.");
            }
            // The array is changed in place, so the edits reach whoever passed it in.
            if (totalArmed) Rescale(values);
            // Without one reference per value, objects can't be paired with values, so only the
            // array is changed.
            if (refs == null || refs.Length != values.Length) return;
            // A private copy, so later changes to the shared array don't move the values we check
            // against.
            int[] wanted = (int[])values.Clone();
            SetOnObjects(refs, wanted);
            var rm = RoundManager.Instance; if (rm == null) return;
            // Verification runs as a coroutine on RoundManager; without an instance there is no
            // later check.
            rm.StartCoroutine(VerifyLater(rm, refs, wanted, pendingMoon));
        }

        // Objects are matched to the values by the synced references, so an object a mod deleted
        // never gets the wrong number.
        static void SetOnObjects(NetworkObjectReference[] refs, int[] values)
        {
            for (int i = 0; i < refs.Length; i++)
            {
                // An unresolved reference is skipped but its index still advances, keeping the
                // other objects paired with their own values.
                if (!refs[i].TryGet(out var net) || net == null) continue;
                var go = net.GetComponent<GrabbableObject>();
                if (go != null && go.scrapValue != values[i]) go.SetScrapValue(values[i]);
            }
        }
        /// <summary>
        /// found counts objects that still resolve; differ counts those whose value no longer
        /// matches wanted.
        /// </summary>
        static long ActualTotal(NetworkObjectReference[] refs, out int found, out int differ, int[] wanted)
        {
            long t = 0; found = 0; differ = 0;
            for (int i = 0; i < refs.Length; i++)
            {
                if (!refs[i].TryGet(out var net) || net == null) continue;
                var go = net.GetComponent<GrabbableObject>(); if (go == null) continue;
                found++; t += go.scrapValue;
                if (go.scrapValue != wanted[i]) differ++;
            }
            return t;
        }

        // Something could still come after our sync (a slow RPC, another mod), so check the
        // values again after the send, twice, and set and resend them if they changed.
        static System.Collections.IEnumerator VerifyLater(RoundManager rm, NetworkObjectReference[] refs, int[] wanted, string moon)
        {
            long expected = wanted.Sum(v => (long)v);
            // Two checks, 4 seconds apart, up to about 8 seconds after the sync; a change made
            // after the second check is not corrected.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                yield return new WaitForSeconds(4f);
                long t = ActualTotal(refs, out int found, out int differ, wanted);
                if (differ == 0) { Plugin.Log.LogInfo($"[{moon}] Scrap check: {found} pieces worth {t} total, as set."); yield break; }
                Plugin.Log.LogWarning($"[{moon}] Scrap check {attempt}: {differ} of {found} pieces were changed after " +
                                      $"MoonTiers set them (now worth {t}, should be {expected}). Another mod is overwriting scrap " +
                                      $"values; setting them again.");
                SetOnObjects(refs, wanted);
                try
                {
                    // Our own RPC call passes through OnValuesSent again; armed is already false,
                    // and this flag stops it being logged as received scrap.
                    resending = true;
                    // Cloned so nothing holding the sent array can change wanted.
                    rm.SyncScrapValuesClientRpc(refs, (int[])wanted.Clone());
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[{moon}] Couldn't resend scrap values: " + e.Message); }
                finally { resending = false; }
            }
        }

        // Independent of the multiplier (mutually exclusive per our chosen behavior).
        // Total range setting: target a random total between Min and Max for this
        // landing. Every value is scaled by target/rolled, rounded, floored at 1, and the
        // rounding remainder goes to the most valuable piece so nothing is lost in rounding.
        internal static void Rescale(int[] values)
        {
            if (!totalArmed) return;
            // One shot per Arm.
            totalArmed = false;
            if (values.Length == 0) return;
            int target = pendingTarget;
            long rolled = values.Sum(v => (long)v);
            // A rolled total of 0 gives nothing to scale, so the values stay as rolled.
            if (rolled <= 0) return;
            double ratio = (double)target / rolled;
            int best = 0; long sum = 0;
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = Math.Max(1, (int)Math.Round(values[i] * ratio));
                // Strict > keeps the earliest index among equal values.
                sum += values[i]; if (values[i] > values[best]) best = i;
            }
            // The floor of 1 means the total can't go below the piece count: five pieces with
            // target 3 stay at 5.
            values[best] = Math.Max(1, values[best] + (int)(target - sum));
            // The average uses integer division.
            Plugin.Log.LogInfo($"[{pendingMoon}] Filled scrap total: {values.Length} pieces, rolled {rolled} -> {values.Sum()} (target {target}), about {values.Sum() / values.Length} each.");
        }
    }
}
