using System;
using System.IO;
using System.Linq;
using TowerDevil.Example;
using UnityEngine;
using Xunit;

namespace TowerDevil.Tests
{
    /// <summary>Rewarded ads, rankings and the platform signal, through the game as the example drives it.</summary>
    public class AdAndRankTests : IDisposable
    {
        private readonly string prefs = Path.Combine(Path.GetTempPath(), "towerdevil-" + Guid.NewGuid() + ".json");
        private readonly string[] names = { "PLAYERPREFS_PATH", "GAMECENTER_PLAYER_ID", "GAMECENTER_PLAYER_NAME" };
        private readonly string[] saved;
        private Host host;

        public AdAndRankTests()
        {
            saved = Array.ConvertAll(names, Environment.GetEnvironmentVariable);
            Environment.SetEnvironmentVariable("PLAYERPREFS_PATH", prefs);
            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_ID", null);
            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_NAME", null);
        }

        public void Dispose()
        {
            EngineHost.Reset();
            for (int i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], saved[i]);
            File.Delete(prefs);
        }

        private string Run(params string[] commands)
        {
            host ??= new Host();
            string printed = "";
            foreach (string command in commands) printed += host.Run(command);
            return printed;
        }

        private string Saved => PlayerPrefs.GetString("TowerDevil.iOS.profile.v1");

        private Run Battle()
        {
            Run("tap PLAY", "tap DEFEND THE GATE", "wait 0.5", "tap SKIP");
            return host.Game.CurrentRun;
        }

        [Fact]
        public void CoinStoreAdGivesCoinsOnceEverySixHours()
        {
            Run("wait 0.2", "tap PLAY", "tap Gold wallet", "tap WATCH AD  ·  +120 COINS");
            Assert.Contains("REWARDED VIDEO", Run("show"));

            string store = Run("wait 0.5", "show");

            Assert.Contains("+120   Rewarded ad", store);
            Assert.Contains("[AVAILABLE IN 06:00] at 375 682 disabled", store);
            Assert.Contains("\"coins\":440", Saved);
        }

        [Fact]
        public void AdBeforeOneIsLoadedShowsANoticeAndStartsALoad()
        {
            Run();
            // The first load is still under way: these taps land before the next frame.
            foreach (Vector2 point in new[] { new Vector2(375, 321), new Vector2(564, 1245), new Vector2(375, 682) })
            {
                EngineHost.PointerDown(point);
                EngineHost.PointerUp(point);
            }

            Assert.Contains("AD UNAVAILABLE · TRY AGAIN SHORTLY", Run("show"));
            Run("wait 0.5", "tap WATCH AD  ·  +120 COINS", "wait 0.5");
            Assert.Contains("+120   Rewarded ad", Run("show"));
        }

        [Fact]
        public void WorkshopAdGivesOneToThreeShards()
        {
            Run("wait 0.2", "tap PLAY", "tap WORKSHOP", "tap Shard reward", "wait 0.5");

            Assert.Matches("\"shards\":[123],", Saved);
            Assert.Contains("AVAILABLE IN 06:00", Run("show"));
        }

        [Fact]
        public void SealIsMendedByAdOncePerRun()
        {
            Run battle = Battle();
            battle.Plates = 2;
            Run("tap Seal details", "tap MEND +2   ·   WATCH AD", "wait 0.5");

            Assert.Equal(4, battle.Plates);
            Assert.Matches(@"\[MEND \+2   ·   WATCH AD\] at \d+ \d+ disabled", Run("show"));
            Assert.DoesNotContain("Watch ad to mend seal", Run("tap CLOSE", "show"));
        }

        [Fact]
        public void MerchantAdPlacesOneRandomTowerPerRun()
        {
            Run battle = Battle();
            Run("wait 0.5", "tap SHOP", "tap RANDOM TOWER  ·  WATCH AD", "wait 0.5");

            Assert.Equal(1, battle.Board.Cast<Piece>().Count(piece => piece.Tower));
            Assert.Matches(@"\[TOWER CLAIMED\] at \d+ \d+ disabled", Run("tap SHOP", "show"));
        }

