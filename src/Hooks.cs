/*
 * Applies MoonTiers' Harmony patches at startup and reads and writes route prices on
 * LethalLevelLoader through reflection. ApplyAll creates one Harmony instance and sends every hook
 * through Patch, which counts each success or failure and records failed names for the closing log
 * summary. ApplyAll then subscribes OnSceneLoaded, which rescans moons through MoonManager after
 * every scene load. LLL resolves its reflection members once, on the first Present query. Find
 * walks All to map a level to its ExtendedLevel, and TryOriginalPrice and SetPrice share the
 * Original cache, so the first price seen for a level stays available after SetPrice overwrites
 * it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoonTiers
{
    /// <summary>
    /// All Harmony patches carried by MoonTiers, applied one at a time, each
    /// wrapped in a try/catch. A patch that refuses to apply (a changed game
    /// version, a signature that differs from what we compiled against)
    /// should cost us one feature rather than the mod.
    /// </summary>
    internal static class Hooks
    {
        /// <summary>
        /// Holds "Type.Method" names of hooks that could not be applied. The closing error log
        /// joins them, and PatchOptional looks a name up here to decide whether to report
        /// compatibility.
        /// </summary>
        internal static readonly List<string> Failed = new List<string>();

        /// <summary>
        /// Patch uses this inside its try block, so a call made before ApplyAll assigns it is
        /// logged as a failed hook rather than thrown.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// The ok and failed counters add up to the number of Patch calls made, including the
        /// optional one when its type is loaded.
        /// </summary>
        private static int ok;
        private static int failed;

        internal static void ApplyAll()
        {
            harmony = new Harmony(Plugin.GUID);

            // Each Patch call succeeds or fails on its own, so a missing game method removes only
            // that feature.
            Patch(typeof(MenuManager), "Start", typeof(Patches), postfix: "MenuManager_Start");

            // StartOfRound.Start is hooked again below with PurchasePatches. These are separate
            // Patch calls, so each is counted on its own and one can fail without the other.
            Patch(typeof(StartOfRound), "Start", typeof(Patches), postfix: "StartOfRound_Start");
            Patch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevel), typeof(Patches), postfix: "StartOfRound_ChangeLevel");
            Patch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel), typeof(Patches),
                prefix: "RoundManager_LoadNewLevel");
            Patch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor), typeof(Patches),
                prefix: "RoundManager_GenerateNewFloor");
            // A prefix and a postfix go through one Patch call. If either patch method cannot be
            // found, neither is applied and the hook counts as one failure.
            Patch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel), typeof(Patches),
                prefix: "RoundManager_SpawnScrapInLevel", postfix: "RoundManager_SpawnScrapInLevel_Post");
            Patch(typeof(RoundManager), nameof(RoundManager.SyncScrapValuesClientRpc), typeof(Patches),
                prefix: "RoundManager_SyncScrapValues");

            Patch(typeof(Terminal), "Start", typeof(TerminalPatches), postfix: "Terminal_Start");
            // runLast gives the prefix Priority.Last, so Harmony runs it after other prefixes on
            // the same method.
            Patch(typeof(Terminal), nameof(Terminal.LoadNewNode), typeof(TerminalPatches),
                prefix: "Terminal_LoadNewNode", runLast: true);
            Patch(typeof(Terminal), nameof(Terminal.LoadNewNodeIfAffordable), typeof(TerminalPatches),
                prefix: "Terminal_LoadNewNodeIfAffordable", runLast: true);
            Patch(typeof(Terminal), "TextPostProcess", typeof(TerminalPatches),
                prefix: "Terminal_TextPostProcess_Pre", postfix: "Terminal_TextPostProcess");

            Patch(typeof(StartOfRound), "Start", typeof(PurchasePatches), postfix: "StartOfRound_Start");
            Patch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevelClientRpc), typeof(PurchasePatches), postfix: "ChangeLevelClientRpc");
            Patch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevelServerRpc), typeof(PurchasePatches), prefix: "ChangeLevelServerRpc");
            Patch(typeof(StartOfRound), "ResetShip", typeof(PurchasePatches), postfix: "ResetShip");
            Patch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues), typeof(PurchasePatches), postfix: "ResetSavedGameValues");
            Patch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame), typeof(PurchasePatches), postfix: "SaveGame");

            // Applied only when that type is loaded. If it is absent, nothing is logged or counted
            // as failed.
            PatchOptional("TerminalStuff.MoonsTweaks.MoonInfo", "GetPrice", typeof(CompatPatches), postfix: "DarmuhMoonsPlus_GetPrice",
                label: "darmuh's MoonsPlus (prices)");

            // ok includes the optional hook here when it was applied.
            if (failed == 0)
            {
                Plugin.Log.LogInfo($"All {ok} game hooks applied.");
            }
            else
            {
                Plugin.Log.LogError($"{ok} game hooks applied, {failed} FAILED: {string.Join(", ", Failed)}. Paste this log to get it fixed.");
            }

            // Each call of ApplyAll adds another subscription, and OnSceneLoaded then runs once
            // per subscription on every scene load.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void Patch(Type target, string method, Type patchClass,
            string prefix = null, string postfix = null, bool runLast = false)
        {
            // The name is built before the try so the catch can record it. PatchOptional relies on
            // this exact "Type.Method" form.
            var name = target.Name + "." + method;
            try
            {
                var original = AccessTools.Method(target, method);
                // A missing game method is turned into an exception so the catch handles it like
                // any other failure.
                if (original == null)
                {
                    throw new MissingMethodException(target.Name, method);
                }
                // RequireMethod throws when the patch class has no method of that name, so a
                // misspelled patch name also lands in the catch.
                HarmonyMethod pre = prefix != null ? new HarmonyMethod(RequireMethod(patchClass, prefix)) : null;
                if (pre != null && runLast)
                {
                    // Priority applies only to the prefix. A postfix keeps Harmony's default
                    // priority even with runLast.
                    pre.priority = Priority.Last;
                }
                HarmonyMethod post = postfix != null ? new HarmonyMethod(RequireMethod(patchClass, postfix)) : null;
                harmony.Patch(original, prefix: pre, postfix: post);
                ok++;
            }
            catch (Exception ex)
            {
                failed++;
                Failed.Add(name);
                Plugin.Log.LogError($"Couldn't hook {name}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static void PatchOptional(string typeName, string method, Type patchClass,
            string postfix, string label)
        {
            var target = AccessTools.TypeByName(typeName);
            if (target == null)
            {
                return;
            }
            Patch(target, method, patchClass, postfix: postfix);
            // Matches the name Patch records, so a failure here suppresses the compatibility
            // message.
            if (!Failed.Contains(target.Name + "." + method))
            {
                Plugin.Log.LogInfo($"Compatibility enabled: {label}.");
            }
        }

        private static MethodInfo RequireMethod(Type type, string name)
        {
            // Returns the method or throws, letting Patch treat a missing patch method as a failed
            // hook.
            return AccessTools.Method(type, name) ?? throw new MissingMethodException(type.Name, name);
        }

        /// <summary>
        /// Rescans the moons each time a scene finishes loading.
        /// </summary>
        /// <param name="scene">The scene that just finished loading.</param>
        /// <param name="mode">How it was loaded.</param>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Errors are caught and logged with the full exception so a failed scan does not
            // escape the sceneLoaded callback.
            try
            {
                MoonManager.RegisterLoadedLevels();
                // StartOfRound's level list is registered only when an instance exists.
                // RegisterLoadedLevels runs either way.
                if (StartOfRound.Instance != null)
                {
                    MoonManager.RegisterAll(StartOfRound.Instance.levels);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Moon scan after loading scene \"{scene.name}\" failed: {ex}");
            }
        }
    }
    /// <summary>
    /// LethalLevelLoader (LLL) support. Route prices are written through its
    /// own API, found once via reflection so no reference to the assembly is
    /// needed at compile time.
    /// </summary>
    internal static class LLL
    {
        /// <summary>
        /// Route price first read per level, keyed by the SelectableLevel object. TryOriginalPrice
        /// and SetPrice fill it before any write, so it keeps the value from before MoonTiers
        /// changed it.
        /// </summary>
        private static readonly Dictionary<SelectableLevel, int> Original = new Dictionary<SelectableLevel, int>();
        /// <summary>
        /// Once set, lookup is never retried, even if it failed or found only some members.
        /// </summary>
        private static bool initDone;
        private static PropertyInfo extendedLevelsProp;
        private static MemberInfo selectableMember;
        private static PropertyInfo routePriceProp;
        private static bool warned;

        internal static bool Present
        {
            get
            {
                Init();
                // All three members must resolve. If any is null, All yields nothing and the price
                // methods return without effect.
                return extendedLevelsProp != null && routePriceProp != null && selectableMember != null;
            }
        }

        private static void Init()
        {
            if (initDone)
            {
                return;
            }
            // Set before the lookup because the Present check below calls Init again. That nested
            // call returns at once instead of recursing.
            initDone = true;
            try
            {
                var patchedType = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
                var extendedType = AccessTools.TypeByName("LethalLevelLoader.ExtendedLevel");
                if (patchedType == null || extendedType == null)
                {
                    return;
                }
                extendedLevelsProp = AccessTools.Property(patchedType, "ExtendedLevels");
                routePriceProp = AccessTools.Property(extendedType, "RoutePrice");
                // SelectableLevel is tried as a field first, then as a property, and kept as a
                // MemberInfo. All casts it back to whichever kind was found.
                selectableMember = (MemberInfo)AccessTools.Field(extendedType, "SelectableLevel")
                    ?? AccessTools.Property(extendedType, "SelectableLevel");
                if (Present)
                {
                    Plugin.Log.LogInfo("LethalLevelLoader found: route prices will be set through it as well.");
                }
                else
                {
                    Plugin.Log.LogWarning("LethalLevelLoader found, but its price settings couldn't be located; prices are only set on the terminal pages.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("LethalLevelLoader support disabled: " + ex.Message);
            }
        }

        /// <summary>
        /// Every (ExtendedLevel, SelectableLevel) pair LLL knows about.
        /// </summary>
        private static IEnumerable<(object ext, SelectableLevel level)> All()
        {
            if (!Present)
            {
                yield break;
            }
            System.Collections.IEnumerable list = null;
            try
            {
                // Read as a static property on each enumeration. An exception or a non-enumerable
                // value gives an empty sequence.
                list = extendedLevelsProp.GetValue(null) as System.Collections.IEnumerable;
            }
            catch
            {
            }
            if (list == null)
            {
                yield break;
            }
            foreach (var ext in list)
            {
                if (ext == null)
                {
                    continue;
                }
                SelectableLevel level = null;
                try
                {
                    // Only the cast matching the stored member kind yields a value. A wrong type
                    // or a thrown getter leaves level null, and that entry is skipped.
                    level = (selectableMember as FieldInfo)?.GetValue(ext) as SelectableLevel
                        ?? (selectableMember as PropertyInfo)?.GetValue(ext) as SelectableLevel;
                }
                catch
                {
                }
                if (level != null)
                {
                    yield return (ext, level);
                }
            }
        }

        private static object Find(SelectableLevel level)
        {
            // Linear scan through reflection on every call. The first ExtendedLevel whose level
            // equals the argument wins.
            foreach (var entry in All())
            {
                if (entry.level == level)
                {
                    return entry.ext;
                }
            }
            return null;
        }

        /// <summary>
        /// The route price LLL had for this level when it was first read.
        /// </summary>
        internal static bool TryOriginalPrice(SelectableLevel level, out int price)
        {
            price = 0;
            if (level == null)
            {
                return false;
            }
            // Cached prices take precedence. For example, if LLL had 700 and SetPrice later wrote
            // 500, this still returns 700.
            if (Original.TryGetValue(level, out price))
            {
                return true;
            }
            var ext = Find(level);
            if (ext == null)
            {
                return false;
            }
            try
            {
                // If the value is not a boxed int the cast throws, and the method returns false
                // with price 0.
                price = (int)routePriceProp.GetValue(ext);
            }
            catch
            {
                return false;
            }
            Original[level] = price;
            return true;
        }

        internal static void SetPrice(SelectableLevel level, int price)
        {
            var ext = Find(level);
            if (ext == null)
            {
                return;
            }
            try
            {
                // The existing price is cached before the first write so TryOriginalPrice can
                // still report it afterwards.
                if (!Original.ContainsKey(level))
                {
                    Original[level] = (int)routePriceProp.GetValue(ext);
                }
                // Writes only when the price differs, so repeated calls with the same value leave
                // LLL untouched.
                if ((int)routePriceProp.GetValue(ext) != price)
                {
                    routePriceProp.SetValue(ext, price);
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged. Later failures, including ones that leave
                // Original unrecorded, are silent.
                if (!warned)
                {
                    Plugin.Log.LogWarning("Couldn't set a LethalLevelLoader route price: " + ex.Message);
                }
                warned = true;
            }
        }
    }
}
