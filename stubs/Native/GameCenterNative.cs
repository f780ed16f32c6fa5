// Stand-in for the native Game Center iOS plugin (GameCenterNative): the signed-in local player comes from settings,
// scores submitted are kept in memory and ranked, and callbacks come back on the main thread on the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>The plugin's calls: sign-in and score submission, leaderboards, and the local player's profile.</summary>
public static class GameCenterNative
{
    private const string PlayerIdSetting = "GAMECENTER_PLAYER_ID";
    private const string PlayerNameSetting = "GAMECENTER_PLAYER_NAME";

    private sealed class Standing
    {
        public string name;
        public int bestNight;
        public int totalScore;
    }

    // The leaderboards: what each player submitted, by player id.
    private static readonly Dictionary<string, Standing> standings = new Dictionary<string, Standing>();
    private static Action<string, string, byte[]> profileObserver;

    /// <summary>Submits the standing when playerID is the signed-in player; otherwise reports who is signed in (nobody: no call).</summary>
    public static void Sync(string playerID, int bestNight, int totalScore, Action<string> signedIn)
    {
        var local = LocalPlayerID();
        if (local == null)
        {
            return;
        }
        if (playerID != local)
        {
            EngineHost.Post(() => signedIn?.Invoke(local));
            return;
        }
        // A leaderboard keeps each player's best score.
        if (!standings.TryGetValue(local, out var standing))
        {
            standing = new Standing();
            standings[local] = standing;
        }
        standing.name = LocalPlayerName(local);
        standing.bestNight = Math.Max(standing.bestNight, bestNight);
        standing.totalScore = Math.Max(standing.totalScore, totalScore);
    }

    /// <summary>Answers RankResult JSON for the best-night (0) or total-score (1) leaderboard.</summary>
    public static void Load(int byScore, Action<string> completed)
    {
        var local = LocalPlayerID();
        string json;
        if (local == null)
        {
            json = JsonConvert.SerializeObject(new { error = "Sign in to Game Center to see the rankings.", entries = Array.Empty<object>() });
        }
        else
        {
            var ranked = standings
                .Select(s => new { id = s.Key, name = s.Key == local ? LocalPlayerName(local) : s.Value.name, score = (long)(byScore == 1 ? s.Value.totalScore : s.Value.bestNight) })
                .OrderByDescending(s => s.score).ThenBy(s => s.name, StringComparer.Ordinal)
                .Select((s, i) => new { rank = i + 1, s.name, s.score, mine = s.id == local });
            json = JsonConvert.SerializeObject(new { error = (string)null, entries = ranked.ToArray() });
        }
        EngineHost.Post(() => completed?.Invoke(json));
    }

    /// <summary>Reports the signed-in player's id and name (no photo) to the observer on the next frame; null stops observing.</summary>
    public static void ObserveProfile(Action<string, string, byte[]> observer)
    {
        profileObserver = observer;
        if (observer == null)
        {
            return;
        }
        EngineHost.Post(() =>
        {
            // Nothing arrives for an observer replaced or stopped in the meantime.
            if (profileObserver != observer)
            {
                return;
            }
            var local = LocalPlayerID();
            observer(local, local == null ? null : LocalPlayerName(local), null);
        });
    }

    private static string LocalPlayerID()
    {
        var id = Environment.GetEnvironmentVariable(PlayerIdSetting)?.Trim();
        return string.IsNullOrEmpty(id) ? null : id;
    }

    // A player without a display name set is shown by id.
    private static string LocalPlayerName(string id)
    {
        var name = Environment.GetEnvironmentVariable(PlayerNameSetting)?.Trim();
        return string.IsNullOrEmpty(name) ? id : name;
    }
}
