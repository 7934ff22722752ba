/*
 * Works out config values for each auto-scaled moon from its Tier: interior size, scrap count,
 * total scrap value, value multiplier, enemy power and route price. With one anchor it grows
 * values from the Base Moon along an exponential value curve plus linear size, power and price
 * steps. With two anchors it interpolates between Base and Peak Moon along that same curve. Scale
 * re-resolves the anchors through GetSetup on every call and sends the moon to ScaleFromBase or
 * ScaleBetween. Every write goes through Set, which marks the state dirty so SaveIfChanged saves
 * the moons config once after ScaleAll. Status and warning logs repeat only when their text
 * changes.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MoonTiers
{
    /// <summary>
    /// Scales moons from one or two hand-tuned anchors based on their Tier.
    /// The chosen anchors are never changed.
    /// </summary>
    internal static class AutoScaling
    {
        const string Section = "Auto Scaling";

        /// <summary>
        /// Feature switches. Each Scale* flag independently gates one group of written fields in
        /// both the one-anchor and the two-anchor path.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, StayBetweenAnchors, ScaleScrapCount, ScaleValueMultiplier, ScaleTotalValue, ScalePower, ScaleInteriorSize, ScaleRoutePrice;
        /// <summary>
        /// Resolved by name through Find on every GetSetup call, so renaming either one takes
        /// effect on the next Scale without a rebind.
        /// </summary>
        internal static ConfigEntry<string> BaseMoon, PeakMoon;
        internal static ConfigEntry<float> Growth, FullTierBonus, SizePerTier, MaxInteriorSize, PowerPerTier;
        internal static ConfigEntry<int> MaxScrapCount, PricePerTier;
        internal static ConfigEntry<CountScaling> CountMode;
        internal static ConfigEntry<TotalScaling> TotalMode;
        internal static ConfigEntry<CurveShape> CountCurve, TotalCurve;
        /// <summary>
        /// Targets for the LowHigh modes. The total pair uses -1 as "not set", which ApplyValue
        /// checks before using them.
        /// </summary>
        internal static ConfigEntry<int> HighMinCount, HighMaxCount, HighMinTotal, HighMaxTotal;

        internal static bool Busy; // set while WE write config, so our own save doesn't retrigger us
        /// <summary>
        /// Set raises this whenever it changes a value, and SaveIfChanged clears it, so many writes
        /// during one ScaleAll become a single save.
        /// </summary>
        static bool dirty;

        /// <summary>
        /// Must run before any other member is used. GetSetup null-checks only Enabled and returns
        /// before it touches the other entries, so an unbound class reports "off" rather than
        /// throwing.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            Enabled = c.Bind(Section, "Enabled", false, "true = every moon with \"Auto Scale = true\" has its values worked out from its Tier and written into its section.\nTo hand-tune one moon, set its Auto Scale to false.");

            BaseMoon = c.Bind(Section, "Base Moon", "Experimentation", "The reference moon. Tune its section by hand; every other moon is worked out from it. It is never changed itself.\nUse the moon's name as shown in the moons config, e.g. Experimentation.");
            // An empty or whitespace value keeps GetSetup in one-anchor mode. Any other value must
            // resolve to a moon, or scaling waits.
            PeakMoon = c.Bind(Section, "Peak Moon", "", "Optional. Leave EMPTY to scale everything up from the Base Moon alone (recommended).\nSet it to a moon's name (e.g. Lua) to instead place every moon's values between the Base Moon's and that moon's hand-tuned values.");

            // A fractional tier difference is used as-is. With a base tier of 1 and a moon at 3.5,
            // the growth part is 1.3^2.5 ≈ 1.93, before the full-tier bonus.
            Growth = c.Bind(Section, "Growth Per Tier", 1.3f, "Scrap value grows by this, compounding, for every 1.00 of tier above the Base Moon (6.28 counts as 6.28). 1.3 = +30% per tier.");
            FullTierBonus = c.Bind(Section, "Full Tier Bonus", 1.25f, "Extra scrap value multiplier every time a moon reaches a new FULL tier (2.00, 3.00...). 1 = no bonus.");

            SizePerTier = c.Bind(Section, "Interior Size Per Tier", 0.2f, "One anchor only: Interior Size added per 1.00 of tier above the Base Moon (linear). 0.2 with a 1.0 base -> tier 6 = 2.0.");
            MaxInteriorSize = c.Bind(Section, "Max Interior Size", 3.0f, "Interior Size never goes above this. Vanilla's biggest is about 2.35.");

            CountMode = c.Bind(Section, "Scrap Count Scaling", CountScaling.FollowInteriorSize,
                "One anchor only.\n" +
                      "LowHigh            = Base Moon's Min/Max Scrap Count is the low end, High Min/Max Scrap Count below is what the HIGHEST-tier moon gets,\n" +
                      "                     and every moon in between climbs from low to high by tier.\n" +
                      "FollowInteriorSize = scrap count grows with interior size so scrap density matches the Base Moon (42-48 at 1.0 -> 84-96 at 2.0).");
            HighMinCount = c.Bind(Section, "High Min Scrap Count", 120, "LowHigh: the highest-tier moon's Min Scrap Count.");
            HighMaxCount = c.Bind(Section, "High Max Scrap Count", 139, "LowHigh: the highest-tier moon's Max Scrap Count.");
            CountCurve = c.Bind(Section, "Scrap Count Curve", CurveShape.Linear, "LowHigh: Linear = even steps per tier. Exponential = small steps low, big steps near the top (uses Growth Per Tier / Full Tier Bonus).");

            TotalMode = c.Bind(Section, "Total Scrap Value Scaling", TotalScaling.Curve,
                "One anchor only, used when Scale Min/Max Total Scrap Value is on.\n" +
                      "Curve   = Base Moon's Min/Max Total Scrap Value x the exponential value curve (Growth Per Tier / Full Tier Bonus).\n" +
                      "          1000 at tier 1 -> ~29,921 at tier 8 with 1.3 / 1.25.\n" +
                      "LowHigh = Base Moon's total is the low end, High Min/Max Total Scrap Value is what the HIGHEST-tier moon gets, in between climbs by tier.");
            // ApplyValue warns and leaves the moon's totals untouched in LowHigh mode if either of
            // these is below zero.
            HighMinTotal = c.Bind(Section, "High Min Total Scrap Value", -1, "LowHigh: the highest-tier moon's Min Total Scrap Value. -1 = not set.");
            HighMaxTotal = c.Bind(Section, "High Max Total Scrap Value", -1, "LowHigh: the highest-tier moon's Max Total Scrap Value. -1 = not set.");
            TotalCurve = c.Bind(Section, "Total Scrap Value Curve", CurveShape.Exponential, "LowHigh: Linear = even steps per tier. Exponential = small steps low, big steps near the top (uses Growth Per Tier / Full Tier Bonus).");

            // Applied in both paths: the minimum is capped here, and the maximum is clamped
            // between that minimum and this cap.
            MaxScrapCount = c.Bind(Section, "Max Scrap Count", 300, "Scrap count never goes above this.");

            PowerPerTier = c.Bind(Section, "Enemy Power Per Tier", 0.25f, "One anchor only: enemy power added per 1.00 of tier, as a share of the Base Moon's (0.25 = +25% of base per tier, linear).");

            PricePerTier = c.Bind(Section, "Route Price Per Tier", 0, "One anchor only: credits added to the Base Moon's route price per 1.00 of tier. 0 = prices aren't touched.");

            StayBetweenAnchors = c.Bind(Section, "Stay Between Anchors", true, "Two anchors only: moons outside the two tiers get the nearest anchor's values instead of going past them.");

            ScaleValueMultiplier = c.Bind(Section, "Scale Value Multiplier", true,
                "Fill in each moon's Scrap Value Multiplier.\n" +
                      "With Scale Min/Max Total Scrap Value on, it's locked to the totals: it shows the resulting value PER PIECE vs the Base Moon\n" +
                      "(total growth / extra scrap from size), and the totals do the actual work.\n" +
                      "With totals off, it's the exponential curve itself and every piece rolls that much higher.");
            ScaleTotalValue = c.Bind(Section, "Scale Min/Max Total Scrap Value", true,
                "Fill in each moon's Min/Max Total Scrap Value (Base Moon's total x value curve x extra scrap from size; two anchors: between the anchors' totals).\n" +
                      "Every piece's value is then filled in automatically so the moon adds up to exactly that. Needs the Base Moon's Min/Max Total Scrap Value set.\n" +
                      "When a moon has a total range, the total REPLACES the multiplier's effect (pieces are rescaled to hit the total).\n" +
                      "Turn this off to let Scale Value Multiplier decide value; scaled moons' totals are then reset to -1.");
            ScaleScrapCount = c.Bind(Section, "Scale Scrap Count", true, "Fill in Min/Max Scrap Count.");
            ScaleInteriorSize = c.Bind(Section, "Scale Interior Size", true, "Fill in Interior Size.");
            ScalePower = c.Bind(Section, "Scale Enemy Power", true, "Fill in Interior, Exterior and Daytime Power.");
            ScaleRoutePrice = c.Bind(Section, "Scale Route Price", false, "Fill in Route Price.");
        }

        /// <summary>
        /// Compares the trimmed name, ignoring case, with the entry's section name, the level's
        /// PlanetName, and TerminalControl.ShortName of it. The first entry in enumeration order
        /// that matches wins. A null or blank name returns null with level null.
        /// </summary>
        static MoonEntry Find(string name, out SelectableLevel level)
        {
            string want = (name ?? "").Trim();
            level = null;
            if (want.Length == 0) return null;
            foreach (var kv in MoonManager.Entries)
                if (string.Equals(kv.Value.Section, want, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(kv.Key.PlanetName, want, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(TerminalControl.ShortName(kv.Key.PlanetName), want, StringComparison.OrdinalIgnoreCase))
                {
                    level = kv.Key;
                    return kv.Value;
                }
            return null;
        }

        /// <summary>
        /// Returns null with a problem text starting with "off", "waiting" or "not running". Report
        /// logs the "off" case as info and the others as warnings. A Base Moon at tier 0 is
        /// accepted, while tier -1 is rejected.
        /// </summary>
        static Setup GetSetup(out string problem)
        {
            problem = null;
            if (Enabled == null || !Enabled.Value) { problem = "off (Enabled = false in [Auto Scaling])"; return null; }

            var b = Find(BaseMoon.Value, out var baseLevel);
            if (b == null) { problem = $"waiting: no moon called \"{BaseMoon.Value}\" (Base Moon) has a section yet"; return null; }
            if (b.Tier.Value < 0) { problem = "not running: the Base Moon needs a Tier of 0 or more (-1 means no tier)"; return null; }

            var s = new Setup { Base = b, BaseLevel = baseLevel };

            if (!string.IsNullOrWhiteSpace(PeakMoon.Value))
            {
                var p = Find(PeakMoon.Value, out var peakLevel);
                if (p == null) { problem = $"waiting: no moon called \"{PeakMoon.Value}\" (Peak Moon) has a section yet. Empty Peak Moon to scale from the Base Moon alone"; return null; }
                // peakLevel == baseLevel catches a Peak name that resolves to the same moon as the
                // Base. Approximately rejects near-equal tiers, which keeps the two-anchor span
                // above zero.
                if (peakLevel == baseLevel || p.Tier.Value < 0 || Mathf.Approximately(p.Tier.Value, b.Tier.Value))
                { problem = "not running: the Peak Moon needs its own Tier, 0 or more and different from the Base Moon's"; return null; }
                s.Peak = p; s.PeakLevel = peakLevel;
            }
            return s;
        }

        /// <summary>
        /// Peak and PeakLevel stay null in one-anchor mode, and TwoAnchors is derived from that.
        /// </summary>
        class Setup { public MoonEntry Base, Peak; public SelectableLevel BaseLevel, PeakLevel; public bool TwoAnchors => Peak != null; }

        // Score curve anchored at tier 0 and extended with Growth and FullTierBonus, so the curve is the
        // same shape no matter which tier is used as the base. Returns multiplier(tier) / multiplier(baseTier).
        internal static float ValueCurve(float tier, float baseTier)
        {
            // Counts the whole-tier boundaries crossed between base and tier. The 0.0001 nudge
            // lets a float such as 2.9999 count as 3. Example with the defaults, base tier 1 and
            // tier 8: 1.3^7 × 1.25^7 ≈ 6.27 × 4.77 ≈ 29.92. Below the base, both exponents go
            // negative and the result drops below 1.
            int bonusSteps = Mathf.FloorToInt(tier + 0.0001f) - Mathf.FloorToInt(baseTier + 0.0001f);
            return Mathf.Pow(Mathf.Max(0.01f, Growth.Value), tier - baseTier) *
                   Mathf.Pow(Mathf.Max(0.01f, FullTierBonus.Value), bonusSteps);
        }

        // Position of a tier between the Base Moon and the highest-tier moon.
        // Linear = even steps per tier; Exponential = the same Growth/FullTierBonus curve.
        internal static float LowHighProgress(float tier, float lowTier, float highTier, CurveShape shape)
        {
            // When the highest tier is not above the Base Moon's, every moon sits at the low end.
            if (highTier <= lowTier) return 0f;
            // A flat curve (Growth Per Tier and Full Tier Bonus both 1) has no steps to follow, so
            // it takes even steps instead of dividing zero by zero.
            float span = ValueCurve(highTier, 0f) - ValueCurve(lowTier, 0f);
            // The clamp pins tiers below the base at 0 and above the top at 1. Linear example with
            // low 1, high 8 and tier 4.5: 3.5 / 7 = 0.5.
            return Mathf.Clamp01(shape == CurveShape.Linear || span == 0f
                ? (tier - lowTier) / (highTier - lowTier)
                : (ValueCurve(tier, 0f) - ValueCurve(lowTier, 0f)) / span);
        }

        // Highest Tier any moon with a section has — the top of the LowHigh ladder.
        internal static float TopTier()
        {
            // Starts at 0 and skips disabled entries. Anchors and moons with Auto Scale off still
            // count, so the top can be a hand-tuned moon.
            float top = 0f;
            foreach (var e in MoonManager.Entries.Values)
                if (e.Enabled.Value && e.Tier.Value > top) top = e.Tier.Value;
            return top;
        }

        static float TwoAnchorProgress(float tier, float lowTier, float highTier)
        {
            float G(float t) => ValueCurve(t, 0f);
            // Two anchors always use the exponential curve. Example with 1.3 / 1.25, anchors at
            // tiers 1 and 3, moon at tier 2: (2.64 - 1.625) / (4.29 - 1.625) ≈ 0.38. A flat curve
            // (Growth Per Tier and Full Tier Bonus both 1) takes even steps instead; GetSetup
            // rejects equal anchor tiers, so that denominator can't be zero.
            float span = G(highTier) - G(lowTier);
            float progress = span == 0f ? (tier - lowTier) / (highTier - lowTier) : (G(tier) - G(lowTier)) / span;
            // Without the clamp, progress can be below 0 or above 1, and ScaleBetween's Lerp then
            // extrapolates past the anchor values.
            return StayBetweenAnchors.Value ? Mathf.Clamp01(progress) : progress;
        }

        /// <summary>Write one moon's section values from its Tier. Does nothing unless the moon is eligible.</summary>
        internal static void Scale(SelectableLevel level, MoonEntry e)
        {
            // The setup is rebuilt per moon, so edits to Base/Peak or their tiers apply at once.
            // Report suppresses a repeat of the same status.
            var s = GetSetup(out var problem);
            Report(s, problem);
            if (s == null) return;
            // Tier 0 or less is never scaled, even when the Base Moon itself sits at tier 0.
            if (!e.Enabled.Value || !e.AutoScale.Value || e.Tier.Value <= 0) return;
            if (level == s.BaseLevel || level == s.PeakLevel) return;   // anchors are never touched

            if (s.TwoAnchors) ScaleBetween(level, e, s);
            else ScaleFromBase(level, e, s.Base, s.BaseLevel);
        }

        static void ScaleFromBase(SelectableLevel level, MoonEntry e, MoonEntry b, SelectableLevel baseLevel)
        {
            // Negative when the moon is below the base. Size then shrinks down to the 0.1 floor,
            // and the power factor bottoms out at zero.
            float dt = e.Tier.Value - b.Tier.Value;                   // any tier above the base, grows forever
            float valueCurve = ValueCurve(e.Tier.Value, b.Tier.Value);

            // This value is replaced in both branches. With interior scaling off, the moon's own
            // hand-set size still drives the scrap count factor.
            float interiorSize = b.InteriorSize.Value;
            if (ScaleInteriorSize.Value)
            {
                // Example with a 1.0 base size, 0.2 per tier and dt 5: 1.0 + 1.0 = 2.0. The value
                // is clamped to 0.1..MaxInteriorSize and rounded to 2 decimals, so re-running
                // gives an identical value and Set writes nothing.
                interiorSize = (float)Math.Round(Mathf.Clamp(b.InteriorSize.Value + SizePerTier.Value * dt, 0.1f, MaxInteriorSize.Value), 2);
                Set(e.InteriorSize, interiorSize);
            }
            else interiorSize = e.InteriorSize.Value;

            float top = TopTier();
            // The ratio of sizes: 2.0 / 1.0 gives 2, turning 42-48 into 84-96. A base size of zero
            // or less falls back to 1. ApplyValue uses this factor even when scrap count scaling
            // is off.
            float countFactor = b.InteriorSize.Value > 0 ? interiorSize / b.InteriorSize.Value : 1f;

            if (ScaleScrapCount.Value)
            {
                int minC, maxC;
                // LowHigh replaces countFactor with the ratio of midpoints. With base 42-48 (mid
                // 45) and the top at 120-139 (mid 129.5), a top-tier moon gets about 2.88, so the
                // value multiplier spreads totals over the real count.
                if (CountMode.Value == CountScaling.LowHigh)
                {
                    float p = LowHighProgress(e.Tier.Value, b.Tier.Value, top, CountCurve.Value);
                    minC = Mathf.RoundToInt(Mathf.Lerp(b.MinScrapCount.Value, HighMinCount.Value, p));
                    maxC = Mathf.RoundToInt(Mathf.Lerp(b.MaxScrapCount.Value, HighMaxCount.Value, p));
                    float baseMid = (b.MinScrapCount.Value + b.MaxScrapCount.Value) / 2f;
                    countFactor = baseMid > 0 ? (minC + maxC) / 2f / baseMid : 1f;
                }
                else
                {
                    minC = Mathf.RoundToInt(b.MinScrapCount.Value * countFactor);
                    maxC = Mathf.RoundToInt(b.MaxScrapCount.Value * countFactor);
                }
                // The minimum is clamped first, so the maximum below can never fall under it or
                // exceed the cap.
                minC = Mathf.Clamp(minC, 0, MaxScrapCount.Value);
                Set(e.MinScrapCount, minC);
                Set(e.MaxScrapCount, Mathf.Clamp(maxC, minC, MaxScrapCount.Value));
            }

            // Runs after the count step, so countFactor already reflects LowHigh counts when that
            // mode is on.
            ApplyValue(e, b, valueCurve, countFactor, top);

            if (ScalePower.Value)
            {
                // Example: 0.25 per tier with dt 3 gives 1.75, so a base power of 4 becomes 7. The
                // Max keeps big negative dt from flipping the sign.
                float p = Mathf.Max(0f, 1f + PowerPerTier.Value * dt);
                Set(e.InsidePower, Mathf.RoundToInt(b.InsidePower.Value * p));
                Set(e.OutsidePower, Mathf.RoundToInt(b.OutsidePower.Value * p));
                Set(e.DaytimePower, Mathf.RoundToInt(b.DaytimePower.Value * p));
            }

            // Starts from TerminalControl.BasePrice of the base level rather than from a config
            // field. A PricePerTier of 0 leaves prices alone even with Scale Route Price on.
            if (ScaleRoutePrice.Value && PricePerTier.Value != 0)
                Set(e.RoutePrice, Math.Max(0, Mathf.RoundToInt(TerminalControl.BasePrice(baseLevel) + PricePerTier.Value * dt)));
        }

        /// <summary>
        /// Three outcomes: totals off (the multiplier follows the curve and totals reset to -1),
        /// Curve totals, or LowHigh totals. In the last two, the multiplier is derived from the
        /// totals.
        /// </summary>
        static void ApplyValue(MoonEntry e, MoonEntry b, float valueCurve, float countFactor, float top)
        {
            if (!ScaleTotalValue.Value)
            {
                if (ScaleValueMultiplier.Value)
                    Set(e.ScrapValueMultiplier, (float)Math.Round(b.ScrapValueMultiplier.Value * valueCurve, 2));
                // don't leave a stale total behind while the multiplier is driving value
                Set(e.MinTotalScrapValue, -1);
                Set(e.MaxTotalScrapValue, -1);
                return;
            }

            // Returns before writing anything, so the moon keeps its previous totals and
            // multiplier. WarnOnce keeps the log from repeating this for every moon.
            if (b.MinTotalScrapValue.Value < 0 || b.MaxTotalScrapValue.Value < 0)
            {
                WarnOnce("Scale Min/Max Total Scrap Value is on, but the Base Moon's Min/Max Total Scrap Value are -1. Set them (e.g. 800 / 1000) to give the curve a starting total.");
                return;
            }

            int minT, maxT;
            float ratio;
            if (TotalMode.Value == TotalScaling.LowHigh)
            {
                if (HighMinTotal.Value < 0 || HighMaxTotal.Value < 0)
                { WarnOnce("Total Scrap Value Scaling is LowHigh, but High Min/Max Total Scrap Value are -1. Set what the highest-tier moon should be worth."); return; }
                float p = LowHighProgress(e.Tier.Value, b.Tier.Value, top, TotalCurve.Value);
                minT = Mathf.RoundToInt(Mathf.Lerp(b.MinTotalScrapValue.Value, HighMinTotal.Value, p));
                maxT = Mathf.RoundToInt(Mathf.Lerp(b.MaxTotalScrapValue.Value, HighMaxTotal.Value, p));
                float baseMid = (b.MinTotalScrapValue.Value + b.MaxTotalScrapValue.Value) / 2f;
                ratio = baseMid > 0 ? (minT + maxT) / 2f / baseMid : 1f; // totals already carry the curve
            }
            else
            {
                // Example: base 800-1000 at tier 1 and a moon at tier 3 with the defaults gives
                // 1.69 × 1.5625 ≈ 2.64, so 2113-2641. Here ratio is the curve itself.
                minT = Mathf.RoundToInt(b.MinTotalScrapValue.Value * valueCurve);
                maxT = Mathf.RoundToInt(b.MaxTotalScrapValue.Value * valueCurve);
                ratio = valueCurve;
            }

            // The maximum is written as at least the minimum. Below, the multiplier is ratio /
            // countFactor: a 2.64 ratio over double the scrap gives 1.32 per piece.
            Set(e.MinTotalScrapValue, minT);
            Set(e.MaxTotalScrapValue, Math.Max(minT, maxT));

            // Multiplier is locked to the totals: what a single piece is worth after the total
            // is spread over the extra scrap. ratio / countFactor.
            if (ScaleValueMultiplier.Value)
                Set(e.ScrapValueMultiplier, (float)Math.Round(ratio / Mathf.Max(0.01f, countFactor), 2));
        }

        static void ScaleBetween(SelectableLevel level, MoonEntry e, Setup s)
        {
            // Orders the anchors by tier so progress runs from low to high whichever one is the
            // Base. GetSetup has already ruled out equal tiers.
            bool lowIsBase = s.Base.Tier.Value <= s.Peak.Tier.Value;
            var low = lowIsBase ? s.Base : s.Peak;
            var high = lowIsBase ? s.Peak : s.Base;
            var lowLevel = lowIsBase ? s.BaseLevel : s.PeakLevel;
            var highLevel = lowIsBase ? s.PeakLevel : s.BaseLevel;

            float p = TwoAnchorProgress(e.Tier.Value, low.Tier.Value, high.Tier.Value);
            float Lerp(float a, float b) => a + (b - a) * p;
            // Rounds and then floors at 0, so extrapolating below the low anchor never yields
            // negative counts, totals, power or price.
            int LerpInt(int a, int b) => Math.Max(0, Mathf.RoundToInt(Lerp(a, b)));

            if (ScaleScrapCount.Value)
            {
                // Capped at Max Scrap Count like the one-anchor path, also when extrapolating.
                int minC = Math.Min(LerpInt(low.MinScrapCount.Value, high.MinScrapCount.Value), MaxScrapCount.Value);
                Set(e.MinScrapCount, minC);
                Set(e.MaxScrapCount, Mathf.Clamp(LerpInt(low.MaxScrapCount.Value, high.MaxScrapCount.Value), minC, MaxScrapCount.Value));
            }

            // Interpolates the anchors' own multipliers directly and, unlike the one-anchor path,
            // does not derive it from the totals.
            if (ScaleValueMultiplier.Value)
                Set(e.ScrapValueMultiplier, (float)Math.Round(Math.Max(0f, Lerp(low.ScrapValueMultiplier.Value, high.ScrapValueMultiplier.Value)), 2));

            if (!ScaleTotalValue.Value)
            {
                Set(e.MinTotalScrapValue, -1);
                Set(e.MaxTotalScrapValue, -1);
            }
            else if (low.MinTotalScrapValue.Value >= 0 && low.MaxTotalScrapValue.Value >= 0 &&
                high.MinTotalScrapValue.Value >= 0 && high.MaxTotalScrapValue.Value >= 0)
            {
                // Reached only when all four anchor totals are 0 or more. Otherwise the else
                // branch warns and the moon keeps its totals.
                int minT = LerpInt(low.MinTotalScrapValue.Value, high.MinTotalScrapValue.Value);
                Set(e.MinTotalScrapValue, minT);
                Set(e.MaxTotalScrapValue, Math.Max(minT, LerpInt(low.MaxTotalScrapValue.Value, high.MaxTotalScrapValue.Value)));
            }
            else WarnOnce("Scale Min/Max Total Scrap Value is on, but the Base Moon and Peak Moon don't both have Min/Max Total Scrap Value set.");

            if (ScalePower.Value)
            {
                Set(e.InsidePower, LerpInt(low.InsidePower.Value, high.InsidePower.Value));
                Set(e.OutsidePower, LerpInt(low.OutsidePower.Value, high.OutsidePower.Value));
                Set(e.DaytimePower, LerpInt(low.DaytimePower.Value, high.DaytimePower.Value));
            }

            // Floored at 0.1 but not capped by Max Interior Size. Route price below interpolates
            // the game's base prices and ignores Route Price Per Tier.
            if (ScaleInteriorSize.Value)
                Set(e.InteriorSize, (float)Math.Round(Math.Max(0.1f, Lerp(low.InteriorSize.Value, high.InteriorSize.Value)), 2));

            if (ScaleRoutePrice.Value)
                Set(e.RoutePrice, LerpInt(TerminalControl.BasePrice(lowLevel), TerminalControl.BasePrice(highLevel)));
        }

        // ---------- applying changes ----------

        internal static void ScaleAll()
        {
            // Iterates over a copy of the entries, then saves once if any Set changed a value.
            foreach (var kv in MoonManager.Entries.ToList()) Scale(kv.Key, kv.Value);
            SaveIfChanged();
        }

        /// <summary>
        /// Equals compares the old and new values, so writing the same value raises neither Busy
        /// nor dirty. Re-running ScaleAll on unchanged inputs therefore saves nothing.
        /// </summary>
        static void Set<T>(ConfigEntry<T> entry, T value)
        {
            if (Equals(entry.Value, value)) return;
            // finally clears Busy even if the assignment throws, so later user edits are not
            // mistaken for our own.
            Busy = true; try { entry.Value = value; } finally { Busy = false; }
            dirty = true;
        }

        // Writes the moons config once our own writes are done, so the result reaches
        // disk with no restart.
        internal static void SaveIfChanged()
        {
            // dirty is cleared before Save, so writes made while saving mark the config for the
            // next call.
            if (!dirty) return;
            dirty = false;
            MoonManager.MoonConfig.Save();
            Plugin.Log.LogInfo("Auto Scaling: updated moon values written to MoonTiers.Moons.cfg.");
        }

        /// <summary>
        /// Hold the last text logged. A message is written only when it differs from the previous
        /// one, so two alternating warnings both keep logging.
        /// </summary>
        static string lastStatus, lastWarning;
        static void WarnOnce(string msg) { if (msg != lastWarning) { lastWarning = msg; Plugin.Log.LogWarning("Auto Scaling: " + msg); } }

        /// <summary>
        /// Builds a status line that names the anchors and tiers plus the value switches. Problems
        /// starting with "off" go to info and the rest to warnings.
        /// </summary>
        static void Report(Setup s, string problem)
        {
            string status = problem != null
                ? "Auto Scaling " + problem + "."
                : s.TwoAnchors
                    ? $"Auto Scaling active: between {s.Base.Section} (tier {s.Base.Tier.Value:0.00}) and {s.Peak.Section} (tier {s.Peak.Tier.Value:0.00}), value multiplier {(ScaleValueMultiplier.Value ? "on" : "off")}, total value {(ScaleTotalValue.Value ? "on" : "off")}."
                    : $"Auto Scaling active: from {s.Base.Section} (tier {s.Base.Tier.Value:0.00}) upward, value multiplier {(ScaleValueMultiplier.Value ? "on" : "off")}, total value {(ScaleTotalValue.Value ? "on" : "off")}.";

            if (status == lastStatus) return;
            lastStatus = status;
            if (problem == null || problem.StartsWith("off")) Plugin.Log.LogInfo(status);
            else Plugin.Log.LogWarning(status);
        }

        /// <summary>Logs what the one-anchor version would do per tier, so you can sanity-check the
        /// numbers without trusting the formula.</summary>
        internal static void LogCurve()
        {
            // Silent when the setup fails or two anchors are in use, since the preview follows
            // only the one-anchor formulas.
            var s = GetSetup(out var problem);
            if (s == null || s.TwoAnchors) return;
            MoonEntry b = s.Base;
            float top = TopTier();
            // Rows are tiers 1 to 8 below the top, plus the top itself. Distinct drops the
            // duplicate when the top is a whole tier. A top of 6.28 gives 1-6 and 6.28, and a top
            // of 10 gives 1-8 and 10.
            IEnumerable<string> rows = Enumerable.Range(1, 8).Select(t => (float)t)
                .Where(t => t < top).Concat(new[] { top }).Distinct()
                .Select(t =>
                {
                    float dt = t - b.Tier.Value;
                    // Always uses the scaled size, whatever Scale Interior Size says, unrounded.
                    // The scrap counts shown are not capped by Max Scrap Count.
                    float size = Mathf.Clamp(b.InteriorSize.Value + SizePerTier.Value * dt, 0.1f, MaxInteriorSize.Value);
                    string scrapCount;
                    if (CountMode.Value == CountScaling.LowHigh)
                    {
                        float p = LowHighProgress(t, b.Tier.Value, top, CountCurve.Value);
                        scrapCount = $"{Mathf.RoundToInt(Mathf.Lerp(b.MinScrapCount.Value, HighMinCount.Value, p))}-{Mathf.RoundToInt(Mathf.Lerp(b.MaxScrapCount.Value, HighMaxCount.Value, p))}";
                    }
                    else
                    {
                        float f = b.InteriorSize.Value > 0 ? size / b.InteriorSize.Value : 1f;
                        scrapCount = $"{Mathf.RoundToInt(b.MinScrapCount.Value * f)}-{Mathf.RoundToInt(b.MaxScrapCount.Value * f)}";
                    }
                    string totals = "";
                    if (ScaleTotalValue.Value && TotalMode.Value == TotalScaling.Curve && b.MinTotalScrapValue.Value >= 0)
                    {
                        float curve = ValueCurve(t, b.Tier.Value);
                        float f = b.InteriorSize.Value > 0 ? size / b.InteriorSize.Value : 1f;
                        // The per-piece figure is curve / size ratio, the same ratio / countFactor
                        // that ApplyValue writes in FollowInteriorSize mode.
                        totals = $", total {Mathf.RoundToInt(b.MinTotalScrapValue.Value * curve)}-{Mathf.RoundToInt(b.MaxTotalScrapValue.Value * curve)} (x{curve / Mathf.Max(0.01f, f):0.##} per piece)";
                    }
                    else if (ScaleTotalValue.Value && TotalMode.Value == TotalScaling.LowHigh && HighMinTotal.Value >= 0 && b.MinTotalScrapValue.Value >= 0)
                    {
                        float p = LowHighProgress(t, b.Tier.Value, top, TotalCurve.Value);
                        totals = $", total {Mathf.RoundToInt(Mathf.Lerp(b.MinTotalScrapValue.Value, HighMinTotal.Value, p))}-{Mathf.RoundToInt(Mathf.Lerp(b.MaxTotalScrapValue.Value, HighMaxTotal.Value, p))}";
                    }
                    return $"T{t:0.00}: value x{ValueCurve(t, b.Tier.Value):0.##}, size {size:0.##}, scrap {scrapCount}{totals}";
                });
            Plugin.Log.LogInfo($"Auto Scaling preview (highest tier {top:0.00}):\n  " + string.Join("\n  ", rows));
        }
    }
}
