using System;
using AOT;
using UnityEngine;

namespace TowerDevil
{
    [Serializable] internal sealed class RankEntry { public int rank; public string name; public long score; public bool mine; }
    [Serializable] internal sealed class RankResult { public string error; public RankEntry[] entries; }

    /// <summary>Game Center sign-in and leaderboards for the active profile. When a different player signs in, that
    /// player is selected on the profile and the profile is saved.</summary>
    internal static class GameCenterRanks
    {
        private static Profile activeProfile;

        public static void Sync(Profile profile)
        {
            activeProfile = profile;
            var standing = profile.CurrentStanding;
            GameCenterNative.Sync(standing?.playerID, standing?.bestNight ?? 0, standing?.totalScore ?? 0, SignedIn);
        }

        private static void SignedIn(string playerID)
        {
            if (activeProfile.CurrentStanding?.playerID == playerID) { Sync(activeProfile); return; }
            activeProfile.SelectGameCenterPlayer(playerID);
            activeProfile.Save();
        }

        public static void Load(bool byScore, Profile profile, Action<RankResult> completed) =>
            GameCenterNative.Load(byScore ? 1 : 0, json => completed?.Invoke(JsonUtility.FromJson<RankResult>(json)));
    }
}
