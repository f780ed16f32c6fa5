/*
 * Exercises the Run game state through its public methods: swaps that forge towers, chests,
 * demolition, the shop, the gate seal, the assault loop, revives, quitting and the boss forecast.
 * Each test starts from NewRun, whose board holds no line, and then places only the pieces it
 * needs, so any forge comes from those pieces alone. Assault drives the simulation with fixed
 * ticks until the phase changes, and RestNight chains two armed assaults to reach the rest choice.
 * Several assertions rely on a fresh Profile holding 320 coins, and they read Profile counters
 * back to see what the run banked.
 */
using System.Collections.Generic;
using Xunit;

namespace TowerDevil.Tests
{
    public class RunTests
    {
        private static Run NewRun(Profile profile = null)
        {
            // Falls back to a fresh Profile when none is given; the generated board is then
            // overwritten cell by cell with the fixed pattern below.
            Run run = new Run(profile ?? new Profile(), 7);
            // Kind (row + 2 col) % 4 cycles Stone, Timber, Crystal, Ice with no line anywhere.
            for (int r = 0; r < Run.Size; r++)
                for (int c = 0; c < Run.Size; c++)
                    run.Board[r, c] = new Piece((Kind)((r + 2 * c) % 4));
            return run;
        }

        // Row 5 reads Stone Stone Timber, with a Stone above the Timber at (4, 2): swapping (4, 2)
        // down to (5, 2) makes a line of three at the end nearest the swapped cell.
        private static Run LineReady()
        {
            // With the pattern, (5, 0) is Timber and (5, 1) is Ice, so both are replaced with
            // Stone; (5, 2) stays Timber ((5 + 4) % 4 = 1) and (4, 2) stays Stone ((4 + 4) % 4 =
            // 0).
            Run run = NewRun();
            run.Board[5, 0] = new Piece(Kind.Stone);
            run.Board[5, 1] = new Piece(Kind.Stone);
            return run;
        }

        // Every cell a tier-3 ballista, so each lane is covered by six of them.
        private static void Arm(Run run)
        {
            // The assault tests that need a wave cleared call this, so that the run survives the
            // night.
            for (int r = 0; r < Run.Size; r++)
                for (int c = 0; c < Run.Size; c++)
                    run.Board[r, c] = new Piece(Kind.Ballista, 3);
        }

        private static void Assault(Run run)
        {
            // Fails the test at once if the attack could not begin, rather than ticking in the
            // wrong phase.
            Assert.True(run.BeginAttack());
            // Fixed 1/30 s steps, capped at 30 * 120 = 3600 ticks (120 simulated seconds); the
            // loop stops as soon as the phase leaves Assault, so the run ends in whichever phase
            // the night produced.
            for (int i = 0; i < 30 * 120 && run.Phase == Phase.Assault; i++) run.Tick(1f / 30f);
        }

        private static void BreakGate(Run run)
        {
            // One plate left on an unarmed board; BrokenGateEndsTheRunWithTwoShards shows this
            // assault ends in Phase.Over.
            run.Plates = 1;
            Assault(run);
        }

        private static Run RestNight(Profile profile = null)
        {
            Run run = NewRun(profile);
            Arm(run);
            // Day 9 is cleared into day 10; the second assault, on day 10, is the night that leads
            // to the rest choice.
            run.Day = 9;
            Assault(run);
            Assert.Equal(10, run.Day);
            Assault(run);
            Assert.Equal(Phase.RestChoice, run.Phase);
            // Choosing rest here is what puts the run in Phase.Rest on day 11 for the seal and
            // free-swap tests.
            run.ChooseRest(true);
            return run;
        }

        private static int ChestsOnTopRow(Run run, int tier)
        {
            int count = 0;
            for (int c = 0; c < Run.Size; c++)
                if (run.Board[0, c].Kind == Kind.Chest && run.Board[0, c].Tier == tier) count++;
            return count;
        }

        [Fact]
        public void SwapMakingALineForgesATowerInTheSwappedCell()
        {
            Run run = LineReady();
            int moves = run.Moves;

            Assert.True(run.Swap(4, 2, 5, 2));

            // One move is spent; the line of Stone becomes a tier-1 Cannon at (5, 2), and the
            // other two cells in the line are no longer towers.
            Assert.Equal(moves - 1, run.Moves);
            Assert.Equal(Kind.Cannon, run.Board[5, 2].Kind);
            Assert.Equal(1, run.Board[5, 2].Tier);
            Assert.False(run.Board[5, 1].Tower);
            Assert.Equal(1, run.Forged);
            Assert.Equal(100, run.Score);
        }

        [Fact]
        public void SwapWithoutALineStillStands()
        {
            Run run = NewRun();
            Piece left = run.Board[0, 0], right = run.Board[0, 1];

            Assert.True(run.Swap(0, 0, 0, 1));

            // Assert.Same checks that the two Piece objects themselves traded places, so a swap
            // with no line stays on the board.
            Assert.Same(right, run.Board[0, 0]);
            Assert.Same(left, run.Board[0, 1]);
        }

