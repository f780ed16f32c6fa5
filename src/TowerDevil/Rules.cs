using UnityEngine;

namespace TowerDevil
{
    /// <summary>
    /// Enemy breeds, board piece kinds and game phases.
    /// </summary>
    public enum Breed { Imp, Brute, Succubus, Armor, FireLord, Broodmother }
    /// <summary>
    /// Cannon through Frost must stay adjacent for Piece.Tower.
    /// </summary>
    public enum Kind { Stone, Timber, Crystal, Ice, Gold, Cannon, Ballista, Arrow, Frost, Chest }
    public enum Phase { Arrange, Assault, RestChoice, Rest, Over, Closed }

    /// <summary>The game's tuning data: chest prices, upgrade costs, weapon stats and wave scaling.</summary>
    public static class Rules
    {
        /// <summary>
        /// These tables are indexed by chest tier minus one.
        /// </summary>
        public static readonly int[] ChestPrice = { 120, 360, 880, 2200 };
        public static readonly int[] ChestMoves = { 2, 8, 26, 80 };
        public static readonly string[] ChestNames = { "Wooden Chest", "Silver Chest", "Golden Chest", "Legendary Chest" };
        public static readonly string[] WorkshopNames = { "MARCH", "VANGUARD", "TEMPER", "SCOUT" };
        public static readonly int[][] UpgradeCosts = { new[] { 80, 240, 576 }, new[] { 40, 120, 288 }, new[] { 30, 84, 156, 252, 384 }, new[] { 30, 216, 504 }};
        public static readonly float[] Cooldown = { 1.050f, 1.000f, 0.550f, 0.500f };
        public static readonly int[,] Damage = { { 24, 36, 52 }, { 29, 45, 66 }, { 14, 22, 34 }, { 0, 0, 0 }}; // [weapon][tier]
        private static readonly int[] Lanes = { 2, 5, 0, 4, 1, 3 };

        /// <summary>Enemy health multiplier for a day. Health grows linearly up to day 40, with a boost through day 9.
        /// After day 40 it levels off towards a cap.</summary>
        public static float HealthScale(int d) => d > 40
            ? 6.07f + 2.2f * (1 - Mathf.Exp(-(d - 40) / 45f))
            : (1 + (d - 1) * .13f) * (d <= 9 ? 1.4f : 1);

        /// <summary>Number of enemies in a day's wave. Every tenth day is a boss day with a single enemy; after day 40
        /// the wave size levels off towards a cap.</summary>
        public static int WaveSize(int d)
        {
            // For example, day 5 gives 2 + floor(4.5) = 6 and day 39 gives 37; day 41 gives 38,
            // rising towards 54.
            if (d % 10 != 0) return d > 40 ? 38 + Mathf.RoundToInt(16 * (1 - Mathf.Exp(-(d - 40) / 40f))) : 2 + Mathf.FloorToInt(d * .9f);
            // Multiples of ten, day 40 included, are boss days with one enemy.
            return 1;
        }

        /// <summary>
        /// Day 10 uses index 0 (lane 2) and day 70 wraps back to it.
        /// </summary>
        public static int BossLane(int d) => Lanes[(d / 10 - 1) % 6];
    }
}
