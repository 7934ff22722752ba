using System;
using System.Collections.Generic;
using System.Linq;

namespace MoonTiers
{
    /// Public API for other Lethal Company mods. MoonTiers has no install dependency on you: the
    /// safest pattern is a soft dependency (MissingDependency added to yours *without* BepInDependency,
    /// so the load order stays MoonTiers -> you), check your config's own toggle, then this:
    ///
    ///     float tier = MoonTiers.MoonTiersAPI.GetTier(level);     // -1 if MoonTiers isn't handling the moon
    ///     MoonTiers.MoonTiersAPI.OnMoonApplied += (lvl, t) => Apply(MyMoonData.For(lvl, t));  // t = -1 for "vanilla"
    ///
    /// Everything here reads live state, so it's safe to call whenever you like.
    public static class MoonTiersAPI
    {
        /// <summary>
        /// Fires after MoonTiers applies its values to a moon (including the <c>-1</c> "nothing special" case,
        /// which covers SelectableLevels MoonTiers doesn't know about - e.g. other mods' moons).
        /// Parameters: the level, and its tier index, or -1 if MoonTiers isn't handling it.
        /// Subscribers must not throw - MoonTiers catches and logs the exception, but call order across mods is not promised.
        /// </summary>
        public static event Action<SelectableLevel, float> OnMoonApplied;

        /// <summary>The moon's tier index (the integer part is its tier number), or <c>-1</c> if MoonTiers isn't handling it.</summary>
        public static float GetTier(SelectableLevel level)
        {
            // A null level, an unregistered level and a registered but disabled moon all report
            // -1, so callers cannot tell the three apart.
            if (level == null || !MoonManager.Entries.TryGetValue(level, out MoonEntry entry) || !entry.Enabled.Value || !Plugin.ConfigEnabled.Value)
                return -1f;
            return entry.Tier.Value;
        }
        /// <summary>As <see cref="GetTier(SelectableLevel)"/>, but by planet name.</summary>
        public static float GetTier(string planetName)
        {
            // Names are compared ignoring case and the first registered match wins; with no match
            // the level is null, which GetTier turns into -1.
            var level = MoonManager.Entries.Keys.FirstOrDefault(l =>
                string.Equals(l.PlanetName, planetName, StringComparison.OrdinalIgnoreCase));
            return GetTier(level);
        }
        /// <summary>Every registered moon and its tier index. Empty until moons have been registered.</summary>
        public static IReadOnlyDictionary<SelectableLevel, float> GetAllTiers()
            => MoonManager.Entries.Keys.ToDictionary(l => l, GetTier);
        /// <summary>The tier of the moon you're currently routed to / standing on, or <c>-1</c>.</summary>
        public static float GetCurrentTier()
            => GetTier(StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null);

        // --- MoonTiers' own locks (per-moon settings + runtime overrides). ---
        public static bool IsLocked(SelectableLevel level) => TerminalControl.IsLocked(level);
        public static bool IsHidden(SelectableLevel level) => TerminalControl.IsHidden(level);
        /// <summary>Runtime override of a moon's Locked setting. <c>null</c> clears it.</summary>
        public static void SetLocked(SelectableLevel level, bool? locked)
        {
            if (level == null) return;
            // The override is kept per level and wins over the moon's Locked setting; passing null
            // removes it so the setting applies again.
            if (locked.HasValue) TerminalControl.LockOverride[level] = locked.Value;
            else TerminalControl.LockOverride.Remove(level);
        }
        public static void SetHidden(SelectableLevel level, bool? hidden)
        {
            if (level == null) return;
            // Same rule as SetLocked: null removes the override instead of storing false.
            if (hidden.HasValue) TerminalControl.HiddenOverride[level] = hidden.Value;
            else TerminalControl.HiddenOverride.Remove(level);
        }

        internal static void Raise(SelectableLevel level)
        {
            // The tier is read at raise time, so listeners get what GetTier returns then. If a
            // listener throws, the listeners after it in the invocation list are not called.
            try { OnMoonApplied?.Invoke(level, GetTier(level)); }
            catch (Exception e) { Plugin.Log.LogError($"An {nameof(OnMoonApplied)} listener threw: {e}"); }
        }
    }
}
