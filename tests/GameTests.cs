/*
 * Test helpers drive the example game through text commands sent to Host and read back what it
 * prints, what the board holds and what was saved to PlayerPrefs. Each test gets its own temp
 * prefs file and starts with nobody signed in. The Host is created by Launch or by the first Do,
 * and Dispose restores the environment and fails the test if any script exception was logged.
 * Battle, Fill and Arm set up a known board, and Cell turns a board cell into the screen point
 * that tap and drag commands need. GameTests then walks the lobby, its sheets, the battle and the
 * save through these helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TowerDevil.Example;
using UnityEngine;
using Xunit;

namespace TowerDevil.Tests
{
    /// <summary>
    /// Points PLAYERPREFS_PATH at fresh temp files for one test, with nobody signed in to Game Center, and puts the
    /// settings back afterwards. Scripts that threw are logged by the engine and go on, so every test also ends with
    /// none logged.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// The key that holds the profile JSON in PlayerPrefs. UsePrefs writes under it and Saved
        /// reads it back.
        /// </summary>
        protected const string SaveKey = "TowerDevil.iOS.profile.v1";
        /// <summary>
        /// The settings and before arrays line up by index. A variable that was unset beforehand
        /// comes back as null and is removed again in Dispose.
        /// </summary>
        private readonly string[] settings = { "PLAYERPREFS_PATH", "GAMECENTER_PLAYER_ID", "GAMECENTER_PLAYER_NAME" };
        private readonly string[] before;
        /// <summary>
        /// Each prefs path this test handed out, including paths whose file was never written, so
        /// that Dispose can delete them all.
        /// </summary>
        private readonly List<string> files = new List<string>();

        /// <summary>
        /// Stays null until Launch or the first Do. Each Launch replaces it with a new Host on the
        /// current prefs path.
        /// </summary>
        protected Host Host;

        protected GameTest()
        {
            // The old values are read before the constructor clears anything, so Dispose can put
            // back exactly what was there.
            before = Array.ConvertAll(settings, Environment.GetEnvironmentVariable);
            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_ID", null);
            Environment.SetEnvironmentVariable("GAMECENTER_PLAYER_NAME", null);
            // A new path with no file behind it, so nothing saved by another test can leak into
            // this one.
            UsePrefs(null);
        }

        public void Dispose()
        {
            for (int i = 0; i < settings.Length; i++) { Environment.SetEnvironmentVariable(settings[i], before[i]); }
            foreach (string file in files) { File.Delete(file); }
            // Debug.LogException adds each exception to this list while the engine goes on
            // running. A script that threw therefore fails the test here, after the cleanup above
            // has already run.
            Assert.Empty(EngineHost.Exceptions);
        }

        /// <summary>Points PlayerPrefs at a new file holding this profile string, or at no file at all.</summary>
        protected string UsePrefs(string profile)
        {
            // The "N" format gives a 32-digit hex GUID without dashes, so each call gets a new
            // file name.
            string path = Path.Combine(Path.GetTempPath(), "towerdevil-" + Guid.NewGuid().ToString("N") + ".json");
            files.Add(path);
            // With a null profile no file is written, and the game starts from a missing prefs
            // file.
            if (profile != null)
            {
                // The profile is stored as the raw string, so a malformed one (as in G17) reaches
                // the game unchanged.
                var strings = new Dictionary<string, string> { { SaveKey, profile } };
                File.WriteAllText(path, JsonConvert.SerializeObject(new { strings, ints = new Dictionary<string, int>() }));
            }
            Environment.SetEnvironmentVariable("PLAYERPREFS_PATH", path);
            return path;
        }

        /// <summary>Starts the app as the example does, on a profile string if one is given.</summary>
        protected void Launch(string profile = null)
        {
            // With no profile the current PLAYERPREFS_PATH is kept, so the new Host reads whatever
            // the previous one saved. G17 relies on this to check a restart.
            if (profile != null) { UsePrefs(profile); }
            Host = new Host();
        }

        /// <summary>Runs the commands one after another, starting the app if no test step did, and returns what they print.</summary>
        protected string Do(params string[] lines)
        {
            // A Host is made only if none exists yet, so the first command starts the app on the
            // current prefs.
            Host ??= new Host();
            string printed = "";
            // Each command's output is appended in turn, so a trailing "show" returns the screen
            // after all the steps before it.
            foreach (string line in lines) { printed += Host.Run(line); }
            return printed;
        }

        protected string Show() => Host.Run("show");

        protected Run Run => Host.Game.CurrentRun;

        protected static Profile Saved() => JsonUtility.FromJson<Profile>(PlayerPrefs.GetString(SaveKey));

        /// <summary>Runs frames until the condition holds, for at most the given seconds of game time.</summary>
        protected void WaitUntil(Func<bool> done, float seconds = 60f)
        {
            // The condition is checked before each 0.1 s step. With the default of 60 s that is at
            // most 600 steps, and the assert below reports a timeout.
            for (float waited = 0; !done() && waited < seconds; waited += 0.1f) { Host.Run("wait 0.1"); }
            Assert.True(done(), "still waiting after " + seconds + " s");
        }

        /// <summary>Starts a battle for a player who has finished the guide, on a board with no line anywhere.</summary>
        protected void Battle(string profile = "{\"tutorialDone\":true}")
        {
            // The default profile has the guide done, so no guide step blocks the board.
            Launch(profile);
            Do("tap PLAY", "tap DEFEND THE GATE");
            // Fill runs after the battle has started, so it replaces the generated board.
            Fill();
        }

        /// <summary>Kind (row + 2 col) % 4 cycles stone, timber, crystal and ice with no line anywhere.</summary>
        protected void Fill()
        {
            for (int r = 0; r < Run.Size; r++)
            {
                // For example, row 0 gives 0 2 0 2 0 2 and row 1 gives 1 3 1 3 1 3. Horizontal
                // neighbours differ by 2 mod 4 and vertical ones by 1, so no two adjacent cells
                // match. Cell (1, 2) is (1 + 4) % 4 = 1.
                for (int c = 0; c < Run.Size; c++) { Run.Board[r, c] = new Piece((Kind)((r + 2 * c) % 4)); }
            }
        }

        protected IEnumerable<Piece> TopRow()
        {
            // The method is lazy, so the board is read when the caller enumerates it, after the
            // commands that changed it.
            for (int c = 0; c < Run.Size; c++) { yield return Run.Board[0, c]; }
        }

        /// <summary>Every cell a tier-3 ballista, which clears any early wave.</summary>
        protected void Arm()
        {
            for (int r = 0; r < Run.Size; r++)
            {
                // The second Piece argument is the tier (G10 shows a tier 2 on its sheet as "2 /
                // 3").
                for (int c = 0; c < Run.Size; c++) { Run.Board[r, c] = new Piece(Kind.Ballista, 3); }
            }
        }

        /// <summary>Wins the boss night 10 with an armed board and waits for the rest choice.</summary>
        protected void BossSlain()
        {
            Battle();
            Arm();
            // Day is set before Primary starts the assault, so the night fought is night 10, the
            // boss night.
            Run.Day = 10;
            Do("tap Primary");
            // Show is called on every poll, so the condition follows the printed screen and not
            // the Run state.
            WaitUntil(() => Show().Contains("[TAKE REST NIGHT]"));
        }

        /// <summary>
        /// The screen centre of a board cell. On the 750 x 1334 design page the board's top edge sits 844 up and row r
        /// is 107 + 1.8 r wide and 91 + 1.4 r deep; the page is scaled to fit and centred on the screen. Holds while the
        /// screen is no taller than the design, so the battle layout spreads no extra height.
        /// </summary>
        protected static string Cell(int r, int c)
        {
            // The value of top is the depth of all rows above r, the sum of 91 + 1.4 i for i < r,
            // which is 91 r + 1.4 r (r - 1) / 2. For r = 5 that is 455 + 14 = 469.
            float scale = Mathf.Min(Screen.width / 750f, Screen.height / 1334f), top = r * 91f + 1.4f * r * (r - 1) * 0.5f;
            // For cell (5, 2) on the design page, x = 375 - 0.5 × 116 = 317 and y = 844 - 469 - 98
            // / 2 = 326.
            float x = 375 + (c - 2.5f) * (107f + 1.8f * r), y = 844 - top - (91 + 1.4f * r) / 2;
            // Design points are moved relative to the page centre (375, 667) and scaled, then
            // placed at the screen centre. At 750 × 1334 the scale is 1, so the design point comes
            // back unchanged before rounding.
            return Mathf.RoundToInt(Screen.width / 2f + (x - 375) * scale) + " " + Mathf.RoundToInt(Screen.height / 2f + (y - 667) * scale);
        }

        /// <summary>Drags a piece one cell down, a swap with the piece below.</summary>
        protected string SwapDown(int r, int c) => Do("drag " + Cell(r, c) + " 0 -100", "wait 2");
    }

    public class GameTests : GameTest
    {
        [Fact]
        public void G1_PlayOpensTheKeepLobby()
        {
            Launch();
            Assert.Contains("[PLAY]", Show());

            // Tapping PLAY leaves the title screen for the lobby, so the PLAY button must no
            // longer be listed.
            Do("tap PLAY");

            string lobby = Show();
            Assert.Equal("Lobby", Host.Game.Page);
            Assert.Contains("YOUR KEEP", lobby);
            Assert.Contains("[DEFEND THE GATE]", lobby);
            Assert.DoesNotContain("[PLAY]", lobby);
        }

        [Fact]
        public void G2_ProfileSheetChoosesAnAvatar()
        {
            Launch();
            Do("tap PLAY", "tap Open profile");
            Assert.Contains("CHOOSE AVATAR", Show());

            // Choosing an avatar saves it at once but leaves the profile sheet open, and CLOSE
            // then dismisses the sheet.
            Do("tap Choose 6");

            Assert.Equal(6, Saved().avatar);
            Assert.Contains("WARDEN PROFILE", Show());
            Do("tap CLOSE");
            Assert.DoesNotContain("WARDEN PROFILE", Show());
        }

        [Fact]
        public void G3_GameMenuSwitchesSoundMusicAndHaptics()
        {
            Launch();
            Do("tap PLAY", "tap Game menu");

            // Each switch is tapped once, turning all three off, and tapping Music a second time
            // turns it back on. Every change is saved straight away.
            Do("tap Sound effects", "tap Music", "tap Haptics");

            Assert.Contains("SOUND EFFECTS\n  OFF\n", Show());
            Assert.Contains("MUSIC\n  OFF\n", Show());
            Assert.Contains("HAPTICS\n  OFF\n", Show());
            Profile saved = Saved();
            Assert.False(saved.sound || saved.music || saved.haptics);
            Do("tap Music");
            Assert.Contains("MUSIC\n  ON\n", Show());
            Assert.True(Saved().music);
        }

        [Fact]
        public void G4_CoinStoreShowsTheBalanceAndLedgerAndLeadsToTheVault()
        {
            // The balance is printed with a thousands separator, and the ledger lines are listed
            // in the order the profile stores them.
            Launch("{\"coins\":1234,\"ledger\":[\"+40   Night 3 earnings\",\"-120   Wooden Chest\"]}");
            Do("tap PLAY", "tap Gold wallet");

            string store = Show();
            Assert.Contains("WALLET BALANCE\n  1,234\n", store);
            Assert.Contains("RECENT TRANSACTIONS\n  +40   Night 3 earnings\n  -120   Wooden Chest\n", store);

            Do("tap CHEST VAULT");

            Assert.Contains("CHEST VAULT", Show());
            Assert.DoesNotContain("COIN STORE", Show());
        }

        [Fact]
        public void G5_VaultChestIsStoredAndDroppedOnTheTopRowNextNight()
        {
            Launch("{\"tutorialDone\":true}");
            Do("tap PLAY", "tap Gold wallet", "tap CHEST VAULT");

            // The chest costs 120 from the starting 320, leaving 200, and goes into stock[0]. The
            // next battle drops it on the top row and empties the stock again.
            Do("tap Wooden Chest");

            Assert.Contains("×1", Show());
            Assert.Equal(200, Saved().coins);
            Assert.Equal(1, Saved().stock[0]);
            Do("tap CLOSE", "tap DEFEND THE GATE");
            Assert.Contains(TopRow(), p => p.Kind == Kind.Chest);
            Assert.StartsWith("chest1 at ", Do("find chest1"));
            Assert.Equal(0, Saved().stock[0]);
        }

        [Fact]
        public void G6_WorkshopUpgradeSpendsShardsAndAddsAMove()
        {
            Launch("{\"shards\":100,\"tutorialDone\":true}");
            Do("tap PLAY", "tap WORKSHOP");

            // 100 shards less 80 leaves 20, and workshop[0] becomes 1. MARCH raises the moves per
            // night from 5 to 6, which the lobby and the next battle both show.
            Do("tap MARCH");

            Assert.Equal(20, Saved().shards);
            Assert.Equal(1, Saved().workshop[0]);
            Assert.Contains("[VANGUARD] at 542 676 disabled", Show());
            Do("tap CLOSE");
            Assert.Contains("MARCH\n  6\n", Show());
            Do("tap DEFEND THE GATE");
            Assert.Contains("Move 6", Show());
        }

        [Fact]
        public void G8_FirstRunStartsOnNightOneWithTheFiveStepGuide()
        {
            Launch();
            Do("tap PLAY", "tap DEFEND THE GATE");
            string start = Show();
            Assert.Contains("WAVE 1", start);
            // The guide starts on step 1 of 5, and the Primary button stays disabled until the
            // guide is finished.
            Assert.Contains("1 / 5\n  DRAG TO SWAP", start);
            Assert.Contains("[Primary] at 375 144 disabled", start);

            // The swap that step 1 teaches moves the guide on to step 2. The three NEXT taps then
            // reach step 5.
            SwapDown(0, 0);
            Assert.Contains("2 / 5", Show());
            Do("tap NEXT", "tap NEXT", "tap NEXT");
            Assert.Contains("5 / 5", Show());
            Do("tap DEFEND");

            Assert.Equal("no active Guide\n", Do("find Guide"));
            Assert.Contains("[Primary] at 375 144\n", Show());
            Assert.True(Saved().tutorialDone);
        }

        [Fact]
        public void G9_SwapForgesATowerAndTappingAChestGivesMoves()
        {
            Battle();
            // Stones at (5, 0) and (5, 1) with one above (5, 2): swapping (4, 2) down makes three
            // stones in row 5, which forge a cannon at (5, 2) for one move (5 to 4).
            Run.Board[5, 0] = new Piece(Kind.Stone);
            Run.Board[5, 1] = new Piece(Kind.Stone);
            Run.Board[4, 2] = new Piece(Kind.Stone);
            Run.Board[3, 4] = new Piece(Kind.Chest);

            SwapDown(4, 2);

            Assert.Equal(Kind.Cannon, Run.Board[5, 2].Kind);
            Assert.StartsWith("cannon at ", Do("find cannon"));
            Assert.Contains("Move 4", Show());
            int moves = Run.Moves;
            // Tapping the chest gives two moves and clears the chest from its cell.
            Do("tap " + Cell(3, 4), "wait 2");
            Assert.Equal(moves + 2, Run.Moves);
            Assert.Contains("Move " + Run.Moves, Show());
            Assert.NotEqual(Kind.Chest, Run.Board[3, 4].Kind);
        }

        [Fact]
        public void G10_TowerSheetShowsItsStatsAndDemolishPaysCoins()
        {
            Battle();
            // A tier 2 cannon is placed straight into a Fill board, so the sheet's numbers come
            // from the piece alone.
            Run.Board[5, 2] = new Piece(Kind.Cannon, 2);

            Do("tap " + Cell(5, 2));

            string sheet = Show();
            Assert.Contains("CANNON", sheet);
            Assert.Contains("Tier\n  2 / 3\n  Damage\n  36\n", sheet);
            // Demolishing pays 25 coins, so the available 320 becomes the 345 shown.
            Do("tap DEMOLISH  ·  +25 COINS", "wait 2");
            Assert.False(Run.Board[5, 2].Tower);
            Assert.Contains("  345\n", Show());
        }

        [Fact]
        public void G11_MerchantSellsAChestForCoins()
        {
            Battle();
            Do("tap SHOP");
            Assert.Contains("MERCHANT", Show());

            // The chest costs 120, so 320 becomes 200. The purchase is written to the ledger as
            // its newest line.
            Do("tap 120 COINS");

            Assert.Contains("CHEST PURCHASED", Show());
            Assert.Contains(TopRow(), p => p.Kind == Kind.Chest);
            Assert.Equal(200, Run.Available);
            Assert.Equal("-120   Wooden Chest", Saved().ledger[0]);
        }

        [Fact]
        public void G12_GateSealIsMendedAndUpgradedOnARestNight()
        {
            BossSlain();
            Do("tap TAKE REST NIGHT");
            Run.Plates = 2;
            // 1000 unbanked plus the 320 starting coins makes 1320 available. Mending (200) and
            // upgrading (500) leave 620, as checked below.
            Run.Unbanked = 1000;
            Do("tap Seal details");
            Assert.Contains("SEAL INTEGRITY\n  2 / 5", Show());

            Do("tap MEND +2   ·   200 COINS");
            Assert.Contains("SEAL INTEGRITY\n  4 / 5", Show());
            Do("tap UPGRADE   ·   500 COINS");

            // The upgrade raises the maximum from 5 to 7 and adds a plate too, so 4 of 5 becomes 6
            // of 7. The next upgrade is priced at 750.
            Assert.Contains("SEAL INTEGRITY\n  6 / 7", Show());
            Assert.Contains("[UPGRADE   ·   750 COINS] at 375 419 disabled", Show());
            Assert.Equal(2, Saved().gateLevel);
            Assert.Equal(620, Run.Available);
        }

        [Fact]
        public void G13_AssaultClearsTheWaveAndStartsTheNextNight()
        {
            Battle();
            Arm();

            // Every cell is a tier 3 ballista, so the first night's wave is cleared with the seal
            // untouched. The next night opens with 5 moves and 3 enemies.
            Do("tap Primary");
            Assert.Contains("NIGHT 1", Show());
            WaitUntil(() => Run.Day == 2);

            Assert.Equal(2, Run.Kills);
            Assert.Equal(5, Run.Plates);
            Assert.Contains("WAVE 2\n  Move 5\n  Enemies 3", Show());
            Assert.Contains("  328\n", Show());
        }

        [Fact]
        public void G14_BossNightEndsInTheRestChoiceAndKeepFightingGoesOn()
        {
            Battle("{\"tutorialDone\":true,\"workshop\":[0,0,0,3]}");
            Arm();
            // Starting from night 8, two cleared nights lead to night 10. The boss preview is
            // shown on night 9, one night ahead.
            Run.Day = 8;
            Do("tap Primary");
            WaitUntil(() => Run.Day == 9);
            Assert.Contains("FIRE LORD  /  LANE 3  /  TOMORROW", Show());
            Do("tap Primary");
            WaitUntil(() => Run.Day == 10);
            Assert.Contains("WAVE 10\n  Move 5\n  Enemies 1", Show());

            Do("tap Primary");
            WaitUntil(() => Show().Contains("BOSS SLAIN"));

            Assert.Equal(1, Run.Bosses);
            // KEEP FIGHTING skips the rest night and goes straight on to arranging for night 11,
            // with the boss counted.
            Do("tap KEEP FIGHTING");
            Assert.Equal(11, Run.Day);
            Assert.Equal(Phase.Arrange, Run.Phase);
            Assert.Contains("WAVE 11\n  Move 5", Show());
        }

        [Fact]
        public void G15_PauseSheetLeadsToHowToPlayAndEndRunBanks()
        {
            Battle();
            // Ending the run banks the 40 unbanked coins: 320 + 40 = 360, logged as night 1
            // earnings.
            Run.Unbanked = 40;

            Do("key escape");
            Assert.Contains("PAUSED", Show());
            Do("tap HOW TO PLAY");
            Assert.Contains("1.  DRAG TO SWAP", Show());
            Do("tap BACK", "tap END RUN");
            Assert.Contains("END THIS RUN?", Show());
            Do("tap END RUN & BANK");

            Assert.Equal("Lobby", Host.Game.Page);
            Assert.Contains("BEST NIGHT  1", Show());
            Assert.Equal(360, Saved().coins);
            Assert.Equal("+40   Night 1 earnings", Saved().ledger[0]);
        }

        [Fact]
        public void G16_BrokenGateShowsResultsAndTheCoinReviveRestartsTheNight()
        {
            Battle();
            // The run object is kept so that the revive can be checked to reuse it, while TRY
            // AGAIN must make a new one.
            Run run = Run;
            Run.Plates = 1;
            Do("tap Primary");
            WaitUntil(() => Host.Game.Page == "Over");
            Assert.Contains("GATE BROKEN", Show());
            Assert.Contains("Soul shards\n  +2", Show());

            // The coin revive costs 300, so 320 becomes 20, and the seal is back at 5 on the same
            // run.
            Do("tap REVIVE  ·  300 COINS");

            Assert.Equal("Run", Host.Game.Page);
            Assert.Equal(5, run.Plates);
            Assert.Equal(20, run.Available);
            run.Plates = 1;
            Do("tap Primary");
            WaitUntil(() => Host.Game.Page == "Over");
            // A second broken gate in the same run shows the coin revive as used and disabled.
            Assert.Contains("[COIN REVIVE USED] at 211 374 disabled", Show());
            Do("tap TRY AGAIN");
            Assert.NotSame(run, Run);
            Assert.Contains("WAVE 1", Show());
        }

        [Fact]
        public void G17_ProfileIsReadBackAfterARestartAndACorruptSaveStartsClean()
        {
            Launch();
            Do("tap PLAY", "tap Open profile", "tap Choose 4", "tap CLOSE", "tap Gold wallet", "tap CHEST VAULT", "tap Wooden Chest");
            string saved = File.ReadAllText(Environment.GetEnvironmentVariable("PLAYERPREFS_PATH"));
            // UsePrefs(null) points PlayerPrefs at a new path, and the copy puts the saved file
            // there. The next Launch therefore reads the profile from a different file.
            File.Copy(Environment.GetEnvironmentVariable("PLAYERPREFS_PATH"), UsePrefs(null));

            Launch();
            Do("tap PLAY");
            // The 200 coins left after the chest and the avatar 4 both survive the restart.
            Assert.Contains("[Gold wallet] at 564 1245\n  200\n", Show());
            Assert.Equal(4, Saved().avatar);

            Assert.Contains(SaveKey, saved);
            // A save that is not valid JSON is dropped: the wallet shows the starting 320, not
            // 99999, and the guide starts again.
            Launch("{\"coins\":99999,garbage");
            Do("tap PLAY");
            Assert.Contains("[Gold wallet] at 564 1245\n  320\n", Show());
            Do("tap DEFEND THE GATE");
            Assert.Contains("1 / 5", Show());
        }

        [Fact]
        public void G18_LayoutRefitsToNewScreenSizes()
        {
            Launch();
            // At 1170 × 2532 the scale is min(1.56, 1.898) = 1.56, and PLAY sits at x = 1170 / 2 =
            // 585.
            Do("screen 1170 2532");
            Assert.Contains("[PLAY] at 585 726", Show());
            Do("tap PLAY");
            Assert.Contains("[DEFEND THE GATE] at 585 965", Show());

            // In landscape at 1334 × 750 the scale is min(1.779, 0.562) = 0.562. Cell uses the
            // same scale, so the swap below still hits the board.
            Do("screen 1334 750", "tap DEFEND THE GATE", "tap SKIP");

            Assert.Contains("[Primary] at 667 81\n", Show());
            Assert.Contains("[SHOP] at 1300 31", Show());
            SwapDown(0, 0);
            Assert.Contains("Move 4", Show());
        }

        [Fact]
        public void BoardTakesNoInputUnderASheetOrOnGuideStepsPastTheFirst()
        {
            Launch();
            Do("tap PLAY", "tap DEFEND THE GATE");
            Fill();
            Run.Board[3, 4] = new Piece(Kind.Chest);

            // Step 0 teaches swapping, so a tap on the chest is refused and a swap is not.
            Do("tap " + Cell(3, 4));
            Assert.Equal(Kind.Chest, Run.Board[3, 4].Kind);
            SwapDown(0, 0);
            Assert.Equal(4, Run.Moves);
            SwapDown(0, 1);
            Assert.Equal(4, Run.Moves);

            // While the pause sheet is open a swap spends nothing, and after RESUME it spends the
            // move.
            Do("tap SKIP", "tap Pause battle");
            SwapDown(0, 1);
            Assert.Equal(4, Run.Moves);
            Do("tap RESUME");
            SwapDown(0, 1);
            Assert.Equal(3, Run.Moves);
        }

        [Fact]
        public void ShortOrOutwardDragSpendsNoMoveAndPutsThePieceBack()
        {
            Launch("{\"tutorialDone\":true}");
            Do("tap PLAY", "tap DEFEND THE GATE");
            Piece held = Run.Board[2, 2];
            string[] placed = Do("find " + held.Art).Split('\n');

            // A drag of 15 px is too short. The drag from (2, 5) goes right, off the last column,
            // and the one from (0, 2) goes up past the top row. None of them spends a move, and
            // the pieces go back where they were.
            Do("drag " + Cell(2, 2) + " 15 0", "drag " + Cell(2, 5) + " 100 0", "drag " + Cell(0, 2) + " 0 100", "wait 1");

            Assert.Equal(5, Run.Moves);
            Assert.Same(held, Run.Board[2, 2]);
            // Several pieces can share the same art, so their positions are compared as sorted
            // sets.
            Assert.Equal(placed.OrderBy(p => p), Do("find " + held.Art).Split('\n').OrderBy(p => p));
            Assert.Equal("no active Modal\n", Do("find Modal"));
        }

        [Fact]
        public void EscapeLeavesTheRestChoiceOpenAndBacksOutOfNestedSheets()
        {
            BossSlain();

            // On the rest choice both escape and the pause button are ignored, and the choice
            // stays open.
            Do("key escape", "tap Pause battle");

            Assert.Contains("[TAKE REST NIGHT]", Show());
            Assert.DoesNotContain("PAUSED", Show());
            Assert.Equal(Phase.RestChoice, Run.Phase);
            // Escape closes How to Play back to the pause sheet, and a second escape closes the
            // pause sheet too.
            Do("tap TAKE REST NIGHT", "key escape", "tap HOW TO PLAY", "key escape");
            Assert.Contains("PAUSED", Show());
            Do("key escape");
            Assert.Equal("no active Modal\n", Do("find Modal"));
        }

        [Fact]
        public void HordeComesWhenMovesRunOutAndHoldsWhileASheetIsOpen()
        {
            Battle();
            Run.Moves = 1;

            // The last move leaves the phase on Arrange for half a second. The assault has begun
            // by the time 1.5 s have passed.
            Do("drag " + Cell(0, 0) + " 0 -100", "wait 0.5");
            Assert.Equal(Phase.Arrange, Run.Phase);
            Do("wait 1");

            Assert.Equal(Phase.Assault, Run.Phase);
            Do("wait 2", "key escape");
            // With the pause sheet open the enemy's row stays put. After resuming, the enemy
            // advances to a lower row.
            float row = Run.Enemies[0].Row;
            Do("wait 2");
            Assert.Equal(row, Run.Enemies[0].Row);
            Do("key escape", "wait 0.5");
            Assert.True(Run.Enemies[0].Row < row);
        }
    }
}
