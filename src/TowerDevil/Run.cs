/*
 * Runs one game session: a 6×6 match-three board whose lines forge towers, and nightly enemy waves
 * that those towers shoot, with coin and shard bookkeeping kept against a Profile. Player actions
 * such as Swap, OpenChest, Demolish and BuyChest change Board and then call Resolve, which clears
 * lines, forges pieces, drops pieces with Gravity and posts a BoardFrame snapshot to BoardChanged
 * after each step. During Assault the caller drives Tick each frame: queued foes spawn, move
 * toward the gate, towers Fire, and the wave ends into StartNight or RestChoice. BoardInput turns
 * pointer presses and drags into TowerGame calls, using BoardLayout to map local points onto the
 * perspective-drawn cells. Foe holds each enemy's position, health and speed in board units.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TowerDevil
{
  /// <summary>
  /// Snapshot handed to BoardChanged listeners; its fields are set once in the constructor.
  /// </summary>
  public sealed class BoardFrame
  {
    public readonly Piece[,] Cells;
    // Cells of the lines that just cleared, for the merge flash; null the
    // rest of the time.
    public readonly System.Collections.Generic.List<Vector2Int> Flash;
    // The surviving cell of each clearing line with the ones it absorbed,
    // so the view can carry those on-screen pieces into the new tier.
    public readonly System.Collections.Generic.Dictionary<Vector2Int, Vector2Int>
      MergeTargets;
    // Which sound this frame plays.
    public readonly string Cue;

    public BoardFrame(Piece[,] cells, string cue,
      System.Collections.Generic.List<Vector2Int> flash = null,
      System.Collections.Generic.Dictionary<Vector2Int, Vector2Int> targets = null)
    {
      // Clone copies the array, so later writes to Run.Board don't change this frame, though the
      // Piece objects inside are shared with the board.
      Cells = (Piece[,])cells.Clone();
      Cue = cue;
      Flash = flash;
      MergeTargets = targets;
    }
  }

  public sealed class Run
  {
    /// <summary>
    /// The board is indexed Board[row, col]; every Vector2Int cell in this file uses x = column and
    /// y = row.
    /// </summary>
    public const int Size = 6;

    public readonly Profile Profile;
    public readonly Piece[,] Board = new Piece[Size, Size];
    private readonly System.Random random;

    public int Day;
    public int Moves;
    public int Plates;
    public int Score;
    public int Kills;
    public int Forged;
    public int Bosses;
    /// <summary>
    /// Coins earned this run but not yet moved into Profile.coins; Spend draws from here first and
    /// Bank empties it.
    /// </summary>
    public int Unbanked;
    public int Earned;        // coins credited this run, shown on the ledger
    public int EarnedShards;  // shards, for end-of-run feedback
    public bool UsedCoinRevive;
    public bool UsedAdRevive;
    public bool UsedTowerAd;
    public bool UsedRepairAd;
    public Phase Phase { get; private set; }
    /// <summary>
    /// Gate level 1 gives 5 plates and each level adds 2, so the level cap of 8 in UpgradeGate
    /// gives 19.
    /// </summary>
    public int MaxPlates => 5 + (Profile.gateLevel - 1) * 2;
    public int Available => Profile.coins + Unbanked;
    public bool CanArrange => Phase == Phase.Arrange || Phase == Phase.Rest;
    public bool CanWatchRepairAd =>
      (CanArrange || Phase == Phase.Assault) && Plates > 0 && Plates < MaxPlates
      && !UsedRepairAd;

    /// <summary>
    /// The banked* values are the totals Bank has already added to Profile, so each Bank adds only
    /// the difference; lastPaidDay and shardHalves pay half a shard per newly reached day.
    /// </summary>
    private int bankedScore, bankedKills, bankedForged, lastPaidDay, shardHalves;
    /// <summary>
    /// Credit works in tenths of a coin; this keeps the remainder below 10 between credits.
    /// </summary>
    private int coinTenths;
    private bool deathBonusPaid;
    public event System.Action<BoardFrame> BoardChanged;
    /// <summary>
    /// Foes built for the night but not yet spawned; Tick releases one per 0.5 s.
    /// </summary>
    private readonly System.Collections.Generic.Queue<Foe> arrivals =
      new System.Collections.Generic.Queue<Foe>();
    /// <summary>
    /// Scratch list refilled by each Fire call.
    /// </summary>
    private readonly System.Collections.Generic.List<Foe> targets =
      new System.Collections.Generic.List<Foe>();
    public readonly System.Collections.Generic.List<Foe> Enemies =
      new System.Collections.Generic.List<Foe>();
    /// <summary>
    /// elapsed is assault time this night, nextSpawn the time of the next release, and emptyTime
    /// how long the field has stayed empty before the wave ends.
    /// </summary>
    private float elapsed, nextSpawn, emptyTime;

    public Run(Profile profile, int seed)
    {
      Profile = profile;
      random = new System.Random(seed);
      Plates = MaxPlates;
      // The do/while rerolls a cell while it would complete three in a row with the two cells to
      // its left or the two above it; only those neighbours are filled yet, so the first board
      // starts without lines.
      for (int row = 0; row < Size; row++)
        for (int col = 0; col < Size; col++)
          do
            Board[row, col] = Material();
          while ((col >= 2 && Same(Board[row, col - 1], Board[row, col])
              && Same(Board[row, col - 2], Board[row, col]))
            || (row >= 2 && Same(Board[row - 1, col], Board[row, col])
              && Same(Board[row - 2, col], Board[row, col])));
      // The second workshop upgrade starts the run with this many towers standing.
      for (int i = 0; i < profile.workshop[1]; i++) PlaceTower(2, 5);
      // The board is already full, so StartNight's Gravity changes nothing here; it builds day 1's
      // wave and drops any stocked chests.
      StartNight(1, false);
    }

    private Piece Material()
    {
      // The roll is over 95 values: Stone 24, Timber 24, Crystal 19, Ice 19, Gold 9.
      int roll = random.Next(95);
      Kind kind = roll < 24 ? Kind.Stone : roll < 48 ? Kind.Timber
        : roll < 67 ? Kind.Crystal : roll < 86 ? Kind.Ice : Kind.Gold;
      return new Piece(kind, 1);
    }

    /// <summary>
    /// Null never matches, so empty cells break lines; the first piece must be Matchable and kind
    /// and tier must both agree.
    /// </summary>
    private static bool Same(Piece a, Piece b)
    {
      return a != null && b != null && a.Matchable && a.Kind == b.Kind && a.Tier == b.Tier;
    }

    public static bool Inside(int r, int c) { return r >= 0 && r < Size && c >= 0 && c < Size; }

    private void Frame(string cue, System.Collections.Generic.List<Vector2Int> cells = null)
    {
      if (BoardChanged != null) BoardChanged(new BoardFrame(Board, cue, cells));
    }

    /// <summary>
    /// Scans each row (vertical 0) and then each column for maximal runs of three or more matching
    /// pieces. Setting start = end - 1 lets the loop increment jump past a run, so each run is
    /// reported once; a cell in both a row run and a column run appears in two lists.
    /// </summary>
    private System.Collections.Generic.List<System.Collections.Generic.List<Vector2Int>> Lines()
    {
      var result = new System.Collections.Generic.List<System.Collections.Generic.List<Vector2Int>>();
      for (int vertical = 0; vertical < 2; vertical++)
        for (int index = 0; index < Size; index++)
          for (int start = 0; start < Size; start++)
          {
            Piece head = vertical == 0 ? Board[index, start] : Board[start, index];
            int end = start + 1;
            while (end < Size && Same(head, vertical == 0 ? Board[index, end] : Board[end, index])) end++;
            if (end - start >= 3)
            {
              var line = new System.Collections.Generic.List<Vector2Int>();
              for (int point = start; point < end; point++)
                line.Add(vertical == 0
                  ? new Vector2Int(point, index) : new Vector2Int(index, point));
              result.Add(line);
            }
            start = end - 1;
          }
      return result;
    }

    /// <summary>
    /// Repeats clear, forge and fall until no lines remain, at most 16 passes. origin only steers
    /// the first pass; later cascades centre on each line's middle cell.
    /// </summary>
    private void Resolve(Vector2Int? origin)
    {
      for (int pass = 0; pass < 16; pass++)
      {
        var groups = Lines();
        if (groups.Count == 0) break;
        var cleared = new System.Collections.Generic.HashSet<Vector2Int>();
        var upgrades = new System.Collections.Generic.Dictionary<Vector2Int, Piece>();
        var mergeTargets = BoardChanged != null
          ? new System.Collections.Generic.Dictionary<Vector2Int, Vector2Int>()
          : null;
        foreach (var group in groups)
        {
          // The kept cell is the line's cell nearest the anchor by Manhattan distance, skipping
          // cells already kept by an earlier line in this pass.
          Vector2Int anchor = origin ?? group[group.Count / 2];
          Vector2Int keep = group[0];
          int best = int.MaxValue;
          foreach (var cell in group)
          {
            cleared.Add(cell);
            int distance = Math.Abs(cell.x - anchor.x) + Math.Abs(cell.y - anchor.y);
            if (!upgrades.ContainsKey(cell) && distance < best) { best = distance; keep = cell; }
          }
          Piece source = Board[keep.y, keep.x];
          // Gold becomes a tier-1 Chest, a Chest or tower rises one tier of its kind, and other
          // material becomes the kind at the same offset from Cannon as it has from Stone, e.g.
          // Timber to Ballista, Ice to Frost.
          Piece result = source.Kind == Kind.Gold ? new Piece(Kind.Chest, 1)
            : source.Kind == Kind.Chest || source.Tower ? new Piece(source.Kind, source.Tier + 1)
            : new Piece(source.Kind + (Kind.Cannon - Kind.Stone), 1);
          upgrades[keep] = result;
          // Maps each cleared cell to its line's kept cell; a cell shared by two lines keeps its
          // first mapping unless it is the later line's kept cell.
          if (mergeTargets != null)
            foreach (var cell in group)
              if (cell == keep || !mergeTargets.ContainsKey(cell)) mergeTargets[cell] = keep;

          // Worked: a five-long Stone line has extra 2, giving two moves outside a rest night and
          // 40 + 60 + 50 = 150 score; a tower line scores 70 at any length.
          int extra = group.Count - 3;
          if (Phase != Phase.Rest) Moves += extra;
          Score += 40 + (source.Tower ? 30 : 60 + 25 * extra);
          if (result.Tower) Forged++;
        }
        // Sent before the cells are emptied so the view still sees the pieces about to vanish.
        if (BoardChanged != null)
          BoardChanged(new BoardFrame(Board, "merge", new System.Collections.Generic.List<Vector2Int>(cleared), mergeTargets));
        // Clearing comes before placing upgrades because each kept cell is also in cleared.
        foreach (var cell in cleared) Board[cell.y, cell.x] = null;
        foreach (var cell in upgrades) Board[cell.Key.y, cell.Key.x] = cell.Value;
        Frame("forge");
        // On a rest night nothing refills, leaving gaps at the top of columns.
        Gravity(Phase != Phase.Rest);
        Frame("fall");
        origin = null;
      }
    }

    /// <summary>
    /// Per column, copies pieces down so they sit packed against row Size - 1, then fills the rows
    /// left above with fresh material or null.
    /// </summary>
    private void Gravity(bool refill)
    {
      for (int column = 0; column < Size; column++)
      {
        int destination = Size - 1;
        for (int row = Size - 1; row >= 0; row--)
          if (Board[row, column] != null) Board[destination--, column] = Board[row, column];
        while (destination >= 0) Board[destination--, column] = refill ? Material() : null;
      }
    }

    // Swaps two neighbouring pieces for one move (free on a rest night). A swap that makes no line
    // still stands.
    public bool Swap(int r, int c, int nr, int nc)
    {
      // Only orthogonal neighbours that both hold a piece may swap, and outside a rest night a
      // move must be left.
      if (!CanArrange || !Inside(r, c) || !Inside(nr, nc)
        || Math.Abs(r - nr) + Math.Abs(c - nc) != 1 || Board[r, c] == null || Board[nr, nc] == null
        || (Phase != Phase.Rest && Moves <= 0)) return false;
      if (Phase != Phase.Rest) Moves--;
      Piece moved = Board[r, c];
      Board[r, c] = Board[nr, nc];
      Board[nr, nc] = moved;
      Frame("swap");
      // The origin is where the dragged piece landed, so a line it completes forges at that cell.
      Resolve(new Vector2Int(nc, nr));
      return true;
    }

    public bool OpenChest(int r, int c)
    {
      if (!CanArrange || !Inside(r, c) || Board[r, c]?.Kind != Kind.Chest) return false;
      // Chest tier indexes Rules.ChestMoves: tier 1 adds 2 moves, tier 4 adds 80; on a rest night
      // opening only scores.
      if (Phase != Phase.Rest) Moves += Rules.ChestMoves[Board[r, c].Tier - 1];
      Board[r, c] = null;
      Score += 25;
      // Gravity runs before Resolve so the gap closes and any line that forms is cleared.
      Gravity(Phase != Phase.Rest);
      Frame("chest");
      Resolve(null);
      return true;
    }

    public bool Demolish(int r, int c)
    {
      if (!CanArrange || !Inside(r, c) || Board[r, c]?.Tower != true) return false;
      Board[r, c] = null;
      // Credit takes tenths, so a demolished tower is worth 25 coins.
      Credit(250);
      Gravity(Phase != Phase.Rest); Frame("fall");
      Resolve(null);
      return true;
    }

    // Turn one random piece within rows [firstRow, endRow) into a tier-1
    // tower; towers and chests already standing are never replaced.
    private bool PlaceTower(int firstRow, int endRow)
    {
      var free = new System.Collections.Generic.List<Vector2Int>();
      for (int row = firstRow; row < endRow; row++)
        for (int col = 0; col < Size; col++)
          if (Board[row, col] != null && !Board[row, col].Tower
            && Board[row, col].Kind != Kind.Chest)
            free.Add(new Vector2Int(col, row));
      if (free.Count == 0) return false;
      Vector2Int pick = free[random.Next(free.Count)];
      // Kind.Cannon plus 0 to 3 gives Cannon, Ballista, Arrow or Frost with equal odds.
      Board[pick.y, pick.x] = new Piece(Kind.Cannon + random.Next(4), 1);
      return true;
    }

    public bool AdTower()
    {
      // Rows 1 to Size - 1 only, so this never puts a tower in the top row.
      if (!CanArrange || UsedTowerAd || !PlaceTower(1, Size)) return false;
      UsedTowerAd = true;
      Frame("forge");
      return true;
    }

    public bool BuyChest(int tier)
    {
      // The tier is range-checked before the price tables are indexed. The chest goes into
      // Profile.stock and lands at once if the top row has room, else it waits for a later
      // StartNight.
      if (!CanArrange || tier < 1 || tier > 4
        || !Spend(Rules.ChestPrice[tier - 1], Rules.ChestNames[tier - 1])) return false;
      Profile.stock[tier - 1]++;
      DeliverStock();
      Profile.Save();
      Frame("chest");
      return true;
    }

    // Drop stocked chests onto the top row. Each goes into its own column
    // holding a plain piece, so a drop never lands on a tower or a chest.
    private void DeliverStock()
    {
      var open = new System.Collections.Generic.List<int>();
      for (int col = 0; col < Size; col++)
        if (Board[0, col] != null && !Board[0, col].Tower
          && Board[0, col].Kind != Kind.Chest) open.Add(col);
      // Lower tiers are placed first, so when open columns run out the higher tiers stay in stock.
      for (int tier = 1; tier <= 4; tier++)
        while (Profile.stock[tier - 1] > 0 && open.Count > 0)
        {
          int i = random.Next(open.Count);
          Board[0, open[i]] = new Piece(Kind.Chest, tier);
          open.RemoveAt(i);
          Profile.stock[tier - 1]--;
        }
    }

    /// <summary>
    /// Example: price 120 with Unbanked 50 and 200 coins leaves Unbanked 0 and coins 130; the
    /// record always shows the full price.
    /// </summary>
    private bool Spend(int price, string reason)
    {
      if (Available < price) return false;
      int banked = Math.Min(Unbanked, price);
      Unbanked -= banked;
      Profile.coins -= price - banked;
      Profile.Record(-price, reason);
      return true;
    }

    /// <summary>
    /// Example: a regular kill after day 10 credits 24 tenths, adding 2 coins and carrying 4; a
    /// second brings the carry to 28, adding 2 more and keeping 8.
    /// </summary>
    private void Credit(int tenths)
    {
      coinTenths += tenths;
      int whole = coinTenths / 10;
      Unbanked += whole;
      Earned += whole;
      coinTenths %= 10;
    }

    /// <summary>
    /// The ad path works in Arrange, Rest or Assault once per run; the paid path costs 200 and
    /// needs a rest night. Both add 2 plates, capped at MaxPlates.
    /// </summary>
    public bool Repair(bool ad)
    {
      if (ad)
      {
        if (!CanWatchRepairAd) return false;
        UsedRepairAd = true;
      }
      else if (Phase != Phase.Rest || Plates >= MaxPlates || !Spend(200, "Mend seal")) return false;
      Plates = Math.Min(MaxPlates, Plates + 2);
      Profile.Save();
      return true;
    }

    /// <summary>
    /// Price rises 250 per level: level 1 to 2 costs 500, 7 to 8 costs 2000. MaxPlates rises by 2
    /// with the level, and 2 plates are added at once.
    /// </summary>
    public bool UpgradeGate()
    {
      if (Phase != Phase.Rest || Profile.gateLevel >= 8
        || !Spend(500 + 250 * (Profile.gateLevel - 1), "Seal upgrade")) return false;
      Profile.gateLevel++;
      Plates += 2;
      Profile.Save();
      return true;
    }

    /// <summary>
    /// Because Unbanked is zeroed and the banked totals are updated, a later Bank after a revive
    /// and quit adds only what was gained since.
    /// </summary>
    private void Bank()
    {
      Profile.bestNight = Math.Max(Profile.bestNight, Day);
      Profile.coins += Unbanked;
      if (Unbanked > 0) Profile.Record(Unbanked, "Night " + Day + " earnings");
      Unbanked = 0;
      int gained = Score - bankedScore;
      Profile.score += gained;
      GameCenterStanding standing = Profile.CurrentStanding;
      if (standing != null)
      {
        standing.bestNight = Math.Max(standing.bestNight, Day);
        standing.totalScore += gained;
      }
      bankedScore = Score;
      Profile.kills += Kills - bankedKills;
      bankedKills = Kills;
      Profile.forged += Forged - bankedForged;
      bankedForged = Forged;
      Profile.Save();
    }

    public void Quit()
    {
      // Closed is final, so a second Quit changes nothing.
      if (Phase == Phase.Closed) return;
      Phase = Phase.Closed;
      Bank();
    }

    private void Defeat()
    {
      Phase = Phase.Over;
      // The two-shard defeat bonus is paid once per run, even after a revive and a second defeat.
      if (!deathBonusPaid)
      {
        Profile.shards += 2;
        EarnedShards += 2;
        deathBonusPaid = true;
      }
      Bank();
    }

    public bool Revive(bool ad)
    {
      // Each revive kind works once per run; the coin revive costs 300.
      if (Phase != Phase.Over
        || (ad ? UsedAdRevive : (UsedCoinRevive || !Spend(300, "Revive")))) return false;
      if (ad) UsedAdRevive = true;
      else UsedCoinRevive = true;
      Plates = MaxPlates;
      // Restarts the same day in Arrange. Shards are not paid again because the day is not past
      // lastPaidDay.
      StartNight(Day, false);
      return true;
    }

    /// <summary>
    /// Grows when a boss splits, so it counts every foe of the night.
    /// </summary>
    public int WaveTotal { get; private set; }
    /// <summary>
    /// Foes still queued plus those on the field; the wave ends after this stays zero.
    /// </summary>
    public int Remaining => arrivals.Count + Enemies.Count;

    public event System.Action<int, int, Foe, Piece> Fired;
    public event System.Action<int, int, Foe, Kind, int> Hit;
    public event System.Action GateHit;
    public event System.Action WaveCleared;
    public event System.Action<Foe> StruckGate;

    /// <summary>
    /// Set on each shot to the nearest target, or for cannon and ballista sweeps to the farthest
    /// target along the sweep.
    /// </summary>
    internal Foe ShotEnd { get; private set; }

    /// <summary>
    /// Empty unless the fourth workshop upgrade is owned and the day ends in 8 or 9. Example: day
    /// 18 gives boss day 20, Rules.BossLane(20) = 5, so level 1 and level 2 read RIGHT and level 3
    /// LANE 6, named BROODMOTHER since 20 is a multiple of 20.
    /// </summary>
    public string Forecast
    {
      get
      {
        int phase = Day % 10;
        int level = Profile.workshop[3];
        if (level == 0 || (phase != 8 && phase != 9)) return "";
        int bossDay = Day + 10 - phase;
        int lane = Rules.BossLane(bossDay);
        string side = level == 3 ? "LANE " + (lane + 1)
          : level == 2 ? (lane < 2 ? "LEFT" : lane < 4 ? "MID" : "RIGHT")
          : lane < 3 ? "LEFT" : "RIGHT";
        return (bossDay % 20 == 0 ? "BROODMOTHER" : "FIRE LORD") + "  /  " + side
          + "  /  " + (phase == 9 ? "TOMORROW" : "IN 2 NIGHTS");
      }
    }

    /// <summary>
    /// Resets moves to 5 plus the first workshop level, empties the field and rebuilds the wave
    /// queue. Each day past lastPaidDay adds half a shard: day 1 leaves one half pending and day 2
    /// pays 1 shard; replaying a day after Revive pays nothing.
    /// </summary>
    internal void StartNight(int day, bool rest)
    {
      Day = day;
      Phase = rest ? Phase.Rest : Phase.Arrange;
      Moves = 5 + Profile.workshop[0];
      Enemies.Clear();
      arrivals.Clear();
      elapsed = emptyTime = 0f;
      if (day > lastPaidDay)
      {
        shardHalves += day - lastPaidDay;
        lastPaidDay = day;
        int whole = shardHalves / 2;
        Profile.shards += whole;
        EarnedShards += whole;
        shardHalves %= 2;
      }
      WaveTotal = Rules.WaveSize(day);
      // A boss night delays its lone spawn by half a second; other nights release the first foe on
      // the first Tick.
      nextSpawn = day % 10 == 0 ? 0.5f : 0f;
      for (int i = 0; i < WaveTotal; i++)
      {
        Breed breed = Breed.Imp;
        int lane;
        if (day % 10 == 0)
        {
          breed = day % 20 == 0 ? Breed.Broodmother : Breed.FireLord;
          lane = Rules.BossLane(day);
        }
        else
        {
          // On day 4, for example, roll above 0.78 gives Brute (22%), above 0.6 Succubus (18%),
          // and the rest Imp; Armor needs day 5.
          double roll = random.NextDouble();
          if (day >= 5 && roll > 0.93) breed = Breed.Armor;
          else if (day >= 2 && roll > 0.78) breed = Breed.Brute;
          else if (day >= 3 && roll > 0.6) breed = Breed.Succubus;
          lane = random.Next(Size);
        }
        // Every foe enters at Row 9.6 with its column equal to its lane and health scaled by
        // Rules.HealthScale for the day.
        arrivals.Enqueue(new Foe(breed, lane, 9.6f, Rules.HealthScale(day)));
      }
      // A rest night leaves the board's gaps unfilled and holds back stocked chests.
      if (!rest)
      {
        Gravity(true);
        DeliverStock();
      }
      Profile.Save();
    }

    public void ChooseRest(bool rest)
    {
      // Only acts after a tenth-day wave, starting the next day as either a rest night or a normal
      // one.
      if (Phase == Phase.RestChoice) StartNight(Day + 1, rest);
    }

    public bool BeginAttack()
    {
      if (!CanArrange) return false;
      Phase = Phase.Assault;
      return true;
    }

    public void Tick(float dt)
    {
      if (Phase != Phase.Assault || dt <= 0f) return;
      elapsed += dt;
      // Releases every foe whose spawn time has passed, so one long frame can release several.
      while (arrivals.Count > 0 && nextSpawn <= elapsed)
      {
        Enemies.Add(arrivals.Dequeue());
        nextSpawn += 0.5f;
      }
      foreach (Foe foe in Enemies)
      {
        if (!foe.Boss) Drift(foe, dt);
        // Row falls at Speed × 1.15 per second, halved while Slow is above zero; an Imp at 1.05
        // covers about 1.21 rows per second.
        foe.Row -= foe.Speed * (foe.Slow > 0f ? 0.5f : 1f) * dt * 1.15f;
        foe.Slow = Mathf.Max(0f, foe.Slow - dt);
        // Written as a negation so a NaN row also counts as reaching the gate. A regular foe costs
        // one plate and a boss all of them; Hp 0 lets RemoveAll drop it.
        if (!(foe.Row > -0.55f))
        {
          foe.Hp = 0;
          Plates = foe.Boss ? 0 : Math.Max(0, Plates - 1);
          StruckGate?.Invoke(foe);
          GateHit?.Invoke();
          if (Plates == 0)
          {
            Defeat();
            // Returning skips tower fire and the wave-end check for this frame.
            return;
          }
        }
      }
      for (int row = 0; row < Size; row++)
        for (int col = 0; col < Size; col++)
        {
          Piece piece = Board[row, col];
          if (piece == null || !piece.Tower) continue;
          // Fire only resets the cooldown on a shot, so a tower with nothing in reach stays ready
          // and fires as soon as a foe arrives.
          piece.Cooldown -= dt;
          if (piece.Cooldown <= 0f) Fire(row, col, piece);
        }
      Enemies.RemoveAll(Dead);
      if (Remaining > 0)
      {
        emptyTime = 0f;
        return;
      }
      emptyTime += dt;
      // A queued or live foe resets the timer, so the wave ends only after 0.55 s of empty field.
      // Clearing scores 40 + 15 per day; a tenth day stops at RestChoice.
      if (emptyTime < 0.55f) return;
      Score += 40 + Day * 15;
      if (Day % 10 == 0) Phase = Phase.RestChoice;
      else StartNight(Day + 1, false);
      // Listeners see the state after the next night has started or RestChoice is set.
      WaveCleared?.Invoke();
    }

    private static bool Dead(Foe f)
    {
      return f.Hp <= 0;
    }

    // Foes edge sideways toward the nearest tower a little ahead of them.
    private void Drift(Foe f, float dt)
    {
      float best = float.MaxValue;
      float goal = f.Col;
      // Searches rows from Row - 2.2 up to Row + 0.35 and towers within two columns. Lower rows
      // score better: at Col 2, Row 4, a tower at row 2, col 3 scores 1 - 1.1 = -0.1 and beats one
      // at row 4, col 2 scoring 0.
      int first = Mathf.Max(0, Mathf.CeilToInt(f.Row - 2.2f));
      int last = Mathf.Min(Size - 1, Mathf.FloorToInt(f.Row + 0.35f));
      for (int row = first; row <= last; row++)
        for (int col = 0; col < Size; col++)
        {
          if (Board[row, col]?.Tower != true || Mathf.Abs(col - f.Col) > 2f) continue;
          float score = Mathf.Abs(col - f.Col) + (row - f.Row) * 0.55f;
          if (score < best)
          {
            best = score;
            goal = col;
          }
        }
      // Sideways movement is at most 0.9 columns per second.
      f.Col = Mathf.MoveTowards(f.Col, goal, 0.9f * dt);
    }

    /// <summary>
    /// Collects live foes in reach and the nearest one, returning without resetting the cooldown if
    /// none. Reach: Cannon its row, Ballista its lane including the runway, Arrow the 3×3 block
    /// around it, Frost its own cell.
    /// </summary>
    internal void Fire(int r, int c, Piece tower)
    {
      targets.Clear();
      Foe nearest = null;
      float best = float.MaxValue;
      foreach (Foe foe in Enemies)
      {
        if (foe.Hp <= 0) continue;
        bool inRange;
        switch (tower.Kind)
        {
          case Kind.Cannon:
            inRange = foe.CellRow == r;
            break;
          case Kind.Ballista:
            inRange = foe.Lane == c && (foe.CellRow >= 0 || foe.OnRunway);
            break;
          case Kind.Arrow:
            inRange = foe.CellRow >= 0 && Mathf.Abs(foe.CellRow - r) <= 1
              && Mathf.Abs(foe.Lane - c) <= 1;
            break;
          default:
            inRange = foe.CellRow == r && foe.Lane == c;
            break;
        }
        if (!inRange) continue;
        targets.Add(foe);
        float dx = foe.Col - c;
        float dy = foe.Row - r;
        // Nearest means column distance for a cannon, row distance for a ballista and squared
        // distance otherwise; on a tie a cannon takes the foe at higher column, a ballista the foe
        // at lower row.
        float distance = tower.Kind == Kind.Cannon ? Mathf.Abs(dx)
          : tower.Kind == Kind.Ballista ? Mathf.Abs(dy) : dx * dx + dy * dy;
        bool preferred = distance == best
          && ((tower.Kind == Kind.Cannon && dx > 0f) || (tower.Kind == Kind.Ballista && dy < 0f));
        if (distance < best || preferred)
        {
          best = distance;
          nearest = foe;
        }
      }
      if (nearest == null) return;
      // The four tower kinds follow Cannon in the enum, giving indices 0 to 3 into Rules.Cooldown
      // and Rules.Damage.
      int index = tower.Kind - Kind.Cannon;
      tower.Cooldown = Rules.Cooldown[index];
      ShotEnd = nearest;
      if (tower.Kind == Kind.Cannon || tower.Kind == Kind.Ballista)
      {
        // Cannons sweep their row and ballistae their lane, one way only:
        // toward the closest foe, or on alternating sides if all stand on the tower.
        bool horizontal = tower.Kind == Kind.Cannon;
        float direction = 0f;
        float closest = float.MaxValue;
        foreach (Foe foe in targets)
        {
          float offset = horizontal ? foe.Col - c : foe.Row - r;
          if (offset == 0f) continue;
          float reach = Mathf.Abs(offset);
          if (reach < closest || (reach == closest && (horizontal ? offset > 0f : offset < 0f)))
          {
            direction = Mathf.Sign(offset);
            closest = reach;
          }
        }
        // With every target standing exactly on the tower, a cannon alternates sides using
        // Reversed, and a ballista sweeps toward +1.
        if (direction == 0f) direction = horizontal ? (tower.Reversed ? -1f : 1f) : 1f;
        // After a +1 sweep Reversed is true, so the next all-on-tower cannon shot goes -1 and sets
        // it false again.
        tower.Reversed = direction > 0f;
        float farthest = 0f;
        foreach (Foe foe in targets)
        {
          float along = (horizontal ? foe.Col - c : foe.Row - r) * direction;
          // With >= the last of several equally far foes becomes ShotEnd, and a foe on the tower
          // counts at 0.
          if (along >= farthest)
          {
            farthest = along;
            ShotEnd = foe;
          }
        }
        Fired?.Invoke(r, c, nearest, tower);
        // Targets on the tower or in the sweep direction are damaged; those behind it are spared.
        foreach (Foe foe in targets)
          if ((horizontal ? foe.Col - c : foe.Row - r) * direction >= 0f)
            Damage(r, c, tower, index, foe);
      }
      else
      {
        Fired?.Invoke(r, c, nearest, tower);
        // An arrow hits only the nearest foe; frost deals no damage but slows each foe on its cell
        // for one second, reported through Hit with amount 0.
        if (tower.Kind == Kind.Arrow)
        {
          Damage(r, c, tower, index, nearest);
          return;
        }
        foreach (Foe foe in targets)
        {
          foe.Slow = 1f;
          Hit?.Invoke(r, c, foe, tower.Kind, 0);
        }
      }
    }

    private void Damage(int r, int c, Piece tower, int index, Foe f)
    {
      // Example: a tier-1 cannon (24) with the third workshop upgrade at 2 deals round(24 × 1.16)
      // = 28, or round(24 × 1.16 × 0.7) = 19 against Armor; never below 1.
      int amount = Math.Max(1, Mathf.RoundToInt(Rules.Damage[index, tower.Tier - 1]
        * (1f + 0.08f * Profile.workshop[2]) * (f.Breed == Breed.Armor ? 0.7f : 1f)));
      f.Hp -= amount;
      Hit?.Invoke(r, c, f, tower.Kind, amount);
      if (f.Hp > 0) return;
      Kills++;
      Score += f.Boss ? 500 : 18;
      // In tenths: a regular kill pays 4 coins through day 10 and 2.4 after; a boss pays 120 or
      // 72.
      Credit((f.Boss ? 120 : 4) * (Day > 10 ? 6 : 10));
      if (!f.Boss) return;
      Bosses++;
      Profile.shards += 5;
      EarnedShards += 5;
      Profile.Save();
      // A fallen boss bursts into eight faster minions around where it fell.
      for (int i = 0; i < 8; i++)
      {
        // Lane offsets for i = 0..7 are 0, +1, 0, +1, -1, 0, -1, 0, clamped to the board; rows
        // spread from Row - 0.49 to Row + 0.49, clamped to -0.05..8.4; i = 0, 3 and 6 become
        // Succubi, the rest Imps.
        int lane = Mathf.Clamp(f.Lane + i % 2 - (i > 3 ? 1 : 0), 0, Size - 1);
        Foe minion = new Foe(i % 3 == 0 ? Breed.Succubus : Breed.Imp, lane,
          Mathf.Clamp(f.Row + (i - 3.5f) * 0.14f, -0.05f, 8.4f), Rules.HealthScale(Day) * 0.85f);
        minion.Speed *= 1.18f;
        Enemies.Add(minion);
      }
      WaveTotal += 8;
    }
  }

  /// <summary>
  /// Tracks one pointer at a time: pointer holds its id, or int.MinValue when idle. A press on a
  /// cell holds that piece; dragging past 22% of the row's cell size swaps along the dominant axis,
  /// and a shorter release is a tap.
  /// </summary>
  public sealed class BoardInput : MonoBehaviour, IPointerDownHandler, IPointerUpHandler,
    IDragHandler, ICanvasRaycastFilter
  {
    public TowerGame Game;
    private int row;
    private int col;
    private Vector2 start;
    private int pointer = int.MinValue;

    public void OnPointerDown(PointerEventData e)
    {
      if (pointer != int.MinValue || !Game.CanUseBoard) return;
      if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
        (RectTransform)transform, e.position, e.pressEventCamera, out start)) return;
      if (BoardLayout.TryCell(start, out row, out col))
      {
        pointer = e.pointerId;
        Game.HoldPiece(row, col);
      }
    }

    /// <summary>
    /// Raycasts only hit points over a cell, so presses elsewhere pass to whatever lies behind.
    /// </summary>
    public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
      Vector2 local;
      int cellRow, cellCol;
      return RectTransformUtility.ScreenPointToLocalPointInRectangle(
          (RectTransform)transform, screenPoint, eventCamera, out local)
        && BoardLayout.TryCell(local, out cellRow, out cellCol);
    }

    public void OnDrag(PointerEventData e)
    {
      if (pointer != e.pointerId) return;
      Vector2 local;
      RectTransformUtility.ScreenPointToLocalPointInRectangle(
        (RectTransform)transform, e.position, e.pressEventCamera, out local);
      Vector2 delta = local - start;
      Game.DragPiece(delta);
      // The threshold uses the pressed cell's row width, so front rows need a slightly longer
      // drag.
      if (delta.magnitude < BoardLayout.Size(row) * 0.22f) return;
      pointer = int.MinValue;
      Game.ReleasePiece();
      int rowStep = 0;
      int colStep = 0;
      // Local y grows upward while rows grow downward, so an upward drag targets row - 1; equal
      // axes count as vertical.
      if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) colStep = delta.x > 0f ? 1 : -1;
      else rowStep = delta.y > 0f ? -1 : 1;
      Game.TrySwap(row, col, row + rowStep, col + colStep);
    }

    public void OnPointerUp(PointerEventData e)
    {
      if (pointer != e.pointerId) return;
      Vector2 local;
      RectTransformUtility.ScreenPointToLocalPointInRectangle(
        (RectTransform)transform, e.position, e.pressEventCamera, out local);
      // A release past the threshold with no drag event yet still performs the swap.
      if ((local - start).magnitude >= BoardLayout.Size(row) * 0.22f)
      {
        OnDrag(e);
        return;
      }
      pointer = int.MinValue;
      Game.ReleasePiece();
      Game.TapCell(row, col);
    }

    private void OnDisable()
    {
      // Game is a Unity object, so this check also skips a destroyed TowerGame.
      if (pointer != int.MinValue && Game) Game.ReleasePiece();
      pointer = int.MinValue;
    }
  }

  // The board is drawn in perspective: rows grow wider and deeper toward the front.
  internal static class BoardLayout
  {
    /// <summary>
    /// Units are the board's local space: x from its left edge, y negative going down from the top.
    /// </summary>
    internal const float Width = 750f;
    internal const float FrontCell = 116f;
    private const int Count = 6;
    private const float BackCell = 107f;
    private const float BackDepth = 91f;
    private const float FrontDepth = 98f;
    private const float DepthStep = 1.4f;

    /// <summary>
    /// Interpolates from 107 at row 0 to 116 at row 5; Mathf.Lerp clamps, so rows beyond keep the
    /// end widths.
    /// </summary>
    internal static float Size(float row)
    {
      return Mathf.Lerp(BackCell, FrontCell, row / 5f);
    }

    internal static float Depth(int row)
    {
      return BackDepth + DepthStep * row;
    }

    /// <summary>
    /// Sum of the depths of the rows above: Top(2) = 91 + 92.4 = 183.4, and Height = Top(6) = 567.
    /// </summary>
    internal static float Top(int row)
    {
      return row * BackDepth + DepthStep * row * (row - 1) * 0.5f;
    }

    internal static float Height => Top(Count);

    internal static Vector2 Center(float row, float col)
    {
      // Fractional rows use the nearest row's band, clamped, so rows off the board extend the
      // first or last band. Row 2, col 0 gives down = 183.4 + 0.5 × 93.8 = 230.3 and x = 375 - 2.5
      // × 110.6 = 98.5.
      int cell = Mathf.Clamp(Mathf.FloorToInt(row + 0.5f), 0, Count - 1);
      float down = Top(cell) + (row - cell + 0.5f) * Depth(cell);
      return new Vector2(Width / 2f + (col - 2.5f) * Size(row), -down);
    }

    /// <summary>
    /// Finds the band containing the point, then the column from that row's width centred on x =
    /// 375, so x = 375 gives column 3. Returns false above, below or beside the board, leaving col
    /// -1 when no band matched.
    /// </summary>
    internal static bool TryCell(Vector2 point, out int row, out int col)
    {
      col = -1;
      float down = -point.y;
      for (row = 0; row < Count; row++)
      {
        if (down < Top(row) || down >= Top(row + 1)) continue;
        float size = Size(row);
        col = Mathf.FloorToInt((point.x - Width / 2f) / size + 3f);
        return col >= 0 && col < Count;
      }
      return false;
    }
  }

  /// <summary>
  /// Col is a fractional column and Row falls from 9.6 toward the gate below -0.55.
  /// </summary>
  public sealed class Foe
  {
    public readonly Breed Breed;
    public readonly int MaxHealth;
    public int Hp;
    public float Col;
    public float Row;
    public float Speed;
    public float Slow;

    internal const float RunwayStart = 5.5f;
    internal const float RunwayEnd = 6.31f;

    public bool Boss => Breed >= Breed.FireLord;
    /// <summary>
    /// Rounds Col to the nearest column, clamped to 0..5.
    /// </summary>
    public int Lane => Mathf.Clamp(Mathf.FloorToInt(Col + 0.5f), 0, 5);

    public int CellRow
    {
      get
      {
        // -1 means off the board: Row below -0.5, at RunwayStart or beyond, or NaN.
        if (!(Row >= -0.5f) || !(Row < RunwayStart)) return -1;
        return Mathf.FloorToInt(Row + 0.5f);
      }
    }

    /// <summary>
    /// The band just past the last row, which only ballistae reach.
    /// </summary>
    public bool OnRunway => Row >= RunwayStart && Row <= RunwayEnd;

    public Foe(Breed breed, float col, float row, float multiplier)
    {
      Breed = breed;
      Col = col;
      Row = row;
      // Health and speed tables follow Breed order; a Brute on day 1 gets round(60 × 1.4) = 84
      // health.
      Hp = MaxHealth = Mathf.RoundToInt(Health[(int)breed] * multiplier);
      Speed = Speeds[(int)breed];
    }

    public static readonly string[] Art =
      { "foe_imp", "foe_brute", "foe_charmsucc", "foe_armor", "boss_fire", "boss_dragon" };
    private static readonly int[] Health = { 26, 60, 42, 96, 520, 760 };
    private static readonly float[] Speeds = { 1.05f, 0.78f, 1f, 0.6f, 0.42f, 0.36f };
  }
}
