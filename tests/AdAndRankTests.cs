using System;
using System.Linq;
using TowerDevil.Example;
using UnityEngine;
using Xunit;

namespace TowerDevil.Tests
{
    /// <summary>Rewarded ads, rankings and the platform signal, through the game as the example drives it.</summary>
    public class AdAndRankTests : GameTest
    {
        /// <summary>A first-time player's battle, the guide skipped.</summary>
        private Run FirstBattle()
        {
            // Passes the first-time guide with SKIP, so the battle opens on a board ready for
            // input. The returned Run is the host game's current run, which the callers edit
            // directly (Plates, Score, Board).
            Do("tap PLAY", "tap DEFEND THE GATE", "wait 0.5", "tap SKIP");
            return Run;
        }

        [Fact]
        public void CoinStoreAdGivesCoinsOnceEverySixHours()
        {
            // The short wait comes before any tap. AdBeforeOneIsLoadedShowsANoticeAndStartsALoad
            // shows that tapping the ad before the first load finishes gives a notice instead of
            // the video.
            Do("wait 0.2", "tap PLAY", "tap Gold wallet", "tap WATCH AD  ·  +120 COINS");
            Assert.Contains("REWARDED VIDEO", Show());

            // The half second lets the rewarded video finish, and only then do the ledger line and
            // the six-hour cooldown appear.
            string store = Do("wait 0.5", "show");

            Assert.Contains("+120   Rewarded ad", store);
            Assert.Contains("[AVAILABLE IN 06:00] at 375 682 disabled", store);
            // A fresh profile starts on 320 coins (G5 is left with 200 after a 120 chest), so one
            // ad gives 320 + 120 = 440.
            Assert.Equal(440, Saved().coins);
        }

        [Fact]
        public void AdBeforeOneIsLoadedShowsANoticeAndStartsALoad()
        {
            Launch();
            // The first load is still under way: these taps land before the next frame.
            foreach (Vector2 point in new[] { new Vector2(375, 321), new Vector2(564, 1245), new Vector2(375, 682) })
            {
                // The raw pointer calls run no frame in between. The three points are PLAY, the
                // Gold wallet (564 1245, as in G17) and the ad button (375 682, as in
                // CoinStoreAdGivesCoinsOnceEverySixHours), so all three taps land while the first
                // load is still under way.
                EngineHost.PointerDown(point);
                EngineHost.PointerUp(point);
            }

            Assert.Contains("AD UNAVAILABLE · TRY AGAIN SHORTLY", Show());
            // The refused tap starts a new load. The first wait lets that load finish, so the
            // second tap plays the video and the reward is credited.
            Do("wait 0.5", "tap WATCH AD  ·  +120 COINS", "wait 0.5");
            Assert.Contains("+120   Rewarded ad", Show());
        }

        [Fact]
        public void WorkshopAdGivesOneToThreeShards()
        {
            Do("wait 0.2", "tap PLAY", "tap WORKSHOP", "tap Shard reward", "wait 0.5");

            // The reward is random, so only the range is fixed. The cooldown label shows that the
            // ad can't be watched again at once.
            Assert.InRange(Saved().shards, 1, 3);
            Assert.Contains("AVAILABLE IN 06:00", Show());
        }

        [Fact]
        public void SealIsMendedByAdOncePerRun()
        {
            Run battle = FirstBattle();
            // Two plates lost out of five, so a +2 mend gives exactly 4 without reaching the cap.
            battle.Plates = 2;
            Do("tap Seal details", "tap MEND +2   ·   WATCH AD", "wait 0.5");

            Assert.Equal(4, battle.Plates);
            Assert.Matches(@"\[MEND \+2   ·   WATCH AD\] at \d+ \d+ disabled", Show());
            Assert.DoesNotContain("Watch ad to mend seal", Do("tap CLOSE", "show"));
        }

        [Fact]
        public void MerchantAdPlacesOneRandomTowerPerRun()
        {
            Run battle = FirstBattle();
            Do("wait 0.5", "tap SHOP", "tap RANDOM TOWER  ·  WATCH AD", "wait 0.5");

            // Board is indexed as [r, c], and Cast flattens it. A first-battle board has no tower
            // on it beforehand, so after the ad exactly one piece is a tower.
            Assert.Equal(1, battle.Board.Cast<Piece>().Count(piece => piece.Tower));
            Assert.Matches(@"\[TOWER CLAIMED\] at \d+ \d+ disabled", Do("tap SHOP", "show"));
        }

        [Fact]
        public void MerchantAdWithNoRoomSaysSo()
        {
            Run battle = FirstBattle();
            // Every row but row 0 is filled with chests, and row 0 keeps its generated pieces.
            // With that board the merchant's random tower finds no place.
            for (int r = 1; r < TowerDevil.Run.Size; r++)
                for (int c = 0; c < TowerDevil.Run.Size; c++) battle.Board[r, c] = new Piece(Kind.Chest);
            Do("wait 0.5", "tap SHOP", "tap RANDOM TOWER  ·  WATCH AD", "wait 0.3");

            Assert.Contains("NO SPACE FOR A TOWER", Show());
        }

