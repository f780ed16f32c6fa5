/*
 * Holds the player's saved state as a JsonUtility-serialisable object, and Decode reads it back
 * and repairs out-of-range values. The spending methods check the balance, deduct the cost, and
 * call Save, which only raises OnSave. Game Center standings are kept per player ID and looked up
 * through gameCenterPlayer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TowerDevil
{
    /// <summary>Best night and total score kept for one Game Center player.</summary>
    [Serializable] public sealed class GameCenterStanding { public string playerID; public int bestNight, totalScore; }

    /// <summary>The player's saved progress, currencies, settings, ledger and Game Center standings.</summary>
    [Serializable]
    public sealed class Profile
    {
        public string name = "Warden", auth = "";
        public int avatar = 3, shards, coins = 320, bestNight, score, kills, forged, gateLevel = 1;
        public int[] workshop = new int[4], stock = new int[4];
        public bool sound = true, music = true, haptics = true, played, tutorialDone;
        public List<string> ledger = new List<string>();

        /// <summary>The Game Center player currently signed in. Each player keeps their own standing, and the first one
        /// takes over the local progress.</summary>
        public string gameCenterPlayer;
        public List<GameCenterStanding> gameCenterStandings = new List<GameCenterStanding>();
        // Times of the last rewarded coin and shard ads.
        public long lastCoinAd, lastShardAd;
        [NonSerialized] public Action OnSave;

        /// <summary>
        /// Null when no standing matches the selected player.
        /// </summary>
        internal GameCenterStanding CurrentStanding => gameCenterStandings.Find(s => s?.playerID == gameCenterPlayer);

        /// <summary>
        /// Does not save. An existing standing is kept, and only the very first standing inherits
        /// the local best night and score; later players start at zero.
        /// </summary>
        internal void SelectGameCenterPlayer(string playerID)
        {
            gameCenterPlayer = playerID;
            if (CurrentStanding != null) return;
            bool migrateLocal = gameCenterStandings.Count == 0;
            gameCenterStandings.Add(new GameCenterStanding { playerID = playerID, bestNight = migrateLocal ? bestNight : 0, totalScore = migrateLocal ? score : 0 });
        }

        /// <summary>
        /// OnSave is not serialised, so a decoded profile saves nothing until a handler is
        /// attached.
        /// </summary>
        public void Save() => OnSave?.Invoke();

        /// <summary>
        /// Newest first: -120 reads "-120   reason" and 0 reads "+0"; entries past 30 are dropped.
        /// </summary>
        public void Record(int delta, string reason)
        {
            ledger.Insert(0, (delta >= 0 ? "+" : "") + delta + "   " + reason);
            if (ledger.Count > 30) ledger.RemoveRange(30, ledger.Count - 30);
        }

        /// <summary>
        /// A level equal to the cost table's length means fully upgraded. With costs {10, 20},
        /// level 1 and 25 shards, 20 is spent and the next call fails.
        /// </summary>
        public bool BuyUpgrade(int index)
        {
            int level = workshop[index];
            int[] costs = Rules.UpgradeCosts[index];
            if (level >= costs.Length || shards < costs[level]) return false;
            shards -= costs[level];
            workshop[index]++;
            Save();
            return true;
        }

        /// <summary>
        /// Tier is 1-based and indexes price, name and stock alike.
        /// </summary>
        public bool BuyStoredChest(int tier)
        {
            int cost = Rules.ChestPrice[tier - 1];
            if (coins < cost) return false;
            coins -= cost;
            Record(-cost, Rules.ChestNames[tier - 1]);
            stock[tier - 1]++;
            Save();
            return true;
        }

        /// <summary>
        /// Fields missing from the JSON keep the constructor defaults. Arrays are padded or cut to
        /// four, and workshop levels are clamped to the same maximum that BuyUpgrade checks.
        /// </summary>
        public static Profile Decode(string json)
        {
            var p = new Profile();
            try { if (!string.IsNullOrEmpty(json)) JsonUtility.FromJsonOverwrite(json, p); }
            catch (ArgumentException) { return new Profile(); } // corrupt file — start clean rather than crash on open
            Array.Resize(ref p.workshop, 4);
            Array.Resize(ref p.stock, 4);
            for (int i = 0; i < 4; i++)
            {
                p.workshop[i] = Mathf.Clamp(p.workshop[i], 0, Rules.UpgradeCosts[i].Length);
                p.stock[i] = Math.Max(0, p.stock[i]);
            }
            p.gateLevel = Mathf.Clamp(p.gateLevel, 1, 8);
            p.avatar = Mathf.Clamp(p.avatar, 0, 7);
            if (string.IsNullOrWhiteSpace(p.name)) p.name = "Warden";
            if (p.ledger == null) p.ledger = new List<string>();
            if (p.gameCenterStandings == null) p.gameCenterStandings = new List<GameCenterStanding>();
            return p;
        }
    }
}
