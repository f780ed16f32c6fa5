namespace TowerDevil
{
    /// <summary>One piece on the board: a resource, a tower or a chest at some tier.</summary>
    public sealed class Piece
    {
        public readonly Kind Kind;
        public readonly int Tier;
        public float Cooldown;
        public bool Reversed;

        public Piece(Kind kind, int tier = 1)
        {
            Kind = kind;
            Tier = tier;
        }

        /// <summary>
        /// Depends on Cannon through Frost staying contiguous in Kind.
        /// </summary>
        public bool Tower => Kind >= Kind.Cannon && Kind <= Kind.Frost;

        /// <summary>Towers merge up to tier 3, chests up to tier 4, and everything else always.</summary>
        public bool Matchable => Tower ? Tier < 3 : Kind != Kind.Chest || Tier < 4;

        public string Art
        {
            get
            {
                // Chests always carry their tier ("chest1"), while other pieces omit tier 1
                // ("stone", but "stone2").
                if (Kind == Kind.Chest) return "chest" + Tier;
                string art = Kind.ToString().ToLowerInvariant() + (Tier > 1 ? Tier.ToString() : "");
                if (Kind == Kind.Ballista && Reversed) art += "_d";
                return art;
            }
        }
    }
}