        [Fact]
        public void AdReviveRestoresTheSealOncePerRun()
        {
            Run battle = FirstBattle();
            battle.Plates = 1;
            // One plate and twelve seconds of assault are enough to break the gate and reach the
            // results page.
            Do("tap Primary", "wait 12");
            Assert.Contains("GATE BROKEN", Show());

            Do("tap REVIVE  ·  WATCH AD", "wait 0.5");

            Assert.Equal(Phase.Arrange, battle.Phase);
            // The ad revive returns to the arranging phase of the same run, with the seal back at
            // its full 5.
            Assert.Equal(5, battle.Plates);
            battle.Plates = 1;
            // Breaking the gate a second time in the same run leaves the ad revive button shown
            // but disabled.
            Assert.Matches(@"\[AD REVIVE USED\] at \d+ \d+ disabled", Do("tap Primary", "wait 12", "show"));
        }

        [Fact]
        public void RankingsShowStandingsByNightAndByScore()
        {
            // These variables stand for the signed-in Game Center player. GameTest clears them for
            // each test and restores them in Dispose.
            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_ID", "G:alice");
            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_NAME", "Alice");
            Run battle = FirstBattle();
            battle.Score = 90;
            Do("tap Pause battle", "tap END RUN", "tap END RUN & BANK", "wait 0.1");
            // Removing carriage returns makes the match independent of the platform's line
            // endings.
            Assert.Contains("  Alice\n[Open profile]", Show().Replace("\r", ""));

            string byNight = Do("tap RANK", "wait 0.1", "show");
            string byScore = Do("tap SHOW BY SCORE", "wait 0.1", "show");

            // The run was banked on night 1 with 90 points, so the player's own row reads Night 1
            // on the first view and 90 on the second.
            Assert.Contains("  Alice (you)\n  Night 1\n", byNight.Replace("\r", ""));
            Assert.Contains("  Alice (you)\n  90\n", byScore.Replace("\r", ""));
        }

        [Fact]
        public void RankingsWithNobodySignedInOfferRetry()
        {
            // GameTest cleared the player id, so the rankings open on the sign-in message with a
            // RETRY button.
            string error = Do("tap PLAY", "tap RANK", "wait 0.1", "show");
            Assert.Contains("Sign in to Game Center to see the rankings.", error);

            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_ID", "G:retry");
            // Once the id is set, RETRY loads the rankings, and both the message and the button
            // are gone.
            string retried = Do("tap RETRY", "wait 0.1", "show");

            Assert.DoesNotContain("Sign in to Game Center", retried);
            Assert.DoesNotContain("[RETRY]", retried);
        }

        [Fact]
        public void OnlyTheFirstSignedInPlayerInheritsTheLocalStanding()
        {
            Run battle = FirstBattle();
            battle.Score = 70;
            // This run is banked while nobody is signed in, so its night and its 70 points belong
            // only to the local standing.
            Do("tap Pause battle", "tap END RUN", "tap END RUN & BANK");

            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_ID", "G:first");
            // Focusing the app again makes the game read the signed-in player again, first as one
            // id and then as another.
            Do("focus on", "wait 0.1");
            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_ID", "G:second");
            Do("focus on", "wait 0.1");

            // The first id takes over the local standing (night 1, score 70), while the second id
            // starts at zero.
            Assert.Contains(Saved().gameCenterStandings, s => s.playerID == "G:first" && s.bestNight == 1 && s.totalScore == 70);
            Assert.Contains(Saved().gameCenterStandings, s => s.playerID == "G:second" && s.bestNight == 0 && s.totalScore == 0);
        }

        [Fact]
        public void PlatformOpeningTurnsTheMusicSwitchOff()
        {
            // The platform-opened signal arrives while the game menu is open, and the music switch
            // shown there turns off.
            Do("tap PLAY", "tap Game menu", "platform");

            Assert.Contains("MUSIC\n  OFF", Show().Replace("\r", ""));
            Assert.False(Saved().music);
        }

        [Fact]
        public void PlatformOpenedDuringLaunchIsHandledWhenTheGameStarts()
        {
            // The Launch and TowerGame objects are built by hand so that the platform signal can
            // arrive between them, before the game exists. The saved profile must still end up
            // with music off.
            EngineHost.Reset();
            new GameObject("Launch").AddComponent<Launch>();
            AppRuntimesEvents.PlatformOpened();
            new GameObject("TowerDevil").AddComponent<TowerGame>();

            Assert.False(Saved().music);
        }
    }
}