        /// <summary>
        /// A diagonal pair, a pair whose second cell is past the board's edge, and a pair starting
        /// at row -1; none may spend a move.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 1, 1)]
        [InlineData(0, 5, 0, 6)]
        [InlineData(-1, 0, 0, 0)]
        public void SwapIsRefusedUnlessBothCellsAreNeighboursOnTheBoard(int r, int c, int nr, int nc)
        {
            Run run = NewRun();
            int moves = run.Moves;

            Assert.False(run.Swap(r, c, nr, nc));
            Assert.Equal(moves, run.Moves);
        }

        [Fact]
        public void SwapIsRefusedWithNoMoveLeft()
        {
            Run run = LineReady();
            // The swap would make a line, so the unchanged Timber at (5, 2) shows the refusal
            // happened before any swap.
            run.Moves = 0;

            Assert.False(run.Swap(4, 2, 5, 2));
            Assert.Equal(Kind.Timber, run.Board[5, 2].Kind);
        }

        [Fact]
        public void SwapIsRefusedDuringTheAssault()
        {
            Run run = LineReady();
            run.BeginAttack();

            Assert.False(run.Swap(4, 2, 5, 2));
            Assert.Equal(Kind.Timber, run.Board[5, 2].Kind);
        }

        [Fact]
        public void OpeningAChestGrantsMoves()
        {
            Run run = NewRun();
            run.Board[5, 0] = new Piece(Kind.Chest, 1);
            int moves = run.Moves;

            Assert.True(run.OpenChest(5, 0));

            // A tier-1 chest adds ChestMoves[0], so the array is indexed by tier minus one.
            Assert.Equal(moves + Rules.ChestMoves[0], run.Moves);
            Assert.NotEqual(Kind.Chest, run.Board[5, 0].Kind);
        }

        [Fact]
        public void DemolishingATowerPaysTwentyFiveCoins()
        {
            Run run = NewRun();
            run.Board[5, 0] = new Piece(Kind.Cannon);

            Assert.True(run.Demolish(5, 0));

            // The payout goes to Unbanked, not Profile.coins; QuitBanksTheRunOnce shows it
            // reaching coins only on Quit.
            Assert.Equal(25, run.Unbanked);
            Assert.False(run.Board[5, 0].Tower);
        }

        [Fact]
        public void BoughtChestDropsOntoTheTopRow()
        {
            Run run = NewRun();

            Assert.True(run.BuyChest(1));

            // Buying takes ChestPrice[0] from the Profile's coins and puts the chest straight on
            // the board, so stock[0] stays empty.
            Assert.Equal(320 - Rules.ChestPrice[0], run.Profile.coins);
            Assert.Equal(1, ChestsOnTopRow(run, 1));
            Assert.Equal(0, run.Profile.stock[0]);
        }

        [Fact]
        public void StoredChestArrivesOnTheTopRowNextNight()
        {
            Run run = NewRun();
            // stock[1] holds one tier-2 chest, which moves onto the top row when the next night
            // begins.
            run.Profile.stock[1] = 1;

            Assault(run);

            Assert.Equal(2, run.Day);
            Assert.Equal(1, ChestsOnTopRow(run, 2));
            Assert.Equal(0, run.Profile.stock[1]);
        }

        [Fact]
        public void SealIsMendedAndUpgradedOnARestNight()
        {
            Run run = RestNight(new Profile { coins = 1000 });
            // Repair(false) raises plates by two, from MaxPlates - 3 to MaxPlates - 1; the upgrade
            // then raises gateLevel to 2 without filling plates, and the two together cost 700
            // from Available.
            run.Plates = run.MaxPlates - 3;
            int coins = run.Available;

            Assert.True(run.Repair(false));
            Assert.Equal(run.MaxPlates - 1, run.Plates);
            Assert.True(run.UpgradeGate());

            Assert.Equal(2, run.Profile.gateLevel);
            // MaxPlates is read again after the upgrade, so this checks the plate count against
            // the new maximum.
            Assert.Equal(run.MaxPlates - 1, run.Plates);
            Assert.Equal(coins - 200 - 500, run.Available);
        }

        [Fact]
        public void SealWorkIsRefusedOutsideARestNight()
        {
            Run run = NewRun(new Profile { coins = 1000 });
            run.Plates = 1;

            Assert.False(run.Repair(false));
            Assert.False(run.UpgradeGate());
            // Neither call changes plates or coins outside a rest night.
            Assert.Equal(1, run.Plates);
            Assert.Equal(1000, run.Available);
        }

