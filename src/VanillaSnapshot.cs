using System.Collections.Generic;

namespace MoonTiers
{
    /// <summary>
    /// What the game had set on a level before we touched it.
    /// </summary>
    internal class VanillaSnapshot
    {
        public string RiskLevel;

        public int MinScrap;

        public int MaxScrap;
        public int MinTotal;
        public int MaxTotal;

        public float Size;

        public int InsidePower;

        public int OutsidePower;

        public int DaytimePower;

        /// <summary>
        /// These hold whatever references were assigned. This class makes no copies of the lists or
        /// the Flows array.
        /// </summary>
        public List<SpawnableEnemyWithRarity> Inside;

        public List<SpawnableEnemyWithRarity> Outside;

        public List<SpawnableEnemyWithRarity> Daytime;

        public List<SpawnableItemWithRarity> Scrap;

        public IntWithRarity[] Flows;
    }
}