        [Fact]
        public void MerchantAdWithNoRoomSaysSo()
        {
            Run battle = Battle();
            for (int r = 1; r < TowerDevil.Run.Size; r++)
                for (int c = 0; c < TowerDevil.Run.Size; c++) battle.Board[r, c] = new Piece(Kind.Chest);
            Run("wait 0.5", "tap SHOP", "tap RANDOM TOWER  ·  WATCH AD", "wait 0.3");

            Assert.Contains("NO SPACE FOR A TOWER", Run("show"));
        }

        [Fact]
        public void AdReviveRestoresTheSealOncePerRun()
        {
            Run battle = Battle();
            battle.Plates = 1;
            Run("tap Primary", "wait 12");
            Assert.Contains("GATE BROKEN", Run("show"));

            Run("tap REVIVE  ·  WATCH AD", "wait 0.5");

            Assert.Equal(Phase.Arrange, battle.Phase);
            Assert.Equal(5, battle.Plates);
            battle.Plates = 1;
            Assert.Matches(@"\[AD REVIVE USED\] at \d+ \d+ disabled", Run("tap Primary", "wait 12", "show"));
        }

        [Fact]
        public void RankingsShowStandingsByNightAndByScore()
        {
            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_ID", "G:alice");
            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_NAME", "Alice");
            Run battle = Battle();
            battle.Score = 90;
            Run("tap Pause battle", "tap END RUN", "tap END RUN & BANK", "wait 0.1");
            Assert.Contains("  Alice\n[Open profile]", Run("show").Replace("\r", ""));

            string byNight = Run("tap RANK", "wait 0.1", "show");
            string byScore = Run("tap SHOW BY SCORE", "wait 0.1", "show");

            Assert.Contains("  Alice (you)\n  Night 1\n", byNight.Replace("\r", ""));
            Assert.Contains("  Alice (you)\n  90\n", byScore.Replace("\r", ""));
        }

        [Fact]
        public void RankingsWithNobodySignedInOfferRetry()
        {
            string error = Run("tap PLAY", "tap RANK", "wait 0.1", "show");
            Assert.Contains("Sign in to Game Center to see the rankings.", error);

            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_ID", "G:retry");
            string retried = Run("tap RETRY", "wait 0.1", "show");

            Assert.DoesNotContain("Sign in to Game Center", retried);
            Assert.DoesNotContain("[RETRY]", retried);
        }

        [Fact]
        public void OnlyTheFirstSignedInPlayerInheritsTheLocalStanding()
        {
            Run battle = Battle();
            battle.Score = 70;
            Run("tap Pause battle", "tap END RUN", "tap END RUN & BANK");

            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_ID", "G:first");
            Run("focus on", "wait 0.1");
            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_ID", "G:second");
            Run("focus on", "wait 0.1");

            Assert.Contains("{\"playerID\":\"G:first\",\"bestNight\":1,\"totalScore\":70}", Saved.Replace("\\", ""));
            Assert.Contains("{\"playerID\":\"G:second\",\"bestNight\":0,\"totalScore\":0}", Saved.Replace("\\", ""));
        }

        [Fact]
        public void PlatformOpeningTurnsTheMusicSwitchOff()
        {
            Run("tap PLAY", "tap Game menu", "platform");

            Assert.Contains("MUSIC\n  OFF", Run("show").Replace("\r", ""));
            Assert.Contains("\"music\":false", Saved);
        }

        [Fact]
        public void PlatformOpenedDuringLaunchIsHandledWhenTheGameStarts()
        {
            EngineHost.Reset();
            new GameObject("Launch").AddComponent<Launch>();
            AppRuntimesEvents.PlatformOpened();
            new GameObject("TowerDevil").AddComponent<TowerGame>();

            Assert.Contains("\"music\":false", Saved);
        }
    }
}