        [Fact]
        public void ClearedWaveStartsTheNextNight()
        {
            Run run = NewRun();
            Arm(run);
            bool cleared = false;
            // The event handler records that the wave was cleared; the run then moves to day 2 and
            // returns to Arrange.
            run.WaveCleared += () => cleared = true;

            Assault(run);

            Assert.True(cleared);
            Assert.Equal(2, run.Day);
            Assert.Equal(Phase.Arrange, run.Phase);
        }

        [Fact]
        public void BrokenGateEndsTheRunWithTwoShards()
        {
            Run run = NewRun();
            int shards = run.Profile.shards;

            BreakGate(run);

            Assert.Equal(Phase.Over, run.Phase);
            Assert.Equal(shards + 2, run.Profile.shards);
        }

        [Fact]
        public void BossNightLeadsToARestNightWithFreeSwaps()
        {
            Run run = RestNight();

            Assert.Equal(11, run.Day);
            Assert.Equal(Phase.Rest, run.Phase);
            // On a rest night swaps are free: with no moves left the swap still succeeds and Moves
            // stays 0.
            run.Moves = 0;
            Assert.True(run.Swap(5, 0, 5, 1));
            Assert.Equal(0, run.Moves);
        }

        /// <summary>
        /// A paid revive takes 300 of the 320 coins; an ad revive is free. Each case runs in its
        /// own Run, so each kind is limited separately.
        /// </summary>
        [Theory]
        [InlineData(false, 320 - 300)]
        [InlineData(true, 320)]
        public void EachReviveWorksOncePerRun(bool ad, int coins)
        {
            Run run = NewRun();
            BreakGate(run);

            Assert.True(run.Revive(ad));
            Assert.Equal(Phase.Arrange, run.Phase);
            Assert.Equal(run.MaxPlates, run.Plates);
            Assert.Equal(coins, run.Available);

            // A second broken gate cannot be revived again the same way, and the run stays Over.
            BreakGate(run);
            Assert.False(run.Revive(ad));
            Assert.Equal(Phase.Over, run.Phase);
        }

        [Fact]
        public void ReviveIsRefusedUnlessTheRunIsOver()
        {
            Run run = NewRun();

            Assert.False(run.Revive(true));
            Assert.False(run.Revive(false));
            Assert.Equal(320, run.Available);
        }

        [Fact]
        public void QuitBanksTheRunOnce()
        {
            Run run = LineReady();
            // The forged Cannon is demolished at once, leaving 25 coins unbanked and a positive
            // score.
            run.Swap(4, 2, 5, 2);
            run.Demolish(5, 2);
            int saves = 0;
            // The save counter is hooked only after setup, so it counts saves made by Quit alone.
            run.Profile.OnSave = () => saves++;

            run.Quit();
            // The second Quit must neither bank the 25 coins again nor save again.
            run.Quit();

            Assert.Equal(Phase.Closed, run.Phase);
            Assert.Equal(320 + 25, run.Profile.coins);
            Assert.Equal(1, run.Profile.bestNight);
            Assert.Equal(run.Score, run.Profile.score);
            Assert.True(run.Score > 0);
            Assert.Equal(1, saves);
        }

        /// <summary>
        /// workshop[3] sets how much the forecast shows: level 0 shows nothing, level 1 a side, 2
        /// MID, 3 a lane number. Day 8 forecasts night 10 in two nights, day 19 forecasts night 20
        /// tomorrow, and day 7 names nothing at level 3.
        /// </summary>
        [Theory]
        [InlineData(8, 1, "FIRE LORD  /  LEFT  /  IN 2 NIGHTS")]
        [InlineData(8, 2, "FIRE LORD  /  MID  /  IN 2 NIGHTS")]
        [InlineData(19, 3, "BROODMOTHER  /  LANE 6  /  TOMORROW")]
        [InlineData(9, 0, "")]
        [InlineData(7, 3, "")]
        public void ForecastNamesTheNextBossTwoNightsAhead(int day, int level, string expected)
        {
            Run run = NewRun();
            run.Profile.workshop[3] = level;
            run.Day = day;

            Assert.Equal(expected, run.Forecast);
        }

        [Fact]
        public void CannonAlternatesSidesAtAFoeOnItsOwnCell()
        {
            Run run = NewRun();
            run.Board[5, 0] = new Piece(Kind.Cannon);
            var sides = new List<bool>();
            run.Fired += (r, c, foe, tower) => sides.Add(tower.Reversed);
            run.BeginAttack();
            // One tick spawns the first foe, which is then pinned on the cannon's own cell with no
            // speed and enough HP to survive every shot.
            run.Tick(1f / 30f);
            Foe target = run.Enemies[0];
            target.Row = 5f;
            target.Col = 0f;
            target.Speed = 0f;
            target.Hp = 1000;

            // 75 ticks of 1/30 s is 2.5 simulated seconds, in which the cannon fires three times;
            // the handler records Reversed for each shot, and the sides alternate.
            for (int i = 0; i < 75; i++) run.Tick(1f / 30f);

            Assert.Equal(new[] { true, false, true }, sides);
        }
    }
}
