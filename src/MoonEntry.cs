/*
 * Groups the BepInEx ConfigEntry handles for one level: scrap counts, values, interior size and
 * enemy power as numbers, interior, enemy and scrap lists as strings, and flags with a purchase
 * mode and route price. It has no logic of its own; code that creates an instance binds the
 * entries and reads them.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MoonTiers
{
    /// <summary>
    /// One level's config entries.
    /// </summary>
    internal class MoonEntry
    {
        public string Section;

        public ConfigEntry<bool> Enabled;
        public ConfigEntry<float> Tier;
        public ConfigEntry<int> MinScrapCount;
        public ConfigEntry<int> MaxScrapCount;
        public ConfigEntry<float> ScrapValueMultiplier;

        public ConfigEntry<int> MinTotalScrapValue;
        public ConfigEntry<int> MaxTotalScrapValue;
        public ConfigEntry<float> InteriorSize;
        public ConfigEntry<int> InsidePower;
        public ConfigEntry<int> OutsidePower;
        public ConfigEntry<int> DaytimePower;

        public ConfigEntry<string> Interiors;
        public ConfigEntry<string> InsideEnemies;
        public ConfigEntry<string> OutsideEnemies;
        public ConfigEntry<string> DaytimeEnemies;
        public ConfigEntry<string> ScrapItems;

        public ConfigEntry<bool> Hidden;
        public ConfigEntry<bool> Locked;
        /// <summary>
        /// BepInEx stores an enum-typed entry by its member name in the config file.
        /// </summary>
        public ConfigEntry<MoonPurchaseMode> PurchaseMode;
        public ConfigEntry<int> RoutePrice;
        public ConfigEntry<bool> AutoScale;
    }
}
