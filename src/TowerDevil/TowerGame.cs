/*
 * Builds and runs a Unity uGUI interface entirely from code: a start screen, a keep lobby with
 * profile, workshop, vault, store and ranking sheets, and a battle page that mirrors a Run's board
 * and horde. Navigation goes through NewPage, which destroys the previous page and any open sheet,
 * sets route and refits; Update then drives UpdateRun only while route is "Run". Run events
 * (Fired, Hit, StruckGate, WaveCleared, BoardChanged) start effects and fill a queue of board
 * frames that AnimateBoard replays one at a time, and its animating flag, the modal root and the
 * tutorial step together gate every board input. Every sheet shares one modal root and a bodyY
 * layout cursor that the row helpers advance. Rewarded ads, the PlayerPrefs profile save and the
 * safe-area fit run alongside.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TowerDevil
{
    /// <summary>
    /// Builds the whole defense game interface at runtime: start screen, keep
    /// lobby, battle board and sheets. The canvas is refitted to the current
    /// safe area whenever the screen changes.
    /// </summary>
    public sealed class TowerGame : MonoBehaviour
    {
        /// <summary>
        /// Read-only views of the active run and the current route name, so outside components can
        /// query state without changing it.
        /// </summary>
        public Run CurrentRun => run;
        public string Page => route;
        /// <summary>
        /// The board accepts drags only when all of these hold. tutorial &lt;= 0 admits guide step
        /// 0 on purpose: that step teaches swapping, so the player must be able to drag while it
        /// shows.
        /// </summary>
        public bool CanUseBoard => route == "Run" && run != null && run.CanArrange && modal == null && !animating && tutorial <= 0;

        /// <summary>
        /// Court sprites keyed by sprite name. ShowBattle fills this once from Resources, and Image
        /// and SetPieceArt read their atlas regions from it.
        /// </summary>
        private readonly Dictionary<string, Sprite> courtSprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// One RawImage per logical Piece. DrawBoard adds and removes entries so the map matches
        /// the board, and PieceShadows is bound to this same dictionary, so shadows follow these
        /// images.
        /// </summary>
        private readonly Dictionary<Piece, RawImage> pieces = new Dictionary<Piece, RawImage>();
        /// <summary>
        /// A pulsing halo per chest piece, parented to the chest's own image. DrawBoard drops the
        /// entry together with the piece.
        /// </summary>
        private readonly Dictionary<Piece, BattleHalo> chestHints = new Dictionary<Piece, BattleHalo>();
        /// <summary>
        /// Views are created lazily by FoeVisual and removed by DrawFoes or OnGateHit.
        /// </summary>
        private readonly Dictionary<Foe, FoeView> foes = new Dictionary<Foe, FoeView>();
        /// <summary>
        /// Scratch list reused every DrawFoes call, because foes cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private readonly List<Foe> gone = new List<Foe>();
        /// <summary>
        /// Board states pushed by Run.BoardChanged and drained in order by AnimateBoard, so quick
        /// successive changes still animate step by step.
        /// </summary>
        private readonly Queue<BoardFrame> frames = new Queue<BoardFrame>();
        private RectTransform tiles, monsters, fx, shieldPips, sealDetails, guide, shopTarget;
        private RectTransform hud, boardStage, battleFooter, fieldClip;
        /// <summary>
        /// Depth of the walkway below the board, set by FitBattle from the screen height and read
        /// by Feet.
        /// </summary>
        private float runwayDepth;
        private CourtyardBackdrop courtyard;
        private PieceShadows pieceShadows;
        private GateFractures gateFractures;
        /// <summary>
        /// Rest position of the fracture overlay. ShakeGate adds its jitter to this value rather
        /// than to the current position, so the shake never drifts.
        /// </summary>
        private Vector2 fractureOrigin;
        private BattleEffects battleEffects;
        private Button attackButton, repairButton;
        private RawImage attackIcon;
        private Text movesLabel, coinLabel, shardLabel, forecastLabel, waveLabel, enemiesLabel;
        private RectTransform waveFill;
        private bool animating;
        /// <summary>
        /// tickRemainder holds simulation time smaller than one 1/30 s slice. forecastTime counts
        /// down how long the forecast line stays visible. nextAttack is the auto-attack countdown,
        /// where a negative value means no countdown is running.
        /// </summary>
        private float tickRemainder, forecastTime, nextAttack = -1f;
        /// <summary>
        /// -1 never matches a real count, so the first RefreshHud after ShowBattle always rebuilds
        /// the seal stones.
        /// </summary>
        private int lastPlates = -1, lastMaxPlates = -1, lastDay = -1;
        private Phase lastPhase;
        /// <summary>
        /// Handle to the running AnimateBoard coroutine, so AttachRun can stop it when a new run
        /// replaces the old one.
        /// </summary>
        private Coroutine playback;
        /// <summary>
        /// The piece being dragged, plus the position and scale that ReleasePiece restores.
        /// </summary>
        private RectTransform held;
        private Vector2 holdStart;
        private Vector3 holdScale;
        /// <summary>
        /// motionTime is the battle clock used by every timed animation. UpdateRun advances it only
        /// while no sheet is open, so all battle motion freezes under a sheet. gateHitTime is -1
        /// until a monster rams the gate.
        /// </summary>
        private float motionTime, gateHitTime = -1f;
        /// <summary>
        /// Each new monster gets a gait phase 2.4 radians past the previous one, so neighbours do
        /// not bob in unison.
        /// </summary>
        private int nextMotionSeed;
        private RectTransform battleAnnouncement;
        /// <summary>
        /// Named rectangles in the keep atlas, loaded by LoadKeepArt and read by DrawPart,
        /// SetArtPart and the portrait helpers.
        /// </summary>
        private readonly Dictionary<string, ArtPart> keepParts = new Dictionary<string, ArtPart>();
        /// <summary>
        /// Resource lookups cached by key. Each key is looked up in Resources once, and whatever
        /// comes back is stored.
        /// </summary>
        private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private RectTransform sheetBody;
        /// <summary>
        /// sheetDismissed, when set, replaces plain closing for the close button and Escape.
        /// refreshMusicSwitch redraws the music toggle when OnPlatformOpen changes the setting
        /// behind it.
        /// </summary>
        private System.Action sheetDismissed, refreshMusicSwitch;
        /// <summary>
        /// Layout cursor inside the current sheet body. Each row helper draws at bodyY and then
        /// advances it by its own height plus a gap.
        /// </summary>
        private float bodyY;
        /// <summary>
        /// Width of every sheet's scrollable content column, in design units.
        /// </summary>
        private const int BodyW = 510;
        private Texture2D keepAtlas;
        private KeepBackdrop keepBackdrop;
        private string displayedPlayerID, gameCenterName;
        private Texture2D gameCenterPhoto;
        private Text headerName, profileName;
        private RawImage headerPortrait, profilePortrait;
        /// <summary>
        /// Holds the avatar picker of the open profile sheet, so RefreshPlayerIdentity can hide it
        /// while a platform photo is shown.
        /// </summary>
        private RectTransform avatarChoices;

        // Google's public test rewarded ad unit.
        private const string RewardedUnit = "ca-app-pub-3940256099942544/1712485313";
        /// <summary>
        /// The single loaded rewarded ad, or null. Ad shows it once and then destroys it.
        /// </summary>
        private GoogleMobileAds.Api.RewardedAd rewardedAd;
        private bool adsInitialized;
        /// <summary>
        /// preparingAd blocks overlapping initialize or load requests. watchingAd is true from
        /// showing an ad until its finish handler runs.
        /// </summary>
        private bool preparingAd;
        private bool watchingAd;
        /// <summary>
        /// Realtime at which the current ad finished loading. Ad uses it for its one-hour expiry
        /// check.
        /// </summary>
        private double adLoadedAt;

        // Local single-player save only.
        private const string SaveKey = "TowerDevil.iOS.profile.v1";
        /// <summary>
        /// screen is the canvas root, sized to the whole display. frame is the fixed 750×1334
        /// design area, scaled into the safe area. page is the current route's root. modal is the
        /// open sheet. toastRoot is the current notice.
        /// </summary>
        private RectTransform screen, frame, page, modal, toastRoot;
        private RawImage environment;
        private Font sans, serif;
        private Profile profile;
        private Run run;
        private string route;
        /// <summary>
        /// -1 means no guide. 0 to 4 index the guide arrays below.
        /// </summary>
        private int tutorial = -1;
        /// <summary>
        /// Inputs of the last Fit, compared by CheckLayout to detect a change.
        /// </summary>
        private Rect lastSafe;
        private Vector2Int lastSize;
        private Vector2 lastCanvasSize;

        // Short effect tones are generated; the horn, chime and music are
        // loaded from resources.
        private AudioSource effects, music;
        /// <summary>
        /// tapSound, forgeSound, shotSound and gateSound are built by Tone in Awake.
        /// </summary>
        private AudioClip tapSound, forgeSound, shotSound, gateSound, startHorn;
        private AudioClip victoryChime;

        /// <summary>
        /// GuideTitle, GuideIcons and GuideBody are parallel five-entry arrays indexed by the
        /// tutorial step. Help also walks all three.
        /// </summary>
        private static readonly string[] GuideTitle =
        {
            "DRAG TO SWAP", "THREE IN A LINE", "FORGE A STRONGER TOWER", "GOLD MAKES CHESTS", "LET THEM COME"
        };

        private static readonly string[] GuideIcons =
        {
            "gauntlet", "shard", "hammer", "woodChest", "swords"
        };

        private static readonly string[] GuideBody =
        {
            "Drag a piece onto a neighbouring square to spend one move.",
            "Match stone, wood, crystal or ice to forge its tower. Watch where the pieces fall.",
            "Line up three towers of the same kind and tier to upgrade one.",
            "Match three gold piles for a chest. Tap it for moves, or line up three chests to upgrade.",
            "Finish arranging the board, then call the horde. Your towers fire automatically."
        };

        /// <summary>
        /// SlowTint marks a slowed monster. HurtTint blends in for the short flash after a hit.
        /// </summary>
        private static readonly Color SlowTint = new Color32(154, 219, 255, 255);
        private static readonly Color HurtTint = new Color32(255, 124, 100, 255);
        /// <summary>
        /// Maps an atlas position to an avatar id: the atlas part "avatarN" shows the id at index
        /// N. For example avatar id 3 is at index 0 and is drawn from "avatar0".
        /// </summary>
        private static readonly int[] PortraitIds = { 3, 0, 1, 2, 4, 5, 6, 7 };
        /// <summary>
        /// UpgradeIcons and UpgradeEffects follow the workshop node order used by Workshop's loop
        /// index.
        /// </summary>
        private static readonly string[] UpgradeIcons = { "boots", "tower", "hammer", "scope" };
        private static readonly string[] UpgradeEffects = { "+1 MOVE", "+1 TOWER", "+8% DAMAGE", "BOSS FORECAST" };
        /// <summary>
        /// Indexed by chest tier minus one.
        /// </summary>
        private static readonly string[] ChestIcons = { "woodChest", "silverChest", "goldChest", "legendChest" };
        private static readonly Color Ink = Hex("F8E9CC");
        private static readonly Color Gold = Hex("E6B36F");
        private static readonly Color Muted = Hex("BEAEA0");

        /// <summary>
        /// Marks the profile as played and saves it before the run is created. The Run is seeded
        /// from the tick count, and AttachRun must come before ShowBattle because ShowBattle reads
        /// the new run. The guide starts at step 0 unless the profile has already finished it.
        /// </summary>
        private void StartGame()
        {
            profile.played = true;
            profile.Save();
            AttachRun(new Run(profile, System.Environment.TickCount));
            tutorial = profile.tutorialDone ? -1 : 0;
            ShowBattle();
        }

        /// <summary>
        /// Swaps the presented run: any animation still running for the old run is stopped and its
        /// queued frames are dropped, the old run's events are detached so they no longer drive
        /// this view, and the same five handlers are attached to the new run.
        /// </summary>
        private void AttachRun(Run next)
        {
            // Stopping the coroutine before clearing the queue keeps a half-finished playback from
            // dequeuing frames of the old run.
            if (playback != null) { StopCoroutine(playback); playback = null; }
            frames.Clear();
            animating = false;
            tickRemainder = 0;
            if (run != null)
            {
                run.Fired -= OnFire;
                run.Hit -= OnHit;
                run.StruckGate -= OnGateHit;
                run.WaveCleared -= OnWaveCleared;
                // A method-group delegate to the same queue compares equal to the one added below,
                // so this detaches the handler that was attached.
                run.BoardChanged -= frames.Enqueue;
            }
            run = next;
            run.Fired += OnFire;
            run.Hit += OnHit;
            run.StruckGate += OnGateHit;
            run.WaveCleared += OnWaveCleared;
            run.BoardChanged += frames.Enqueue;
        }

        /// <summary>
        /// Presentation state of one monster. chillAt, hitAt and deadAt are motionTime stamps, and
        /// -1 means the event has not happened. phase is the gait angle, and lastRow is the row at
        /// the last draw, used to measure how far the monster stepped.
        /// </summary>
        private sealed class FoeView
        {
            internal RectTransform root, health;
            internal RawImage body;
            internal CanvasGroup iceShell;
            internal float chillAt, phase, lastRow, hitAt = -1, deadAt = -1;
        }

        /// <summary>
        /// One named pixel rectangle (w, h, u, v) inside the keep atlas, read from the layout JSON.
        /// SetArtPart divides these by the atlas size to get a uvRect.
        /// </summary>
        [System.Serializable]
        private sealed class ArtPart
        {
            public string key;
            public int w;
            public int h;
            public int u;
            public int v;
        }

        /// <summary>
        /// JsonUtility cannot read a bare top-level array, so the part list is wrapped in an
        /// object.
        /// </summary>
        [System.Serializable]
        private sealed class KeepLayout
        {
            public ArtPart[] parts;
        }

        /// <summary>
        /// One tile tween: position from and to, scale before and after, and born for a piece that
        /// had no image before this frame.
        /// </summary>
        private struct Move { internal RectTransform tile; internal Vector2 from, to; internal Vector3 before, after; internal bool born; }

        /// <summary>
        /// Rebuilds the battle page from scratch, which also happens after a revive and after the
        /// rest choice. The child order below is the draw order: backdrop, board, monsters,
        /// effects, input, HUD, footer.
        /// </summary>
        private void ShowBattle()
        {
            // Cleared before NewPage, whose Fit calls FitBattle only when route is "Run" and
            // battleFooter is set. Otherwise the previous page's footer, whose destruction is
            // deferred to the end of the frame, would still look alive to that call.
            battleFooter = null;
            NewPage("Run");
            // NewPage destroyed every view these maps pointed at, so they are emptied before
            // DrawBoard fills them again.
            pieces.Clear(); chestHints.Clear(); foes.Clear();
            motionTime = 0f; gateHitTime = -1f; nextMotionSeed = 0;
            lastPlates = -1; guide = null;
            // Court sprites are loaded once and kept across battles.
            if (courtSprites.Count == 0)
            {
                foreach (Sprite sprite in Resources.LoadAll<Sprite>("DevilArt/Courtyard"))
                {
                    courtSprites.Add(sprite.name, sprite);
                }
            }

            // The 1000-unit backdrop is wider than the page. FitBattle widens and repositions it
            // for the actual screen.
            courtyard = Box(page, "Basalt courtyard", 0, 0, 1000, 1334).gameObject.AddComponent<CourtyardBackdrop>();
            courtyard.SetPainting(Art("Courtyard/backdrop"));

            // Draw the battlefield before the interface so footers and action
            // controls remain on top.
            gateFractures = Box(courtyard.transform, "Gate fractures", 0, 0, 0, 0).gameObject.AddComponent<GateFractures>();
            gateFractures.raycastTarget = false;

            boardStage = Box(page, "Battlefield", 0, 0, 750, BoardLayout.Height);
            shieldPips = Box(boardStage, "Seal stones", 230, -76, 290, 32);
            // Created with zero width. RefreshHud sizes and places this tap area whenever the seal
            // stones change.
            sealDetails = (RectTransform)Hotspot(boardStage, "Seal details", 0, -91, 0, 60, SealSheet).transform;

            // Pieces are clipped to the board area.
            RectTransform viewport = Box(boardStage, "Piece viewport", 0, -10, 750, BoardLayout.Height + 27);
            viewport.gameObject.AddComponent<RectMask2D>();
            pieceShadows = Box(viewport, "Contact shadows", 0, 10, 750, BoardLayout.Height).gameObject.AddComponent<PieceShadows>();
            pieceShadows.raycastTarget = false;
            // The shadow graphic reads the same dictionary, so it always draws under the current
            // piece images.
            pieceShadows.Bind(pieces);
            tiles = Box(viewport, "Pieces", 0, 10, 750, BoardLayout.Height);

            // Monsters are clipped to the visible battlefield; FitBattle sizes
            // this mask to the screen.
            fieldClip = Box(boardStage, "Visible battlefield", 0, 0, 750, 850);
            fieldClip.gameObject.AddComponent<RectMask2D>();
            // FitBattle moves this layer by the opposite of the clip's offset, so monster
            // coordinates stay in board-stage space however the clip moves.
            monsters = Box(fieldClip, "Horde", 0, 0, 750, 1334);
            // Effects sit outside the clip, so shots and banners can cross the board's edges.
            fx = Box(boardStage, "Effects", 0, 0, 750, 1334);
            battleEffects = fx.gameObject.AddComponent<BattleEffects>();
            battleEffects.raycastTarget = false;

            // A transparent raycast target over the board, added after the piece layers so it sits
            // above them and receives pointer events. Setting Game gives the input component its
            // way back into this class.
            BoardInput input = Solid(boardStage, "Board input", 0, 0, 750, BoardLayout.Height, Color.clear, true).gameObject.AddComponent<BoardInput>();
            input.Game = this;

            // Shown while a rewarded-video seal repair is available.
            repairButton = Hotspot(boardStage, "Watch ad to mend seal", 0, -105, 88, 88, () => WatchRepairAd(false));
            // The icon doubles as the button's target graphic, so the colour tint shows on the
            // icon itself.
            repairButton.targetGraphic = Image(repairButton.transform, "Seal repair icon", "seal_repair_ad", 10, 16, 56, 56);
            repairButton.transition = Selectable.Transition.ColorTint;

            BuildBattleHud();

            // FitBattle moves this footer onto the screen's bottom edge.
            battleFooter = Box(page, "Battle footer", 0, 1113, 750, 221);
            // The attack button and the shop sit in the footer, so FitBattle can move them
            // together with the bottom edge.
            attackButton = Hotspot(battleFooter, "Primary", 298, 0, 154, 154, BeginAttack);
            attackIcon = Image(attackButton.transform, "Crossed swords", "battle_swords", 0, 0, 154, 154);
            shopTarget = (RectTransform)Hotspot(battleFooter, "SHOP", 642, 121, 94, 90, Merchant).transform;
            Image(shopTarget, "Shop icon", "battle_shop", 9, 7, 76, 76);

            // Fit now runs FitBattle, because battleFooter exists at this point.
            Fit();
            // Recording the current day and phase keeps UpdateRun from treating the first frame as
            // a change and redrawing straight away.
            lastDay = run.Day;
            lastPhase = run.Phase;
            // The forecast line stays up for 6 seconds after the battle page opens or a new day
            // starts.
            forecastTime = 6f;
            DrawBoard(run.Board);
            RefreshHud();
            DrawGuide();
        }

        /// <summary>
        /// Arguments are the safe area in design units. Example: a safe height of 1461.5 gives
        /// extra 127.5 and boardTop 490 - 24.2 = 465.8; the HUD rises to 14.75 above the page top
        /// and the footer's top moves down to 1176.75. At exactly 1334, the HUD sits 49 below the
        /// top and the footer at 1113.
        /// </summary>
        private void FitBattle(float safeWidth, float safeHeight)
        {
            // Extra safe-area height is split between the items above and below
            // the fixed battlefield.
            float extra = Mathf.Max(0, safeHeight - 1334f);
            // The board moves up by 19% of the extra height while the HUD moves up by 50% and the
            // footer down by 50%, so the spare space is shared unevenly.
            float boardTop = 490 - extra * 0.19f;
            hud.anchoredPosition = new Vector2(0, extra * 0.5f - 49);
            boardStage.anchoredPosition = new Vector2(0, -boardTop);
            battleFooter.anchoredPosition = new Vector2(0, -1113f - extra * 0.5f);
            // Keeps the shop button the same distance from the safe area's right edge on screens
            // wider than 750 units.
            shopTarget.anchoredPosition = new Vector2(642f + (safeWidth - 750f) * 0.5f, -121);
            const float gateY = 178f;
            // Distance from the page top down to the footer's top edge.
            float displayBottom = -battleFooter.anchoredPosition.y;
            // The same edge measured from the board's top. Example: 1113 - 490 = 623 at the design
            // height.
            float fieldBottom = displayBottom - boardTop;
            const float desiredRunway = 82f;
            // Monsters may walk down to 82 units past the footer's top edge, and runwayDepth is
            // how far that point lies below the board itself.
            runwayDepth = fieldBottom + desiredRunway - BoardLayout.Height;
            // The corners of the whole canvas, not just the safe area, in page coordinates, so the
            // clip and backdrop reach the physical screen edges.
            Vector2 screenCorner = page.InverseTransformPoint(screen.TransformPoint(new Vector2(screen.rect.xMin, screen.rect.yMax)));
            Vector2 footerCorner = page.InverseTransformPoint(screen.TransformPoint(new Vector2(screen.rect.xMax, screen.rect.yMin)));
            // The canvas's top-left corner expressed relative to the board stage, since the clip
            // is the board stage's child.
            Vector2 clipCorner = screenCorner - boardStage.anchoredPosition;
            fieldClip.anchoredPosition = clipCorner;
            // The clip is as wide as the screen and reaches from the screen's top to 82 units
            // below the footer's top.
            fieldClip.sizeDelta = new Vector2(
                footerCorner.x - screenCorner.x,
                clipCorner.y + fieldBottom + desiredRunway);
            // Cancels the clip's offset, so a monster at board coordinate p still draws at p.
            monsters.anchoredPosition = -clipCorner;

            // The backdrop is widened to cover the whole screen, centered on
            // the board.
            float overlay = 2f * Mathf.Max(375f - screenCorner.x, footerCorner.x - 375f) + 2f;
            float backdropWidth = Mathf.Max(1000f, overlay);
            RectTransform stage = courtyard.rectTransform;
            stage.anchoredPosition = new Vector2(375f - backdropWidth * 0.5f, screenCorner.y);
            stage.sizeDelta = new Vector2(backdropWidth, screenCorner.y - footerCorner.y);
            // Passes the gate line and the board's top in backdrop terms. The gate rises by half
            // the extra height, like the HUD.
            courtyard.Fit(screenCorner.y + gateY - extra * 0.5f, screenCorner.y + boardTop - 66f, overlay);
            courtyard.RegisterFractures(gateFractures.rectTransform);
            // Read after RegisterFractures, so the rest position is the one the courtyard
            // assigned.
            fractureOrigin = gateFractures.rectTransform.anchoredPosition;
        }

        // ------ Battle HUD ------

        private static IronPanel Round(Transform parent, string name, float x, float y, float w, float h, string face, string rim, float radius, string lower = null)
        {
            // Every HUD chip uses a rounded IronPanel with a 2-unit stroke. lower, when given, is
            // the bottom colour of the panel's gradient.
            IronPanel panel = Panel(parent, name, x, y, w, h, face, rim, radius, lower);
            panel.rounded = true;
            panel.stroke = 2f;
            return panel;
        }

        private void BuildBattleHud()
        {
            // All HUD children are placed inside this 750×135 strip, which FitBattle moves as one
            // unit.
            hud = Box(page, "Warden HUD", 0, 0, 750, 135);

            Round(hud, "Portrait setting", 15, 1, 44, 42, "39251C", "F4B943", 14, "170F0D");
            // Portraits are drawn from the keep atlas, which KeepPortrait loads if it is not
            // loaded yet.
            headerPortrait = KeepPortrait(hud, "Warden portrait", profile.avatar, 17, 2, 39);
            headerName = Label(hud, profile.name, 71, 0, 325, 43, 22, Ink, TextAnchor.MiddleLeft, false, true);
            // Long names shrink from 22 down to 15 before they are cut off.
            headerName.resizeTextForBestFit = true;
            headerName.resizeTextMinSize = 15;
            headerName.resizeTextMaxSize = 22;
            // Lets a platform name or photo replace the profile's own values straight away.
            RefreshPlayerIdentity();

            coinLabel = WalletPill("Gold", "ui_coin", 450, 94, "70404B", "FFCE65");
            shardLabel = WalletPill("Shards", "ui_gem", 554, 83, "34627C", "79D6FF");

            IronPanel pauseBezel = Round(hud, "Pause bezel", 693, 1, 46, 41, "22171C", "804452", 14, "120D10");
            // Two bars 9 units apart form the pause symbol.
            for (int i = 0; i < 2; i++)
            {
                Solid(pauseBezel.transform, "Pause bar", 17 + i * 9, 12, 5, 15, Ink);
            }
            Hotspot(hud, "Pause battle", 674, 0, 74, 49, PauseSheet);

            // The ribbon tracks the wave; the row below shows moves and enemies.
            Image(hud, "Wave rail", "battle_wave", 13, 55, 724, 52);
            waveLabel = Label(hud, "", 42, 60, 94, 42, 20, Ink, TextAnchor.MiddleCenter, false, true);
            // Starts with zero width. RefreshHud sets it to the share of the wave that has been
            // defeated.
            waveFill = Round(hud, "Wave progress", 153, 76, 0, 11, "FFD473", "AD6F33", 5, "D4872D").rectTransform;
            movesLabel = Label(hud, "", 36, 102, 155, 33, 22, Ink, TextAnchor.MiddleLeft, false, true);
            enemiesLabel = Label(hud, "", 551, 102, 166, 33, 22, Ink, TextAnchor.MiddleRight, false, true);
            // forecastLabel is filled only during the arranging phase while forecastTime is
            // positive.
            forecastLabel = Label(hud, "", 184, 102, 366, 33, 14, Gold, TextAnchor.MiddleCenter, false, true);
        }

        private Text WalletPill(string name, string icon, float x, float w, string border, string accent)
        {
            // Both pills share this layout and differ only in icon, width, colours and icon crop.
            // The returned Text is the value that RefreshHud writes.
            IronPanel plate = Round(hud, name, x, 1, w, 41, "21171A", border, 22, "0F0B10");
            RawImage glyph = Image(plate.transform, icon, icon, 14, 10, 21, 21);
            // Crops the icon texture to its central part (66% for gold, about 60% for the gem),
            // trimming empty margins so the glyph fills its 21-unit square.
            glyph.uvRect = name == "Gold"
                ? new Rect(0.17f, 0.17f, 0.66f, 0.66f)
                : new Rect(0.20f, 0.18f, 0.60f, 0.64f);
            glyph.color = Hex(accent);
            Text value = Label(plate.transform, "", 37, 0, w - 45, 41, 22, Hex(accent), TextAnchor.MiddleCenter, false, true);
            value.resizeTextForBestFit = true;
            value.resizeTextMinSize = 12;
            value.resizeTextMaxSize = 22;
            return value;
        }

        private static void Shield(Transform parent, float x, float y, float width, float height, string top, string bottom)
        {
            // A seal stone is a vertical gradient from top to bottom. RefreshHud picks bright or
            // dark colours for intact and broken stones.
            SealIcon stone = Box(parent, "Seal stone", x, y, width, height).gameObject.AddComponent<SealIcon>();
            stone.raycastTarget = false;
            stone.top = Hex(top);
            stone.bottom = Hex(bottom);
        }

        // ------ Interaction ------

        private void BeginAttack()
        {
            // Refused while a sheet is open, while the board is animating, and during every guide
            // step, including step 0. run.BeginAttack may refuse as well.
            if (modal != null || animating || tutorial >= 0) { return; }
            if (!run.BeginAttack()) { return; }
            // Clears the out-of-moves countdown, so UpdateRun does not start a second attack.
            nextAttack = -1f;
            RefreshHud();
            // The announcement does not block input.
            StartCoroutine(AnnounceBattle(false));
        }

        public void TrySwap(int r, int c, int nr, int nc)
        {
            // The board-state check runs first, so run.Swap is never attempted when the board is
            // locked.
            if (!CanUseBoard || !run.Swap(r, c, nr, nc)) { return; }
            Sound(tapSound);
            // The first successful swap finishes guide step 0, which has no NEXT button.
            if (tutorial == 0) { tutorial = 1; DrawGuide(); }
            PlayBoard();
        }

        public void TapCell(int r, int c)
        {
            // Unlike dragging, tapping is blocked during every guide step. Run.Inside keeps
            // out-of-range cells from reaching the board array.
            if (!CanUseBoard || tutorial >= 0 || !Run.Inside(r, c)) { return; }
            // Opening a chest takes priority. Only when no chest opens does a tower tap show its
            // gear sheet.
            if (run.OpenChest(r, c)) { Sound(forgeSound); PlayBoard(); return; }
            // A null-conditional compared with true treats an empty cell as not a tower.
            if (run.Board[r, c]?.Tower == true) { GearSheet(r, c); }
        }

        private void PlayBoard()
        {
            // Any board action cancels a pending auto-attack countdown. AnimateBoard starts a new
            // one when it ends with no moves left.
            nextAttack = -1f;
            // While a playback is already running, its loop picks up the newly queued frames, so
            // only one coroutine ever drains the queue.
            if (!animating && frames.Count > 0) { playback = StartCoroutine(AnimateBoard()); }
            else { RefreshHud(); }
        }

        // ------ Drawing ------

        private static Vector2 SetRegion(RawImage image, Sprite sprite, bool flip)
        {
            // Turns the sprite's pixel rectangle into a normalized uvRect on its atlas. Mirroring
            // starts at xMax with a negative width. Example: x 256, width 128 on a 1024 sheet
            // gives uv x 0.25, width 0.125, and mirrored x 0.375, width -0.125. Returns the pixel
            // size.
            Texture2D sheet = sprite.texture;
            Rect area = sprite.rect;
            Rect uv = new Rect(area.x / sheet.width, area.y / sheet.height, area.width / sheet.width, area.height / sheet.height);
            if (flip) { uv = new Rect(uv.xMax, uv.y, -uv.width, uv.height); }
            image.texture = sheet;
            image.uvRect = uv;
            return area.size;
        }

        private void SetPieceArt(RawImage image, Piece piece, bool firing = false)
        {
            // Only cannons mirror. A settled cannon keeps its current facing;
            // a firing one follows its shot direction.
            bool flip = piece.Kind == Kind.Cannon && (firing ? !piece.Reversed : image.uvRect.width < 0);
            // A new image starts with a positive uv width, so a cannon that has never fired is
            // drawn unmirrored.
            Vector2 source = SetRegion(image, courtSprites[piece.Art], flip);
            image.name = piece.Art;
            // Share of a front cell taken by each kind's longest side. Kinds not listed, such as
            // Crystal and Chest, use 0.77.
            float relative = piece.Kind == Kind.Stone ? 0.70f
                : piece.Kind == Kind.Ice ? 0.74f
                : piece.Kind == Kind.Gold ? 0.80f
                : piece.Kind == Kind.Ballista ? 0.91f
                : piece.Kind == Kind.Frost ? 0.90f
                : piece.Kind == Kind.Cannon ? 0.86f
                : piece.Kind == Kind.Arrow ? 0.86f : 0.77f;
            // Each tier above 1 adds 3.5% of a front cell. Example: a tier-3 stone spans 0.70 +
            // 0.07 = 0.77 of FrontCell.
            float longest = BoardLayout.FrontCell * (relative + 0.035f * (piece.Tier - 1));
            // Scales so the source's longer side equals that length while keeping its aspect
            // ratio.
            image.rectTransform.sizeDelta = source * (longest / Mathf.Max(source.x, source.y));
        }

        private void DrawBoard(Piece[,] cells, Dictionary<RectTransform, Vector2> previous = null)
        {
            // Makes the view match cells. Existing images are reused, so AnimateBoard can tween
            // them from where they were drawn. New images get a start position in previous, and
            // images whose pieces are gone are destroyed.
            HashSet<Piece> live = new HashSet<Piece>();
            for (int r = 0; r < Run.Size; r++)
            {
                for (int c = 0; c < Run.Size; c++)
                {
                    Piece piece = cells[r, c];
                    if (piece == null) { continue; }
                    live.Add(piece);

                    RawImage image;
                    if (!pieces.TryGetValue(piece, out image))
                    {
                        image = Box(tiles, piece.Art, 0, 0, 0, 0).gameObject.AddComponent<RawImage>();
                        image.raycastTarget = false;
                        // A bottom-centre pivot lets each piece stand on its anchor point and
                        // scale from its base.
                        image.rectTransform.pivot = new Vector2(0.5f, 0f);
                        pieces.Add(piece, image);
                    }
                    SetPieceArt(image, piece);

                    RectTransform rt = image.rectTransform;
                    // SetPieceArt has already sized the image, so the cue can be centred on the
                    // chest using its rect. Each chest gets exactly one cue, showing its tier's
                    // extra moves.
                    if (piece.Kind == Kind.Chest && !chestHints.ContainsKey(piece))
                    {
                        const float cueSize = BoardLayout.FrontCell * 0.86f;
                        BattleHalo glow = Box(rt, "Open chest cue", rt.rect.width / 2f, rt.rect.height / 2f, cueSize, cueSize)
                            .gameObject.AddComponent<BattleHalo>();
                        glow.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                        glow.color = Hex("FFD060");
                        glow.raycastTarget = false;

                        IronPanel badge = Round(glow.transform, "Extra moves", cueSize - 34, 3, 34, 22, "FEDA82", "75451D", 10, "E8A438");
                        Label(badge.transform, "+" + Rules.ChestMoves[piece.Tier - 1],
                            0, 0, 34, 22, 15, Hex("382012"), TextAnchor.MiddleCenter, false, true);
                        chestHints.Add(piece, glow);
                    }
                    // Pieces stand 42% of the row depth below the cell centre, so their bases sit
                    // in the lower part of the cell.
                    Vector2 target = BoardLayout.Center(r, c) + Vector2.down * (BoardLayout.Depth(r) * 0.42f);
                    // Scaling by the row's cell size relative to the front row gives the board its
                    // perspective.
                    rt.localScale = Vector3.one * (BoardLayout.Size(r) / BoardLayout.FrontCell);
                    // Because the loops run row by row, later rows are drawn over earlier ones.
                    rt.SetAsLastSibling();
                    if (previous != null && !previous.ContainsKey(rt))
                    {
                        // A new piece starts 0.72 of its cell size above its target. AnimateBoard
                        // may replace this with a column stack.
                        previous[rt] = target + Vector2.up * BoardLayout.Size(r) * 0.72f;
                    }
                    rt.anchoredPosition = target;
                    // Resets the tint that GatherPieces applies to merging pieces.
                    image.color = Color.white;
                }
            }

            // Removals are collected first because the dictionary cannot be changed while it is
            // being enumerated.
            List<Piece> removed = new List<Piece>();
            foreach (KeyValuePair<Piece, RawImage> pair in pieces)
            {
                if (!live.Contains(pair.Key)) { Remove(pair.Value.rectTransform); removed.Add(pair.Key); }
            }
            foreach (Piece piece in removed) { pieces.Remove(piece); chestHints.Remove(piece); }
            // The shadows are rebuilt from the updated piece set.
            pieceShadows.SetVerticesDirty();
        }

        private void LateUpdate()
        {
            // Runs after Update, so chest cues reflect this frame's board state.
            if (route != "Run") { return; }
            // Chest cues show only while tapping would work, which means also never during the
            // guide.
            bool available = CanUseBoard && tutorial < 0;
            foreach (BattleHalo glow in chestHints.Values)
            {
                if (glow.gameObject.activeSelf != available) { glow.gameObject.SetActive(available); }
                if (!available) { continue; }

                // pulse runs from 0 to 1 and back every 2π / 4.488 ≈ 1.4 s of motionTime. The cue
                // scales between 1.02 and 0.93 and its alpha between 0.42 and 1.
                float pulse = 0.5f + 0.5f * Mathf.Cos(motionTime * 4.48799f);
                glow.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.02f, 0.93f, pulse);
                glow.canvasRenderer.SetAlpha(Mathf.Lerp(0.42f, 1f, pulse));
                GameObject badge = glow.transform.GetChild(0).gameObject;
                // The moves badge hides during Rest, where the HUD shows unlimited moves.
                bool badgeVisible = run.Phase != Phase.Rest;
                if (badge.activeSelf != badgeVisible) { badge.SetActive(badgeVisible); }
            }
            // Shadows are rebuilt every frame only while pieces or monsters may be moving.
            if (pieceShadows && (animating || held || run.Phase == Phase.Assault)) { pieceShadows.SetVerticesDirty(); }
        }

        private void UpdateRun()
        {
            // With a sheet open, nothing advances, neither motionTime, effects nor the simulation,
            // which is how the battle pauses.
            if (modal != null) { return; }
            motionTime += Time.deltaTime;
            battleEffects.Advance(Time.deltaTime);
            ShakeGate();
            // While frames play, the simulation and phase transitions wait for the board to
            // settle.
            if (animating) { return; }

            // Out of moves: the horde is called after a brief pause.
            if (run.Phase == Phase.Arrange && tutorial < 0 && run.Moves == 0)
            {
                // The countdown starts at 0.9 s only if none is running, so repeated frames do not
                // reset it.
                if (nextAttack < 0f) { nextAttack = 0.9f; }
                nextAttack -= Time.deltaTime;
                if (nextAttack <= 0f) { BeginAttack(); }
            }
            if (forecastTime > 0f)
            {
                forecastTime -= Time.deltaTime;
                // Redraws once when the forecast expires, so its label clears.
                if (forecastTime <= 0f) { RefreshHud(); }
            }

            // Fixed simulation slices keep tower rhythm and monster movement
            // independent from rendering frame rate.
            if (run.Phase == Phase.Assault)
            {
                // A frame's time is capped at 0.1 s, so a stall runs at most three slices.
                // Example: a 0.05 s frame plus a 0.01 s remainder runs one 1/30 s tick and keeps
                // 0.0267 s.
                tickRemainder += Mathf.Min(Time.deltaTime, 0.1f);
                while (tickRemainder >= 1f / 30f)
                {
                    run.Tick(1f / 30f);
                    tickRemainder -= 1f / 30f;
                }
                DrawFoes(); RefreshHud();
            }
            else if (foes.Count > 0) { DrawFoes(); }

            // Hold terminal screens until the final ram has visibly landed.
            if (run.Phase != Phase.Assault && gateHitTime > 0f && motionTime < gateHitTime + 0.28f) { return; }
            if (run.Phase == Phase.Over) { ShowOver(); return; }
            if (run.Phase == Phase.RestChoice)
            {
                // The rest sheet waits for the victory banner to finish. Once the sheet opens, the
                // modal check at the top stops any further call.
                if (battleAnnouncement == null || !battleAnnouncement.gameObject.activeInHierarchy) { RestSheet(); }
                return;
            }

            bool dayChanged = lastDay != run.Day;
            if (dayChanged || lastPhase != run.Phase)
            {
                // A new day redraws the board and shows the forecast again for 6 seconds.
                if (dayChanged) { forecastTime = 6f; DrawBoard(run.Board); }
                lastDay = run.Day; lastPhase = run.Phase;
                RefreshHud();
            }
        }

        // Beyond the last row, monsters stand on the runway below the board.
        private Vector2 Feet(Foe foe)
        {
            // Rows before RunwayStart use the board's own cell centre. Beyond it, y runs linearly
            // from the board's bottom edge to runwayDepth below it at RunwayEnd. Example: a row
            // halfway between the two lands at -Height - runwayDepth / 2.
            Vector2 target = BoardLayout.Center(foe.Row, foe.Col);
            if (foe.Row >= Foe.RunwayStart)
            {
                target.y = -BoardLayout.Height - runwayDepth * (foe.Row - Foe.RunwayStart) / (Foe.RunwayEnd - Foe.RunwayStart);
            }
            return target;
        }

        private void RefreshHud()
        {
            // Called from many places. Off the battle page the labels it writes do not exist, so
            // it returns.
            if (route != "Run") { return; }
            bool preparing = run.CanArrange;
            // The moves text shows only while arranging, with ∞ during Rest.
            movesLabel.text = preparing ? "Move " + (run.Phase == Phase.Rest ? "∞" : run.Moves.ToString()) : "";
            coinLabel.text = run.Available.ToString();
            shardLabel.text = profile.shards.ToString();
            forecastLabel.text = forecastTime > 0f && run.Phase == Phase.Arrange ? run.Forecast : "";
            waveLabel.text = "WAVE " + run.Day;
            enemiesLabel.text = "Enemies " + run.Remaining;
            const float progressTrack = 554f;
            // The share of the wave defeated. Example: 3 enemies left of 12 gives 0.75, a fill of
            // 415.5 units. Max(1) keeps a zero total from dividing by zero.
            float waveProgress = 1f - Mathf.Clamp01(run.Remaining / (float)Mathf.Max(1, run.WaveTotal));
            waveFill.gameObject.SetActive(waveProgress > 0f);
            waveFill.sizeDelta = new Vector2(progressTrack * waveProgress, 11);
            // The attack icon mirrors the button's enabled state with a separate disabled texture.
            attackButton.interactable = preparing && tutorial < 0 && !animating;
            attackIcon.texture = Art(attackButton.interactable ? "battle_swords" : "battle_swords_disabled");
            bool repairAvailable = run.CanWatchRepairAd;
            if (repairButton.gameObject.activeSelf != repairAvailable) { repairButton.gameObject.SetActive(repairAvailable); }
            // The stone row is rebuilt only when the current or maximum count changes.
            if (lastPlates != run.Plates || lastMaxPlates != run.MaxPlates)
            {
                foreach (Transform child in shieldPips)
                {
                    // Deactivating first hides the stone at once, since Destroy only takes effect
                    // at the end of the frame.
                    child.gameObject.SetActive(false);
                    Destroy(child.gameObject);
                }
                gateFractures.SetDamage(run.Plates, run.MaxPlates);
                // Stones are at most 35 units wide and shrink to fit 282 units. Example: 5 stones
                // are 35 wide each, and 10 stones are 28.2 wide each.
                float width = Mathf.Min(35f, 282f / run.MaxPlates);
                // With the strip at x 230 and width 290, this works out to 375, the strip's
                // horizontal centre and the board's centre line.
                float pipsRight = shieldPips.anchoredPosition.x + shieldPips.rect.width * 0.5f;
                float detailWidth = width * run.MaxPlates + 12f;
                // The tap area is centred on that line, and the repair button sits just right of
                // the stone row.
                sealDetails.anchoredPosition = new Vector2(pipsRight - detailWidth * 0.5f, 91);
                sealDetails.sizeDelta = new Vector2(detailWidth, 60);
                ((RectTransform)repairButton.transform).anchoredPosition = new Vector2(pipsRight + detailWidth * 0.5f, 105);
                for (int i = 0; i < run.MaxPlates; i++)
                {
                    bool active = i < run.Plates;
                    // Stones are centred on x 145 inside the strip, each inset 3 units. Example: 5
                    // stones of width 35 start at 145 - 87.5 + 3 = 60.5 and are 29 wide.
                    Shield(shieldPips, 145 + (i - run.MaxPlates * 0.5f) * width + 3, 0, width - 6, 30,
                        active ? "FFE798" : "605359", active ? "EF992D" : "392B33");
                }
                lastPlates = run.Plates;
                lastMaxPlates = run.MaxPlates;
            }
        }

        private void DrawGuide()
        {
            // The card is rebuilt for the current step each time. With no guide running it is only
            // removed.
            Remove(guide); guide = null;
            if (tutorial < 0) { return; }
            guide = Box(boardStage, "Guide", 35, -267, 680, 207);
            KeepLayer(guide, "walletPlate", 0, 0, 680, 207);
            DrawPart(guide, GuideIcons[tutorial], 34, 59, 69, 69, true);
            KeepText(guide, (tutorial + 1) + " / 5", 28, 132, 83, 32, 18, TextAnchor.MiddleCenter);
            KeepText(guide, GuideTitle[tutorial], 120, 34, 422, 39, 24, TextAnchor.MiddleLeft).color = Gold;
            KeepText(guide, GuideBody[tutorial], 120, 73, 507, 69, 20, TextAnchor.MiddleLeft).fontStyle = FontStyle.Normal;
            Button skip = Hotspot(guide, "SKIP", 550, 31, 89, 47, FinishGuide);
            KeepText(skip.transform, "SKIP", 0, 0, 89, 47, 19, TextAnchor.MiddleCenter);
            // Step 0 has no button and advances by swapping. Steps 1 to 3 show NEXT, and step 4
            // shows DEFEND, whose press reaches 5, the array length, and finishes the guide.
            if (tutorial > 0) { InscribedButton(guide, tutorial == 4 ? "DEFEND" : "NEXT", 485, 135, 143, 42, () => { tutorial = tutorial + 1; if (tutorial == GuideTitle.Length) { FinishGuide(); } else { DrawGuide(); } }, true, true, 18); }
        }

        /// <summary>
        /// tutorial is cleared before RefreshHud so the attack button enables. The saved flag keeps
        /// the guide from returning, and DrawGuide then removes the card.
        /// </summary>
        private void FinishGuide() { tutorial = -1; RefreshHud(); profile.tutorialDone = true; profile.Save(); DrawGuide(); }

        // The held piece follows the player's drag a little; the board itself
        // is unchanged until a swap is made.
        internal void HoldPiece(int r, int c)
        {
            // Any earlier hold is undone first, so at most one piece is ever lifted. Nothing is
            // held unless the board is usable and the cell has an image.
            ReleasePiece();
            RawImage image;
            if (!CanUseBoard || run.Board[r, c] == null || !pieces.TryGetValue(run.Board[r, c], out image)) { return; }
            held = image.rectTransform;
            holdStart = held.anchoredPosition;
            holdScale = held.localScale;
            held.SetAsLastSibling();
            DragPiece(Vector2.zero);
        }

        internal void DragPiece(Vector2 delta)
        {
            if (!held) { return; }
            // Lifts by 5 units and follows the drag, clamped to 24 units and scaled by 0.75, so
            // the piece moves at most 18 units from its cell.
            held.anchoredPosition = holdStart + Vector2.up * 5f + Vector2.ClampMagnitude(delta, 24f) * 0.75f;
            held.localScale = holdScale * 1.07f;
            // Leans against the drag's horizontal direction, limited to ±5 degrees. Example: a
            // drag of +20 in x leans it by -3.6 degrees.
            float lean = Mathf.Clamp(-delta.x * 0.18f, -5f, 5f);
            held.localRotation = Quaternion.Euler(0f, 0f, lean);
        }

        internal void ReleasePiece()
        {
            // Restores exactly what HoldPiece recorded, so a cancelled drag leaves no trace.
            if (held)
            {
                held.anchoredPosition = holdStart;
                held.localScale = holdScale;
                held.localRotation = Quaternion.identity;
            }
            held = null;
            if (pieceShadows) { pieceShadows.SetVerticesDirty(); }
        }

        private static Color MaterialGlow(Kind kind)
        {
            // Each raw material shares its glow with the tower kind it forges. Kinds not listed,
            // such as Gold, use the warm yellow.
            switch (kind)
            {
                case Kind.Ice: case Kind.Frost: return new Color32(127, 228, 255, 255);
                case Kind.Crystal: case Kind.Arrow: return new Color32(225, 143, 255, 255);
                case Kind.Stone: case Kind.Cannon: return new Color32(255, 150, 77, 255);
                default: return new Color32(255, 209, 108, 255);
            }
        }

        // Every generated board state is animated from its prior presentation
        // to its new logical layout, allowing start, drops and resolutions to
        // share one smooth gather→compact→refill model.
        private IEnumerator AnimateBoard()
        {
            // Setting animating first and refreshing disables the attack button for the whole
            // playback. The loop also stops if the player leaves the battle page.
            animating = true;
            RefreshHud();
            while (frames.Count > 0 && route == "Run")
            {
                BoardFrame step = frames.Dequeue();
                // Merge frames animate only the gather. The next frame in the queue carries the
                // board after the merge.
                if (step.MergeTargets != null)
                {
                    yield return GatherPieces(step);
                    continue;
                }
                // Positions and scales are recorded before DrawBoard snaps every image to its new
                // target, because the tweens start from these.
                Dictionary<RectTransform, Vector2> oldPosition = new Dictionary<RectTransform, Vector2>();
                Dictionary<RectTransform, Vector3> oldScale = new Dictionary<RectTransform, Vector3>();
                foreach (RawImage image in pieces.Values)
                {
                    oldPosition[image.rectTransform] = image.rectTransform.anchoredPosition;
                    oldScale[image.rectTransform] = image.rectTransform.localScale;
                }
                DrawBoard(step.Cells, oldPosition);

                bool forge = step.Cue == "forge", swap = step.Cue == "swap";
                List<Move> moves = new List<Move>();

                // New pieces in a column start stacked above it, one board
                // depth per new piece, and fall into place.
                int[] stack = new int[Run.Size];
                // Forge and swap frames keep new pieces in place, so only drop and refill frames
                // build column stacks.
                if (!forge && !swap)
                {
                    for (int c = 0; c < Run.Size; c++)
                    {
                        for (int r = 0; r < Run.Size; r++)
                        {
                            // Counts pieces in each column that had no image before this frame.
                            // Example: two new pieces in a column both start two board depths
                            // above their own targets.
                            if (step.Cells[r, c] != null && !oldScale.ContainsKey(pieces[step.Cells[r, c]].rectTransform)) { stack[c]++; }
                        }
                    }
                }

                for (int r = 0; r < Run.Size; r++)
                {
                    for (int c = 0; c < Run.Size; c++)
                    {
                        Piece piece = step.Cells[r, c];
                        if (piece == null) { continue; }
                        RectTransform tile = pieces[piece].rectTransform;
                        Vector2 to = tile.anchoredPosition;
                        // A piece is new when it had no recorded scale before this frame.
                        bool born = !oldScale.TryGetValue(tile, out Vector3 was);
                        Vector2 from = oldPosition[tile];
                        // The column stack replaces the 0.72-cell start that DrawBoard gave a new
                        // piece.
                        if (born && stack[c] > 0) { from = to + Vector2.up * stack[c] * BoardLayout.Depth(0); }
                        // A forged tower grows in place at its cell, with a glow burst in its
                        // material's colour.
                        if (born && forge) { from = to; battleEffects.Forge(BoardLayout.Center(r, c), MaterialGlow(piece.Kind), BoardLayout.Size(r) * 0.51f); }
                        // Pieces that did not move are left out, so they stay still.
                        if (!born && (to - from).sqrMagnitude < 0.01f) { continue; }
                        moves.Add(new Move { tile = tile, from = from, to = to,
                            before = born ? tile.localScale * (forge ? 0.20f : 0.86f) : was, after = tile.localScale, born = born });
                    }
                }
                // A frame that moved nothing goes straight to the next one, with no wait.
                if (moves.Count == 0) { continue; }

                float duration = swap ? 0.21f : forge ? 0.25f : 0.32f, since = motionTime;
                // Timed on motionTime, so opening a sheet in the middle of an animation freezes it
                // too.
                while (motionTime - since < duration)
                {
                    float progress = Mathf.Clamp01((motionTime - since) / duration);
                    foreach (Move move in moves)
                    {
                        Vector2 travel = move.to - move.from;
                        bool forged = forge && move.born;
                        // Falling pieces accelerate with 1.55·p², reaching their target at p ≈
                        // 0.80. The squash below then plays over the remaining 20%.
                        float eased = swap || forged ? Mathf.SmoothStep(0f, 1f, progress) : Mathf.Min(1f, progress * progress * 1.55f);
                        float hop = Mathf.Sin(progress * Mathf.PI);
                        Vector2 position = Vector2.Lerp(move.from, move.to, eased);
                        Vector3 scale = Vector3.Lerp(move.before, move.after, eased);
                        if (swap)
                        {
                            // Swapped pieces arc past each other with a slight lean.
                            position += new Vector2(-travel.y, travel.x).normalized * (hop * 13f);
                            move.tile.localRotation = Quaternion.Euler(0f, 0f, hop * Mathf.Clamp(-travel.x * 0.065f, -7f, 7f));
                        }
                        else if (forged) { scale *= 1f + 0.25f * Mathf.Sin(progress * Mathf.PI); }
                        else if (progress > 0.8f)
                        {
                            // The sine covers half a wave from p 0.8 to 1, so the squash and
                            // 4-unit rise peak at p 0.9 and end at zero.
                            float settle = Mathf.Sin((progress - 0.8f) * 5f * Mathf.PI);
                            scale = Vector3.Scale(scale, new Vector3(1f + 0.085f * settle, 1f - 0.12f * settle, 1f));
                            position += Vector2.up * (4f * settle);
                        }
                        move.tile.anchoredPosition = position;
                        move.tile.localScale = scale;
                    }
                    yield return null;
                }
                foreach (Move move in moves)
                {
                    // Snaps to the exact final values, so easing leftovers and lean never remain.
                    move.tile.anchoredPosition = move.to;
                    move.tile.localScale = move.after;
                    move.tile.localRotation = Quaternion.identity;
                }
            }
            animating = false;
            pieceShadows.SetVerticesDirty();
            playback = null;
            RefreshHud();
            // A playback that leaves no moves starts the 0.9 s auto-attack countdown.
            if (run.Phase == Phase.Arrange && run.Moves == 0) { nextAttack = 0.9f; }
        }

        // Matched pieces pull toward the merge cell and shrink away.
        private IEnumerator GatherPieces(BoardFrame step)
        {
            // MergeTargets maps each source cell (x column, y row) to the cell it merges into.
            // step.Cells still holds the pieces before the merge, so every source still has an
            // image.
            Sound(forgeSound);
            List<Move> moves = new List<Move>();
            foreach (KeyValuePair<Vector2Int, Vector2Int> merge in step.MergeTargets)
            {
                Vector2Int from = merge.Key, to = merge.Value;
                Piece source = step.Cells[from.y, from.x];
                RawImage image = pieces[source];
                RectTransform tile = image.rectTransform;
                Vector2 start = BoardLayout.Center(from.y, from.x);
                Vector2 mergeCenter = BoardLayout.Center(to.y, to.x);
                moves.Add(new Move { tile = tile, from = tile.anchoredPosition, to = mergeCenter - Vector2.up * 6f,
                    before = tile.localScale });
                // A 25% blend of the material's glow marks the merging pieces. DrawBoard resets
                // the tint later.
                image.color = Color.Lerp(Color.white, MaterialGlow(source.Kind), 0.25f);
                battleEffects.Gather(start, mergeCenter, MaterialGlow(source.Kind));
            }
            float since = motionTime;
            while (motionTime - since < 0.27f)
            {
                float progress = Mathf.Clamp01((motionTime - since) / 0.27f), eased = progress * progress;
                foreach (Move move in moves)
                {
                    move.tile.anchoredPosition = Vector2.Lerp(move.from, move.to, eased) + Vector2.up * 8f * Mathf.Sin(progress * Mathf.PI);
                    // The scale swells up to 18% in the middle and ends at 0.18 of the start. The
                    // next frame's DrawBoard removes or moves these images, so they are not
                    // restored here.
                    move.tile.localScale = move.before * (1f + 0.18f * Mathf.Sin(progress * Mathf.PI) - 0.82f * eased);
                }
                yield return null;
            }
        }

        private void OnWaveCleared()
        {
            // Only the battle page shows the banner.
            if (route != "Run") { return; }
            // Do not stop the gather/compact/refill presentation. The result is
            // announced over the still-playing board.
            StartCoroutine(AnnounceBattle(true));
        }

        // The banner stays opaque through its short hold and dissolves only
        // during its final 0.28s.
        private IEnumerator AnnounceBattle(bool victory)
        {
            // A newer banner replaces an older one immediately.
            Remove(battleAnnouncement);
            RectTransform banner = battleAnnouncement = Box(fx, victory ? "Wave victory" : "Defense begins", 0, 0, 360, 116);
            banner.pivot = new Vector2(0.5f, 0.5f);
            CanvasGroup watch = banner.gameObject.AddComponent<CanvasGroup>();
            // The banner never catches clicks, so play continues under it.
            watch.blocksRaycasts = false; watch.interactable = false;
            if (victory)
            {
                KeepLayer(banner, "workshopPlate", 8, 41, 344, 72);
                DrawPart(banner, "crown", 133 + 15, 0, 64, 54);
                KeepText(banner, "VICTORY", 21, 46, 318, 58, 46, TextAnchor.MiddleCenter).color = Hex("FFDC84");
            }
            else
            {
                KeepLayer(banner, "defendPlate", 12, 22, 336, 76);
                KeepLayer(banner, "defendCrest", 35, 34, 51, 53);
                // The defense banner names the current night.
                KeepText(banner, "NIGHT " + run.Day, 88, 28, 237, 60, 43, TextAnchor.MiddleCenter);
            }
            Sound(victory ? victoryChime : startHorn);
            float flareY = victory ? 77f : 59f;
            RectTransform left = Solid(banner, "Left flare", 10, flareY, 0, 2, Gold).rectTransform;
            // A right-edge pivot makes the left flare grow leftwards from its point, while the
            // right flare grows rightwards.
            left.pivot = new Vector2(1f, 1f);
            RectTransform right = Solid(banner, "Right flare", 350, flareY, 0, 2, Gold).rectTransform;
            // Victory appears over 0.24 s and holds until 0.97 s. The defense banner appears over
            // 0.15 s and holds until 0.78 s. Both then fade over 0.28 s, so the total lengths are
            // 1.25 s and 1.06 s.
            float began = motionTime, holdUntil = victory ? 0.97f : 0.78f;
            // The defense banner also ends early once the assault phase is over.
            while (banner && banner.gameObject.activeInHierarchy && (victory || run.Phase == Phase.Assault))
            {
                float elapsed = motionTime - began;
                if (elapsed >= holdUntil + 0.28f) { break; }
                float appear = Mathf.SmoothStep(0f, 1f, elapsed / (victory ? 0.24f : 0.15f));
                float retreat = Mathf.SmoothStep(0f, 1f, (elapsed - holdUntil) / 0.28f);
                watch.alpha = appear * (1f - retreat);
                banner.localScale = Vector3.one * Mathf.Lerp(victory ? 0.86f : 1f, 1f, appear);
                banner.anchoredPosition = victory
                    ? new Vector2(375f, 155f - 18f * (1f - appear) + 23f * retreat)
                    : new Vector2(375f - 62f * (1f - appear) + 24f * retreat, 144f);
                left.sizeDelta = right.sizeDelta = new Vector2(48f * appear * (1f - retreat), 2f);
                yield return null;
            }
            // Removes only its own banner, not one that has already replaced it.
            if (battleAnnouncement == banner) { Remove(banner); battleAnnouncement = null; }
        }

        // ------ Monster visuals ------

        private FoeView FoeVisual(Foe foe)
        {
            // Views are created on first need and reused afterwards. Bosses are drawn at 166,
            // Armor and Brute at 101, and the rest at 86 units.
            FoeView view;
            if (foes.TryGetValue(foe, out view)) { return view; }
            bool heavy = foe.Breed == Breed.Armor || foe.Breed == Breed.Brute;
            float visualSize = foe.Boss ? 166 : heavy ? 101 : 86;

            RectTransform root = Box(monsters, foe.Breed.ToString() + " movement", 0, 0, 0, 0);
            // A flat translucent oval, centred under the feet, at 62% of the body's width.
            IronPanel shadow = Round(root, "Ground shadow", -visualSize * 0.31f, -4, visualSize * 0.62f, 11, "170E16", "170E16", 6);
            shadow.top = shadow.bottom = shadow.border = new Color(0.045f, 0.025f, 0.045f, 0.45f);
            RawImage body = Image(root, foe.Breed.ToString(), Foe.Art[(int)foe.Breed], 0, 0, visualSize, visualSize);
            // Body pivot at the bottom centre, so root's origin is the monster's feet.
            body.rectTransform.pivot = new Vector2(0.5f, 0f);
            body.rectTransform.anchoredPosition = Vector2.zero;

            // The health bar sits 7 units above the top of the body and is 64% of its width.
            Image back = Solid(root, "Health track", -visualSize * 0.32f, -visualSize - 7f, visualSize * 0.64f, 5, Hex("3B2424"));
            Image front = Solid(back.transform, "Health", 0, 0, visualSize * 0.64f, 5, Hex("E37A53"));
            view = new FoeView { root = root, body = body, health = front.rectTransform, lastRow = foe.Row,
                phase = nextMotionSeed++ * 2.4f };
            foes.Add(foe, view);
            return view;
        }

        private void DrawFoes()
        {
            // Views are created only for living monsters at row 7.2 or less. Dying ones already
            // have views from OnHit.
            foreach (Foe f in run.Enemies) { if (f.Row <= 7.2f && f.Hp > 0) { FoeVisual(f); } }
            gone.Clear();

            foreach (KeyValuePair<Foe, FoeView> pair in foes)
            {
                Foe foe = pair.Key;
                FoeView view = pair.Value;
                // A monster that left the enemy list without a death time is removed at once. A
                // dying one is removed 0.19 s after its death time.
                if ((!run.Enemies.Contains(foe) && view.deadAt < 0) || (view.deadAt >= 0 && motionTime > view.deadAt + 0.19f)) { Remove(view.root); gone.Add(foe); continue; }

                // Monsters are placed at their feet and scaled with the row depth.
                float tileScale = BoardLayout.Size(foe.Row) / BoardLayout.FrontCell;
                view.root.anchoredPosition = Feet(foe);
                view.root.localScale = Vector3.one * tileScale;
                UpdateIceShell(view, foe);

                // Winged breeds hover and bob; heavy ones tread with a smaller bounce.
                bool winged = foe.Breed == Breed.Succubus || foe.Breed == Breed.Broodmother;
                bool heavy = foe.Boss || foe.Breed == Breed.Armor || foe.Breed == Breed.Brute;
                // The gait advances with distance walked rather than time, so a monster that
                // stands still stops bobbing. Heavy breeds take longer strides.
                view.phase += Mathf.Abs(view.lastRow - foe.Row) * (heavy ? 7.5f : 12f);
                view.lastRow = foe.Row;
                // Winged breeds float 8 units up, bobbing ±5. Walkers bounce by |sin|, up to 4
                // units for heavy breeds and 8 for the rest.
                float gait = Mathf.Sin(view.phase), hop = winged ? 8f + 5f * gait : Mathf.Abs(gait) * (heavy ? 4 : 8);
                // approach rises from 0 at row 0.55 to 1 at row -0.5, clamped. It lifts the body
                // by up to 10 units and stretches it 8% taller.
                float approach = Mathf.InverseLerp(0.55f, -0.5f, foe.Row);
                RectTransform visual = view.body.rectTransform;
                visual.anchoredPosition = new Vector2(gait * (winged ? 4 : 2), hop + 10f * approach * approach);
                visual.localRotation = Quaternion.Euler(0f, 0f, gait * (heavy ? 4 : 7));
                visual.localScale = new Vector3(1f + 0.042f * gait, 1f - 0.055f * gait + 0.080f * approach, 1f);

                Color tint = foe.Slow > 0 ? SlowTint : Color.white;
                float hurt = motionTime - view.hitAt;
                // hitAt may lie in the future while a shot is still in flight, so the flash waits
                // until it arrives and then lasts 0.16 s.
                if (view.hitAt >= 0 && hurt >= 0 && hurt < 0.16f)
                {
                    float pain = 1f - hurt / 0.16f;
                    visual.anchoredPosition += Vector2.down * (7f * pain);
                    tint = Color.Lerp(tint, HurtTint, pain);
                }
                // Over 0.19 s the body shrinks by 42%, turns 18 degrees and fades out.
                if (view.deadAt >= 0 && motionTime >= view.deadAt)
                {
                    float death = Mathf.Clamp01((motionTime - view.deadAt) / 0.19f);
                    visual.localScale *= 1f - 0.42f * death;
                    visual.localRotation *= Quaternion.Euler(0f, 0f, 18f * death);
                    tint.a = 1f - death;
                }
                view.body.color = tint;
                float healthWidth = ((RectTransform)view.health.parent).sizeDelta.x;
                // Health width is scaled by the remaining share of maximum health, clamped to
                // 0..1.
                view.health.sizeDelta = new Vector2(healthWidth * Mathf.Clamp01(foe.Hp / (float)foe.MaxHealth), 5);
            }
            foreach (Foe foe in gone) { foes.Remove(foe); }
        }

        // A frost shell is shown while a demon is slowed. It fades in when the
        // slow starts and out as the slow runs down.
        private void UpdateIceShell(FoeView view, Foe foe)
        {
            // The shell hides when the slow ends or the monster dies. It is kept, not destroyed,
            // so it can be shown again.
            if (!(foe.Slow > 0f) || foe.Hp <= 0)
            {
                if (view.iceShell && view.iceShell.gameObject.activeSelf) { view.iceShell.gameObject.SetActive(false); }
                return;
            }
            if (!view.iceShell)
            {
                // The shell is built once per monster, sized from the body's longer side and
                // raised by about half of it.
                float wide = Mathf.Max(view.body.rectTransform.rect.width, view.body.rectTransform.rect.height);
                float side = wide * 1.18f;
                RectTransform shell = Box(view.root, "Frost shell", 0, -wide * 0.49f, side, side);
                shell.pivot = new Vector2(0.5f, 0.5f);

                // Draw it just in front of the monster's body.
                shell.SetSiblingIndex(view.body.transform.GetSiblingIndex() + 1);
                view.iceShell = shell.gameObject.AddComponent<CanvasGroup>();
                view.iceShell.blocksRaycasts = false;
                BattleHalo frost = shell.gameObject.AddComponent<BattleHalo>();
                frost.color = Hex("8DE8FF");
                frost.raycastTarget = false;
                Image(shell, "Ice crystals", "frost_shell", side * 0.06f, side * 0.61f, side * 0.88f, side * 0.34f);
                view.chillAt = motionTime;
            }
            if (!view.iceShell.gameObject.activeSelf)
            {
                view.iceShell.gameObject.SetActive(true);
                // Each new slow restarts the fade-in from its own start time.
                view.chillAt = motionTime;
            }
            // Opacity is the lower of a 0.11 s fade-in and the remaining slow over 0.22 s.
            // Example: 0.11 s of slow left caps it at 0.5 before smoothing.
            float lifetime = Mathf.SmoothStep(0f, 1f, Mathf.Min((motionTime - view.chillAt) / 0.11f, foe.Slow / 0.22f));
            view.iceShell.alpha = lifetime;
            view.iceShell.transform.localScale = Vector3.one * Mathf.Lerp(0.83f, 1f, lifetime);
        }

        /// <summary>
        /// The impact point stands 34 units above the feet, or 61 for a boss, scaled with the row
        /// like the body.
        /// </summary>
        private Vector2 HitPoint(Foe foe) { return Feet(foe) + Vector2.up * (foe.Boss ? 61 : 34) * (BoardLayout.Size(foe.Row) / BoardLayout.FrontCell); }

        private Vector2 Muzzle(int r, int c, Kind kind, Vector2 destination)
        {
            // Frost fires from its cell centre. Other towers fire from a point pushed toward the
            // target by 32% of the cell size, or by 48% of the distance when the target is close.
            Vector2 source = BoardLayout.Center(r, c);
            if (kind == Kind.Frost) { return source; }
            return source + (destination - source).normalized * Mathf.Min(BoardLayout.Size(r) * 0.32f, Vector2.Distance(destination, source) * 0.48f);
        }

        // Fired is raised as a tower shoots; Hit arrives when the shot lands.
        private void OnFire(int r, int c, Foe foe, Piece tower)
        {
            // When run.ShotEnd is not null, it replaces the targeted monster as the end of the
            // shot.
            if (route != "Run") { return; }
            Vector2 destination = HitPoint(run.ShotEnd ?? foe), source = Muzzle(r, c, tower.Kind, destination);
            RawImage towerImage;
            if (pieces.TryGetValue(tower, out towerImage))
            {
                // Firing art is set to the shot's direction, which for a cannon fixes its facing
                // until the next shot.
                SetPieceArt(towerImage, tower, true);
                StartCoroutine(Kick(towerImage.rectTransform, (destination - source).normalized, tower.Kind));
            }
            battleEffects.Shoot(tower.Kind, source, destination);
            // The shot sound plays only while no other effect sound is playing.
            if (!effects.isPlaying) { Sound(shotSound); }
        }

        // A short recoil away from the firing direction.
        private IEnumerator Kick(RectTransform rt, Vector2 direction, Kind kind)
        {
            // Records the rest pose first, so the recoil can restore it exactly.
            Vector2 rest = rt.anchoredPosition;
            Vector3 scale = rt.localScale;
            float began = motionTime;
            while (rt && rt.gameObject.activeInHierarchy && motionTime - began < 0.18f)
            {
                float progress = Mathf.Clamp01((motionTime - began) / 0.18f);
                // Recoil rises over the first 20% and then decays quadratically. Example: at p 0.1
                // it is 0.707 × 0.81 ≈ 0.57, which is about 7.4 units for a cannon.
                float recoil = Mathf.Sin(Mathf.Min(1f, progress * 5f) * Mathf.PI * 0.5f) * (1f - progress) * (1f - progress);
                rt.anchoredPosition = rest - direction * recoil * (kind == Kind.Cannon ? 13f : 7f);
                rt.localScale = Vector3.Scale(scale, new Vector3(1f + 0.08f * recoil, 1f - 0.09f * recoil, 1f));
                yield return null;
            }
            // Restores the pose even when the loop ended early, unless the image has been
            // destroyed.
            if (rt) { rt.anchoredPosition = rest; rt.localScale = scale; }
        }

        private void OnHit(int r, int c, Foe foe, Kind kind, int damage)
        {
            // Hit arrives when the simulation applies damage. The visuals are delayed so they
            // match the shot seen in flight.
            if (route != "Run") { return; }
            Vector2 at = HitPoint(foe), destination = HitPoint(run.ShotEnd ?? foe);
            Vector2 origin = Muzzle(r, c, kind, destination);
            float full = BattleEffects.Flight(kind, Vector2.Distance(origin, destination));
            // progress is the share of the path to the shot's end where this monster stands, so a
            // monster hit halfway along a line reacts halfway through the flight time.
            float progress = kind == Kind.Frost ? 1f : Mathf.Clamp01(Vector2.Distance(origin, at) / Mathf.Max(1f, Vector2.Distance(origin, destination)));
            float travel = full * progress;
            battleEffects.Hit(kind, at, travel);
            // Frost shows its impact effect but no damage number or hurt flash.
            if (kind == Kind.Frost) { return; }
            FoeView visual = FoeVisual(foe);
            visual.hitAt = motionTime + travel;
            // A killing hit starts the death fade at the same moment the flash would start.
            if (foe.Hp <= 0) { visual.deadAt = visual.hitAt; }
            Text number = Label(fx, damage.ToString(), 0, 0, 80, 36, 20, Ink, TextAnchor.MiddleCenter, false, true);
            number.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(1.5f, -1.5f);
            // The number rises from the impact point once the delay has passed.
            StartCoroutine(FloatHit(number, at, travel));
        }

        private IEnumerator FloatHit(Text label, Vector2 at, float delay)
        {
            float began = motionTime + delay;
            Color tint = label.color;
            // The label stays hidden during the flight delay.
            label.enabled = false;
            while (label && label.gameObject.activeInHierarchy && motionTime < began + 0.36f)
            {
                float progress = (motionTime - began) / 0.36f;
                if (progress >= 0f)
                {
                    label.enabled = true;
                    // It rises 29 units over 0.36 s while its alpha falls as 1 - p².
                    label.rectTransform.anchoredPosition = at + new Vector2(-40, 28 + 29 * progress);
                    label.color = new Color(tint.r, tint.g, tint.b, 1f - progress * progress);
                }
                yield return null;
            }
            if (label) { Remove(label.rectTransform); }
        }

        private void OnGateHit(Foe foe)
        {
            if (route != "Run") { return; }
            // The ram starts at the monster's feet and lands 63% of the way across toward the
            // gate's metal, 20 units below it.
            Vector2 from = Feet(foe);
            // The ram lands on the gate's metal, a fixed point of the courtyard painting.
            Vector2 metalPoint = boardStage.InverseTransformPoint(courtyard.rectTransform.TransformPoint(courtyard.Point(CourtyardBackdrop.SealU, CourtyardBackdrop.SealV)));
            Vector2 target = new Vector2(
                Mathf.Lerp(from.x, metalPoint.x, 0.63f),
                metalPoint.y - 20);
            FoeView visual;
            // The walking view is removed, so only the ram sprite shows the monster.
            if (foes.TryGetValue(foe, out visual)) { Remove(visual.root); foes.Remove(foe); }
            RawImage body = Image(fx, "Gate attacker", Foe.Art[(int)foe.Breed], 0, 0, foe.Boss ? 146 : 82, foe.Boss ? 146 : 82);
            body.rectTransform.pivot = new Vector2(0.5f, 0f);
            body.rectTransform.anchoredPosition = from;
            // gateHitTime and the strike delay both equal the 0.17 s lunge in RamGate, so the
            // flash, shake and sound happen together.
            gateHitTime = motionTime + 0.17f;
            battleEffects.Strike(target + Vector2.up * 19f, foe.Boss, 0.17f);
            StartCoroutine(RamGate(body, from, target));
        }

        private IEnumerator RamGate(RawImage body, Vector2 from, Vector2 target)
        {
            // A 0.17 s lunge is followed by a 0.23 s withdrawal and fade. struck makes the sound
            // and vibration happen once.
            float began = motionTime; bool struck = false;
            while (body && body.gameObject.activeInHierarchy && motionTime - began < 0.40f)
            {
                float elapsed = motionTime - began;
                RectTransform rt = body.rectTransform;
                if (elapsed < 0.17f)
                {
                    float progress = elapsed / 0.17f;
                    rt.anchoredPosition = Vector2.Lerp(from, target, progress * progress) + Vector2.up * 10f * Mathf.Sin(progress * Mathf.PI);
                    rt.localScale = new Vector3(1f - 0.12f * progress, 1f + 0.17f * progress, 1f);
                    // The body tilts toward the side it lunges to, up to 12 degrees.
                    rt.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Sign(target.x - from.x) * 12f * progress);
                }
                else
                {
                    // Vibration respects the profile's haptics setting.
                    if (!struck) { struck = true; Sound(gateSound); if (profile.haptics) { Handheld.Vibrate(); } }
                    float withdraw = (elapsed - 0.17f) / 0.23f;
                    rt.anchoredPosition = target + Vector2.down * (20f * withdraw);
                    rt.localScale = Vector3.one * (1f - 0.35f * withdraw);
                    body.color = new Color(1f, 0.70f, 0.58f, 1f - withdraw);
                }
                yield return null;
            }
            if (body) { Remove(body.rectTransform); }
        }

        private void ShakeGate()
        {
            // A shake of 8 × 4 units decays linearly to zero over 0.24 s. Outside that window the
            // offset is zero, so each call also resets the gate.
            float elapsed = motionTime - gateHitTime;
            Vector2 offset = gateHitTime >= 0 && elapsed >= 0 && elapsed < 0.24f
                ? new Vector2(Mathf.Sin(77f * elapsed) * 8f, Mathf.Cos(94f * elapsed) * 4f) * (1f - elapsed / 0.24f)
                : Vector2.zero;
            courtyard.MoveGate(offset);
            gateFractures.rectTransform.anchoredPosition = fractureOrigin + offset;
        }

        private void ShowOver()
        {
            // KeepScene replaces the battle page. The result card reads the final totals from run.
            KeepScene("Over", "breach");
            KeepLayer(page, "defendBanner", 44, 374, 662, 115);
            KeepText(page, "GATE BROKEN", 96, 381, 558, 61, 46, TextAnchor.MiddleCenter);
            KeepText(page, "THE LORD BELOW IS FREE", 120, 472, 510, 42, 21, TextAnchor.MiddleCenter);
            Transform card = Panel(page, "Run results", 64, 540, 622, 345, "33251F", "A7824F", 12, "151315").transform;
            KeepText(card, "SCORE", 180, 16, 262, 29, 20, TextAnchor.MiddleCenter).color = Gold;
            KeepText(card, run.Score.ToString("N0"), 36, 46, 550, 66, 51, TextAnchor.MiddleCenter);
            Solid(card, "Rule", 32, 122, 558, 1, Hex("7E5B39"));
            ResultStat(card, 27, "shield", "Night reached", run.Day);
            ResultStat(card, 225, "swords", "Demons slain", run.Kills);
            ResultStat(card, 423, "tower", "Towers forged", run.Forged);
            Solid(card, "Rule", 32, 256, 558, 1, Hex("7E5B39"));
            DrawPart(card, "coins", 40, 273, 51, 49, true);
            KeepText(card, "Coins earned", 105, 266, 171, 32, 19, TextAnchor.MiddleLeft);
            KeepText(card, "+" + run.Earned, 105, 297, 171, 37, 26, TextAnchor.MiddleLeft);
            DrawPart(card, "shard", 332, 273, 49, 49, true);
            KeepText(card, "Soul shards", 399, 266, 173, 32, 19, TextAnchor.MiddleLeft);
            KeepText(card, "+" + run.EarnedShards, 399, 297, 173, 37, 26, TextAnchor.MiddleLeft);
            // Coin revive needs 300 coins and can be used once per run. Ad revive can be used once
            // per run and goes through Ad, so it applies only after a fully watched video.
            InscribedButton(page, run.UsedCoinRevive ? "COIN REVIVE USED" : "REVIVE  ·  300 COINS", 57, 919, 308, 81, () => Revive(false), false, !run.UsedCoinRevive && run.Available >= 300);
            InscribedButton(page, run.UsedAdRevive ? "AD REVIVE USED" : "REVIVE  ·  WATCH AD", 385, 919, 308, 81, () => Ad(() => Revive(true)), false, !run.UsedAdRevive);
            // Starts a fresh run and attaches it in place of the one that ended.
            InscribedButton(page, "TRY AGAIN", 176, 1030, 398, 106, StartGame, true, true, 36);
            InscribedButton(page, "BACK TO LOBBY", 235, 1156, 280, 70, ShowLobby);
        }

        private void ResultStat(Transform parent, int x, string icon, string label, int value)
        {
            // Each column is 172 units wide, with the icon centred above the label and the value.
            DrawPart(parent, icon, x + 64, 132, 46, 42, true);
            KeepText(parent, label, x, 178, 172, 30, 19);
            KeepText(parent, value.ToString("N0"), x, 208, 172, 42, 28);
        }

        private void Revive(bool ad)
        {
            // The battle page is rebuilt only when the run accepts the revive.
            if (!run.Revive(ad)) { return; }
            ShowBattle();
        }

        // ------ Sheets ------

        private void CloseSheet()
        {
            // Clears every piece of sheet state, so no later dismiss or toggle acts on a sheet
            // that has been closed.
            Remove(modal); modal = null;
            sheetBody = null;
            sheetDismissed = null;
            refreshMusicSwitch = null;
        }

        /// <summary>
        /// A sheet with an onDismiss handler goes back to its caller, for example the pause menu;
        /// any other sheet just closes.
        /// </summary>
        private void DismissSheet()
        {
            (sheetDismissed ?? new System.Action(CloseSheet))();
        }

        private void FitModalVeil()
        {
            // The veil is the modal's first child. It is sized in modal coordinates to the whole
            // canvas, so it also covers the area outside the safe zone.
            RectTransform veil = (RectTransform)modal.GetChild(0);
            Vector2 origin = modal.InverseTransformPoint(screen.TransformPoint(new Vector2(screen.rect.xMin, screen.rect.yMax)));
            Vector2 corner = modal.InverseTransformPoint(screen.TransformPoint(new Vector2(screen.rect.xMax, screen.rect.yMin)));
            veil.anchoredPosition = origin;
            veil.sizeDelta = new Vector2(corner.x - origin.x, origin.y - corner.y);
        }
        /// <summary>
        /// Shared scroll-sheet layout. contents draws rows into sheetBody using the bodyY cursor,
        /// and the content height then decides whether scrolling is needed. onDismiss, when given,
        /// replaces plain closing.
        /// </summary>
        private void Sheet(string title, System.Action contents, string footer = "CLOSE", System.Action footAction = null, bool closable = true, System.Action onDismiss = null, string skin = "citadel", int scrollBottomGap = 22)
        {
            LoadKeepArt();
            OpenKeepVeil();
            sheetDismissed = onDismiss;

            // KeepLayer fits the art inside this box, so top and height are read back afterwards
            // and follow the art's real aspect.
            RawImage scroll = KeepLayer(modal, skin, 43, 144, 664, 1044);
            scroll.name = title;
            float top = -scroll.rectTransform.anchoredPosition.y;
            float scrollHeight = scroll.rectTransform.rect.height;
            // The title sits at a skin-specific share of the scroll height. Example: if the art
            // fills 664×1044 with the citadel skin, the title is at 342.4, the body starts at
            // 401.4, the footer is at 1018, and the body is 594.6 units tall.
            float titleY = top + scrollHeight * (skin == "citadel" ? 0.190f : skin == "vault" ? 0.208f : 0.200f);
            float bodyTop = titleY + 59f;
            float footerY = top + scrollHeight - 170f;
            float bodyH = footerY - scrollBottomGap - bodyTop;
            KeepText(modal, title, 154, titleY - 33, 442, 66, 40, TextAnchor.MiddleCenter);
            if (closable) { ArtButton(modal, "×", "close", 615, (int)titleY - 63, 65, 65, DismissSheet); }
            RectTransform area = Box(modal, "Scroll area", 120, bodyTop, BodyW, bodyH);
            ScrollRect scroller = area.gameObject.AddComponent<ScrollRect>();
            scroller.horizontal = false; scroller.movementType = ScrollRect.MovementType.Clamped; scroller.scrollSensitivity = 34f;
            area.gameObject.AddComponent<RectMask2D>();
            // A transparent raycast target, so drags on empty parts of the body still scroll.
            Image catcher = area.gameObject.AddComponent<Image>();
            catcher.color = Color.clear; catcher.raycastTarget = true;
            sheetBody = Box(area, "Contents", 0, 0, BodyW, bodyH);
            scroller.viewport = area;
            scroller.content = sheetBody;
            // The cursor restarts at 6 for each sheet before its rows are drawn.
            bodyY = 6; contents();
            sheetBody.sizeDelta = new Vector2(BodyW, Mathf.Max(bodyH, bodyY + 6));
            // Scrolling turns on only when the rows plus a 6-unit margin overflow the body.
            scroller.vertical = (bodyY + 6) > bodyH;
            Solid(modal, "Footer rule", 123, footerY - 12, 504, 1, Hex("765738"));
            InscribedButton(modal, footer, 184, footerY, 382, 100, footAction ?? DismissSheet, true, true, 28);
        }

        private Button InscribedButton(Transform parent, string caption, float x, float y, float w, float h, System.Action action, bool primary = false, bool enabled = true, int font = 22)
        {
            Button button = Hotspot(parent, caption, x, y, w, h, action);
            // Primary buttons use the play art and others use bronze. The art is fitted inside the
            // box, so the label is laid out from its real size.
            RawImage art = DrawPart(button.transform, primary ? "play" : "bronze", 0, 0, w, h, true);
            button.targetGraphic = art;
            button.transition = Selectable.Transition.ColorTint;
            var colors = button.colors;
            colors.pressedColor = Hex("C59A76");
            colors.disabledColor = Hex("73665C");
            button.colors = colors;
            button.interactable = enabled;

            Vector2 size = art.rectTransform.sizeDelta;
            Text label = KeepText(art.transform, caption, 12, 2, size.x - 24, size.y - 6, font, TextAnchor.MiddleCenter);
            label.resizeTextForBestFit = false;
            // Shrink the caption so it fits inside the button's rim.
            float fit = Mathf.Min(1f, (size.x - 28f) / Mathf.Max(1f, label.preferredWidth));
            label.fontSize = Mathf.Max(1, Mathf.FloorToInt(font * fit));
            if (!enabled) { label.color = Hex("C2AF9A"); }
            return button;
        }

        private void Note(string value, float height = 78)
        {
            // Each helper advances bodyY by its own height plus a gap: a note by its height plus
            // 8, a stat by 57, a choice by 82, a product by 97 and a feature by 106.
            Text text = KeepText(sheetBody, value, 12, bodyY, 486, height, 23, TextAnchor.MiddleLeft);
            text.fontStyle = FontStyle.Normal;
            bodyY += height + 8;
        }

        private void Stat(string k, string v, string icon = null)
        {
            // The key text starts further right when an icon is shown in front of it.
            int textX = icon == null ? 10 : 61;
            if (icon != null) { DrawPart(sheetBody, icon, 12, bodyY + 6, 38, 40, true); }
            KeepText(sheetBody, k, textX, bodyY, 314 - textX, 52, 23, TextAnchor.MiddleLeft);
            KeepText(sheetBody, v, 315, bodyY, 185, 52, 24, TextAnchor.MiddleRight).color = Gold;
            Solid(sheetBody, "Divider", 9, bodyY + 53, 492, 1, Hex("634B35"));
            bodyY += 57;
        }

        private void Choice(string label, System.Action action, bool enabled = true)
        {
            InscribedButton(sheetBody, label, 42, bodyY, 426, 76, action, false, enabled);
            bodyY += 82;
        }

        private void Product(int tier, int price, System.Action action, bool enabled)
        {
            // A chest offer: icon, name, extra moves and a price button. Tier is counted from 1.
            Transform row = Panel(sheetBody, "Supply", 36, bodyY, 438, 90, "372820", "765739", 8, "1A1717").transform;
            DrawPart(row, ChestIcons[tier - 1], 12, 8, 65, 74, true);
            KeepText(row, Rules.ChestNames[tier - 1], 85, 9, 178, 41, 23, TextAnchor.MiddleLeft);
            KeepText(row, "+" + Rules.ChestMoves[tier - 1] + " moves", 85, 48, 178, 35, 20, TextAnchor.MiddleLeft).color = Gold;
            InscribedButton(row, price + " COINS", 270, 15, 156, 60, action, false, enabled, 18);
            bodyY += 97;
        }

        private void FeatureStat(string icon, string label, string value)
        {
            DrawPart(sheetBody, icon, 21, bodyY + 7, 78, 70, true);
            KeepText(sheetBody, label, 119, bodyY + 2, 363, 32, 19, TextAnchor.MiddleLeft).color = Gold;
            KeepText(sheetBody, value, 118, bodyY + 32, 364, 52, 39, TextAnchor.MiddleLeft);
            Solid(sheetBody, "Rule", 9, bodyY + 93, 492, 1, Hex("8D6B43"));
            bodyY += 106;
        }

        private void PauseSheet()
        {
            // Not available during playback or while the rest choice is waiting.
            if (animating || run.Phase == Phase.RestChoice) { return; }
            // 266 extra units make room for the stats and the settings rows.
            OpenCompactMenu("PAUSED", true, null, 266);
            PauseStat(124, "swords", "NIGHT", run.Day.ToString());
            PauseStat(293, "crown", "SCORE", run.Score.ToString("N0"));
            PauseStat(462, "shield", "SEAL", run.Plates + " / " + run.MaxPlates);
            int arranged = 0;
            // Counts towers on the board. Empty cells count as not towers.
            foreach (Piece piece in run.Board) { if (piece?.Tower == true) { arranged++; } }
            Solid(modal, "Ledger rule", 130, 545, 490, 1, Hex("705238"));
            KeepText(modal, "Moves left", 123, 554, 242, 30, 21, TextAnchor.MiddleCenter);
            KeepText(modal, run.Phase == Phase.Rest ? "Unlimited" : run.Moves.ToString(), 123, 580, 242, 40, 27, TextAnchor.MiddleCenter);
            KeepText(modal, "Gear on board", 385, 554, 242, 30, 21, TextAnchor.MiddleCenter);
            KeepText(modal, arranged.ToString(), 385, 580, 242, 40, 27, TextAnchor.MiddleCenter);
            Solid(modal, "Settings rule", 130, 632, 490, 1, Hex("705238"));
            SettingsRows(645, 78);
            // RESUME just closes the sheet. The battle carries on because motionTime starts
            // advancing again.
            Button resume = ArtButton(modal, "RESUME", "play", 205, 894, 340, 90, CloseSheet, true);
            KeepText(resume.transform, "RESUME", 14, 5, 312, 75, 34, TextAnchor.MiddleCenter);
            Button howTo = LayeredButton(modal, "HOW TO PLAY", "walletPlate", 147, 994, 212, 71, Help);
            KeepText(howTo.transform, "HOW TO PLAY", 8, 7, 196, 54, 20, TextAnchor.MiddleCenter);
            Button end = LayeredButton(modal, "END RUN", "walletPlate", 391, 994, 212, 71, ConfirmEndRun);
            KeepText(end.transform, "END RUN", 8, 7, 196, 54, 20, TextAnchor.MiddleCenter);
        }

        private void PauseStat(int x, string icon, string caption, string value)
        {
            DrawPart(modal, icon, x + 57, 411, 50, 48, true);
            KeepText(modal, caption, x, 462, 164, 30, 19, TextAnchor.MiddleCenter).color = Gold;
            KeepText(modal, value, x, 491, 164, 48, 34, TextAnchor.MiddleCenter);
        }

        private void ConfirmEndRun()
        {
            // The dismiss handler returns to the pause menu instead of closing.
            OpenCompactMenu("END THIS RUN?", true, PauseSheet);
            DrawPart(modal, "coins", 330, 551, 90, 74, true);
            KeepText(modal, "Return to your keep and bank this run’s earnings.", 136, 640, 478, 87, 26);
            // The run is quit before the lobby is shown, so the lobby displays the banked totals.
            InscribedButton(modal, "END RUN & BANK", 194, 755, 362, 94, delegate { run.Quit(); ShowLobby(); }, true, true, 27);
            InscribedButton(modal, "BACK", 267, 866, 216, 66, PauseSheet, false, true, 22);
        }

        private void RestSheet()
        {
            // This sheet cannot be closed, so one of its two choices is the only way out. Both
            // tell the run the choice and rebuild the battle page.
            Sheet("BOSS SLAIN", delegate
            {
                FeatureStat("crown", "BOSS DEFEATED", "Night " + run.Day);
                Note("Take a rest night to rearrange your defence and repair the seal.", 77);
                Stat("Moves", "Unlimited", "boots");
                Stat("New material", "None", "hammer");
                Stat("After DONE", "Horde attacks", "swords");
                Choice("KEEP FIGHTING", delegate
                {
                    run.ChooseRest(false);
                    ShowBattle();
                }, true);
            }, "TAKE REST NIGHT", delegate { run.ChooseRest(true); ShowBattle(); },
                false, skin: "profile", scrollBottomGap: 22);
        }

        private void SealSheet()
        {
            if (animating) { return; }
            bool rest = run.Phase == Phase.Rest;
            // The upgrade costs 500 at level 1 and 250 more per level. Example: level 7 costs
            // 2000.
            int upgradeCost = 500 + 250 * (profile.gateLevel - 1);
            Sheet("GATE SEAL", delegate
            {
                FeatureStat("shield", "SEAL INTEGRITY", run.Plates + " / " + run.MaxPlates);
                Stat("Permanent level", profile.gateLevel + " / 8", "tower");
                Stat("Coins", run.Available.ToString(), "coins");
                // Coin repairs and upgrades need a rest night. The ad repair depends only on
                // run.CanWatchRepairAd.
                Note(rest ? "Restore two stones or permanently raise the seal limit." : "A rewarded video can mend two stones once per run. Coin repairs and upgrades open on a rest night.");
                Choice("MEND +2   ·   200 COINS", delegate
                {
                    run.Repair(false);
                    RefreshHud();
                    // Reopening the sheet redraws its values and buttons after the purchase.
                    SealSheet();
                }, rest && run.Plates < run.MaxPlates && run.Available >= 200);
                Choice("MEND +2   ·   WATCH AD", () => WatchRepairAd(true), run.CanWatchRepairAd);
                Choice("UPGRADE   ·   " + upgradeCost + " COINS", delegate
                {
                    run.UpgradeGate();
                    RefreshHud();
                    SealSheet();
                }, rest && profile.gateLevel < 8 && run.Available >= upgradeCost);
            }, "CLOSE");
        }

        private void WatchRepairAd(bool returnToSeal)
        {
            // The run is captured before the ad plays, so the reward is dropped if a different run
            // is current when the video ends.
            Run damagedRun = run;
            if (!damagedRun.CanWatchRepairAd) { return; }
            Ad(delegate
            {
                if (run != damagedRun || !run.Repair(true)) { return; }
                RefreshHud();
                if (returnToSeal) { SealSheet(); }
            });
        }

        private void GearSheet(int r, int c)
        {
            // Opened only from TapCell for a cell that holds a tower.
            Piece piece = run.Board[r, c];
            // The four tower kinds follow Cannon in Kind. k indexes the effect text, Rules.Damage
            // and Rules.Cooldown in that same order.
            int k = piece.Kind - Kind.Cannon;
            string[] effect = { "Fires along one side of this row. All targets on that side are hit.", "Fires up or down this lane, including the approach to the board.", "Targets the nearest demon in the surrounding 3 × 3 area.", "Slows every demon on its square by half for one second." };
            Sheet(piece.Kind.ToString().ToUpperInvariant(), delegate
            {
                RawImage preview = Image(sheetBody, piece.Art, piece.Art, 184, 3, 142, 126);
                // The preview copies the board tile's uvRect, so a mirrored cannon looks the same
                // in the sheet.
                if (pieces.TryGetValue(piece, out RawImage boardTile)) { preview.uvRect = boardTile.uvRect; }
                bodyY = 134;
                Note(effect[k]);
                Stat("Tier", piece.Tier + " / 3", "tower");
                Stat("Damage", Rules.Damage[k, piece.Tier - 1].ToString(), "swords");
                Stat("Cooldown", Rules.Cooldown[k].ToString("0.00") + " s", "scope");
                bodyY += 28;
                Choice("DEMOLISH  ·  +25 COINS", delegate
                {
                    // The sheet closes before the board changes, so PlayBoard can animate the
                    // removal at once.
                    CloseSheet(); run.Demolish(r, c); PlayBoard();
                }, true);
            }, "KEEP");
        }

        private void Merchant()
        {
            // Blocked during playback, during the guide and while the rest choice is waiting.
            if (animating || tutorial >= 0 || run.Phase == Phase.RestChoice) { return; }
            Sheet("MERCHANT", delegate
            {
                FeatureStat("coins", "AVAILABLE COINS", run.Available.ToString("N0"));
                for (int i = 0; i < 3; i++)
                {
                    int tier = i + 1, price = Rules.ChestPrice[i];
                    // Chests can be bought only while arranging and when affordable. A successful
                    // purchase closes the sheet and animates the new chest.
                    Product(tier, price, delegate { if (run.BuyChest(tier)) { CloseSheet(); PlayBoard(); Toast("CHEST PURCHASED"); } }, run.CanArrange && run.Available >= price);
                }
                bodyY += 16;
                // The free tower can be claimed once per run, and only while arranging.
                Choice(run.UsedTowerAd ? "TOWER CLAIMED" : "RANDOM TOWER  ·  WATCH AD", delegate
                {
                    Ad(delegate { if (run.AdTower()) { PlayBoard(); } else { Toast("NO SPACE FOR A TOWER"); } });
                }, run.CanArrange && !run.UsedTowerAd);
            }, footAction: DismissSheet, skin: "vault", scrollBottomGap: 6);
        }

        // ------ Meta ------

        private static long Now { get { return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
        /// <summary>
        /// Seconds left of a six-hour (21600 s) cooldown, never below zero.
        /// </summary>
        private static long WaitForAd(long last) { return System.Math.Max(0, last + 21600L - Now); }
        /// <summary>
        /// Shows the reward text when ready, otherwise the remaining time. Example: 18000 s left
        /// shows "AVAILABLE IN 05:00". The colon is escaped because TimeSpan formats treat it as a
        /// literal.
        /// </summary>
        private static string AdLabel(string reward, long wait) { return wait == 0 ? reward : "AVAILABLE IN " + System.TimeSpan.FromSeconds(wait).ToString("hh\\:mm"); }

        private void CoinStore()
        {
            Sheet("COIN STORE", delegate
            {
                FeatureStat("coins", "WALLET BALANCE", profile.coins.ToString("N0"));
                Choice("CHEST VAULT", Vault);
                long wait = WaitForAd(profile.lastCoinAd);
                Choice(AdLabel("WATCH AD  ·  +120 COINS", wait), delegate
                {
                    // The cooldown is checked again when the reward arrives, because the video
                    // takes time. The lobby and then the store are rebuilt so the wallet shows the
                    // new balance.
                    Ad(delegate { if (WaitForAd(profile.lastCoinAd) == 0) { profile.lastCoinAd = Now; profile.coins += 120; profile.Record(120, "Rewarded ad"); profile.Save(); } ShowLobby(); CoinStore(); });
                }, wait == 0);
                Note("Coin packs are a preview in this edition.", 64);
                if (profile.ledger.Count > 0) { KeepText(sheetBody, "RECENT TRANSACTIONS", 12, bodyY, 486, 37, 20, TextAnchor.MiddleLeft).color = Gold; bodyY += 42; }
                // Each ledger line is listed in the order stored in the profile.
                foreach (string line in profile.ledger) { Note(line, 45); }
            }, footAction: DismissSheet, skin: "vault", scrollBottomGap: 22);
        }

        private void Rank(bool byScore)
        {
            // Shows the loading state at once, then asks for standings.
            DrawRank(byScore, null);
            RectTransform loading = modal;
            GameCenterRanks.Load(byScore, profile, result =>
            {
                // A late result is drawn only if this component still exists and the same sheet is
                // still open, so it never replaces a sheet the player has since opened.
                if (this && loading && modal == loading) { DrawRank(byScore, result); }
            });
        }

        private void DrawRank(bool byScore, RankResult result)
        {
            Sheet(byScore ? "TOTAL SCORE" : "BEST NIGHT", delegate
            {
                // The first row always switches between the score view and the night view.
                Choice(byScore ? "SHOW BY NIGHT" : "SHOW BY SCORE", () => Rank(!byScore), true);
                // Three non-list states: still loading, an error with a retry button, and no
                // entries.
                if (result == null) { Note("Loading standings…"); return; }
                if (!string.IsNullOrEmpty(result.error)) { Note(result.error, 108); Choice("RETRY", () => Rank(byScore), true); return; }
                if (result.entries == null || result.entries.Length == 0) { Note("No scores yet. Finish a run to enter the rankings."); return; }
                foreach (RankEntry entry in result.entries)
                {
                    if (entry.mine) { Panel(sheetBody, "Your standing", 1, bodyY, 508, 58, "443122", "AC814D", 5, "2B201B"); }
                    if (entry.rank == 1) { DrawPart(sheetBody, "crown", 9, bodyY + 8, 45, 40, true); }
                    else { KeepText(sheetBody, entry.rank.ToString(), 4, bodyY, 66, 58, 23, TextAnchor.MiddleCenter).color = Gold; }
                    // Rich text is off, so player names are shown literally.
                    KeepText(sheetBody, entry.name + (entry.mine ? " (you)" : ""), 73, bodyY, 235, 58, 23, TextAnchor.MiddleLeft).supportRichText = false;
                    KeepText(sheetBody, (byScore ? "" : "Night ") + entry.score.ToString("N0"), 313, bodyY, 183, 58, 23, TextAnchor.MiddleRight).color = Gold;
                    Solid(sheetBody, "Rank rule", 12, bodyY + 58, 486, 1, Hex("5E4936"));
                    bodyY += 63;
                }
            }, footAction: DismissSheet, skin: "profile", scrollBottomGap: 22);
        }

        private void SetGameCenterProfile(string playerID, string displayName, byte[] png)
        {
            // The photo is dropped when the player changes or an explicit empty image arrives. A
            // null image keeps the current player's photo.
            if (displayedPlayerID != playerID || (png != null && png.Length == 0))
            {
                Destroy(gameCenterPhoto);
                gameCenterPhoto = null;
            }
            displayedPlayerID = playerID;
            gameCenterName = displayName;
            if (png != null && png.Length > 0)
            {
                Texture2D photo = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // A new photo replaces the old one only when it decodes. A failed decode is
                // destroyed and the old photo is kept.
                if (ImageConversion.LoadImage(photo, png, true))
                {
                    Destroy(gameCenterPhoto);
                    gameCenterPhoto = photo;
                }
                else { Destroy(photo); }
            }
            // The header and any open profile sheet update at once.
            RefreshPlayerIdentity();
        }

        private void RefreshPlayerIdentity()
        {
            // The platform name, if not blank, takes precedence over the profile name.
            string name = string.IsNullOrWhiteSpace(gameCenterName) ? profile.name : gameCenterName;
            if (headerName) { headerName.text = name; }
            if (profileName) { profileName.text = name; }
            UpdatePlayerPortrait(headerPortrait);
            UpdatePlayerPortrait(profilePortrait);
            // The local avatar picker is hidden while a platform photo is shown.
            if (avatarChoices) { avatarChoices.gameObject.SetActive(!gameCenterPhoto); }
        }

        private void UpdatePlayerPortrait(RawImage image)
        {
            // Portraits may not exist on the current page, so missing images are skipped.
            if (!image) { return; }
            if (gameCenterPhoto)
            {
                image.texture = gameCenterPhoto;
                image.uvRect = new Rect(0, 0, 1, 1);
            }
            else
            {
                int portrait = System.Array.IndexOf(PortraitIds, profile.avatar);
                // Relies on keepParts already being loaded, which KeepPortrait ensures before any
                // portrait exists.
                SetArtPart(image, keepParts["avatar" + portrait]);
            }
        }

        private void Help()
        {
            // Reachable only from the pause menu, so both BACK and close return there.
            Sheet("HOW TO PLAY", delegate
            {
                for (int i = 0; i < GuideTitle.Length; i++)
                {
                    DrawPart(sheetBody, GuideIcons[i], 9, bodyY + 2, 44, 46, true);
                    KeepText(sheetBody, (i + 1) + ".  " + GuideTitle[i], 67, bodyY, 430, 48, 23, TextAnchor.MiddleLeft).color = Gold;
                    bodyY += 50; Note(GuideBody[i], 86); Solid(sheetBody, "Guide rule", 12, bodyY, 486, 1, Hex("614831")); bodyY += 14;
                }
                Note("A normal demon breaks one seal stone. A Boss reaching the gate breaks the entire seal.", 82);
            }, "BACK", onDismiss: PauseSheet, skin: "citadel", scrollBottomGap: 22);
        }

        // ------ Keep art ------

        private void LoadKeepArt()
        {
            // The atlas and layout load once. Clearing before refilling avoids duplicate keys if
            // the atlas has to be loaded again.
            if (keepAtlas && keepParts.Count > 0) { return; }
            keepParts.Clear();
            keepAtlas = Art("Keep/controls");
            KeepLayout layout = JsonUtility.FromJson<KeepLayout>(Resources.Load<TextAsset>("DevilArt/Keep/layout").text);
            foreach (ArtPart part in layout.parts) { keepParts.Add(part.key, part); }
        }

        private void KeepScene(string routeName, string painting)
        {
            // NewPage comes first, so the backdrop is placed on the new page and fitted to the
            // current screen.
            NewPage(routeName);
            LoadKeepArt();
            keepBackdrop = Box(page, "Keep scenery", 0, 0, 750, 1334).gameObject.AddComponent<KeepBackdrop>();
            keepBackdrop.SetPainting(Art("Keep/" + painting));
            keepBackdrop.Fit(page, screen);
        }

        private RawImage DrawPart(Transform parent, string art, float x, float y, float w, float h, bool contain = false)
        {
            // Throws if the key is not in the layout, so every art name must exist in the layout
            // JSON.
            ArtPart part = keepParts[art];
            if (contain)
            {
                // Fit the part inside the box, keeping its aspect ratio.
                float scale = Mathf.Min(w / part.w, h / part.h);
                x += (w - part.w * scale) * 0.5f; y += (h - part.h * scale) * 0.5f;
                w = part.w * scale; h = part.h * scale;
            }
            RawImage image = Box(parent, art, x, y, w, h).gameObject.AddComponent<RawImage>();
            SetArtPart(image, part);
            image.raycastTarget = false;
            return image;
        }

        private void SetArtPart(RawImage image, ArtPart part)
        {
            // The atlas pixel rectangle is turned into a normalized uvRect.
            image.texture = keepAtlas;
            image.uvRect = new Rect(part.u / (float)keepAtlas.width, part.v / (float)keepAtlas.height,
                part.w / (float)keepAtlas.width, part.h / (float)keepAtlas.height);
        }

        private Button ArtButton(Transform parent, string name, string art, int x, int y, int w, int h, System.Action action, bool enabled = true)
        {
            // Without contain, the art stretches to the exact button box.
            RawImage button = DrawPart(parent, art, x, y, w, h);
            button.name = name; button.raycastTarget = true;
            Button component = button.gameObject.AddComponent<Button>();
            component.targetGraphic = button;
            var colors = component.colors; colors.pressedColor = Hex("CBA079"); colors.disabledColor = Hex("837E79"); component.colors = colors; component.interactable = enabled;
            // Each press plays the tap sound before running the action.
            component.onClick.AddListener(() => { Sound(tapSound); action(); });
            return component;
        }

        private RawImage KeepLayer(Transform parent, string art, int x, int y, int w, int h)
        {
            // Keep art is loaded from its own folder and fitted inside the box.
            return Image(parent, art, "Keep/" + art, x, y, w, h);
        }

        // A transparent large hit-target may surround opaque medieval chrome
        // without painting a rectangle over it.
        private Button LayeredButton(Transform parent, string name, string plate, int x, int y, int w, int h, System.Action action)
        {
            // The plate is the button's tint target, so presses darken the art while the hit area
            // stays transparent.
            Button button = Hotspot(parent, name, x, y, w, h, action);
            button.targetGraphic = KeepLayer(button.transform, plate, 0, 0, w, h);
            button.transition = Selectable.Transition.ColorTint;
            var colors = button.colors;
            colors.pressedColor = Hex("CBA079");
            colors.disabledColor = Hex("837E79");
            button.colors = colors;
            return button;
        }

        private Text KeepText(Transform parent, string value, float x, float y, float w, float h, int size, TextAnchor align = TextAnchor.MiddleCenter)
        {
            // Serif, bold text with a dark drop shadow. Best fit shrinks it down to at most 14
            // points, or to its own size when that is smaller.
            Text text = Label(parent, value, x, y, w, h, size, Ink, align, true, true);
            text.name = "Inscription";
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = Mathf.Min(size, 14);
            text.resizeTextMaxSize = size;
            Shadow shadow = text.gameObject.AddComponent<Shadow>();
            shadow.effectDistance = new Vector2(1f, -2f);
            shadow.effectColor = new Color(0.05f, 0.018f, 0.012f, 0.92f);
            return text;
        }

        private RawImage KeepPortrait(Transform parent, string name, int id, float x, float y, float side)
        {
            LoadKeepArt();
            // An outer rim holds an inner circle mask inset by 2 units. The mask's own graphic is
            // hidden, so only the clipped avatar shows.
            IronPanel face = Round(Round(parent, name, x, y, side, side, "221811", "B68A4B", side / 2f).transform,
                "Portrait mask", 2, 2, side - 4, side - 4, "261D17", "261D17", side / 2f);
            face.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            return DrawPart(face.transform, "avatar" + System.Array.IndexOf(PortraitIds, id), 0, 0, side - 4, side - 4);
        }

        // ------ Core navigation ------

        private void ShowStart()
        {
            // The start screen has a single PLAY button leading to the lobby.
            KeepScene("Start", "launch");
            Button play = ArtButton(page, "PLAY", "play", 130, 949, 490, 128, ShowLobby, true);
            KeepText(play.transform, "PLAY", 18, 4, 454, 112, 72, TextAnchor.MiddleCenter);
        }

        private void ShowLobby()
        {
            // The lobby is rebuilt from the profile each time, which is why purchases call
            // ShowLobby before reopening their sheet.
            KeepScene("Lobby", "keep");
            Panel(page, "Warden nameplate", 56, 62, 211, 57, "28201D", "96703F", 13, "161317");
            headerPortrait = KeepPortrait(page, "Warden portrait", profile.avatar, 24, 46, 86);
            headerName = KeepText(page, profile.name, 110, 66, 143, 46, 29, TextAnchor.MiddleCenter);
            RefreshPlayerIdentity();
            // The profile hotspot is added after the nameplate, so it sits on top and catches taps
            // on the whole plate.
            Hotspot(page, "Open profile", 19, 39, 251, 98, ProfileSheet);

            Button wallet = LayeredButton(page, "Gold wallet", "walletPlate", 468, 54, 192, 70, CoinStore);
            KeepLayer(wallet.transform, "walletCoin", 17, 18, 35, 35);
            KeepText(wallet.transform, profile.coins.ToString(), 57, 8, 116, 51, 27, TextAnchor.MiddleCenter);
            ArtButton(page, "Game menu", "gear", 672, 59, 59, 59, Settings, true);

            KeepText(page, "YOUR KEEP", 119, 595, 512, 79, 58, TextAnchor.MiddleCenter);
            IronPanel rail = Panel(page, "Garrison statistics", 36, 673, 678, 91, "322724", "A17A48", 12, "19171A");
            // The seal shows 5 stones plus 2 per gate level above 1, for example 9 at level 3.
            // March adds workshop node 0 to 5, and temper shows 8% per level of node 2.
            LobbyStat(rail.transform, 0, "shield", "SEAL", (5 + 2 * (profile.gateLevel - 1)).ToString());
            LobbyStat(rail.transform, 1, "boots", "MARCH", (5 + profile.workshop[0]).ToString());
            LobbyStat(rail.transform, 2, "hammer", "TEMPER", "+" + (8 * profile.workshop[2]) + "%");
            LobbyStat(rail.transform, 3, "tower", "VANGUARD", profile.workshop[1].ToString());

            Button defend = LayeredButton(page, "DEFEND THE GATE", "defendPlate", 29, 768, 692, 184, StartGame);
            KeepLayer(defend.transform, "defendCrest", 49, 42, 96, 100);
            KeepText(defend.transform, "DEFEND THE GATE", 146, 49, 500, 86, 49, TextAnchor.MiddleCenter);

            Button forge = LayeredButton(page, "WORKSHOP", "workshopPlate", 163, 956, 424, 102, Workshop);
            KeepLayer(forge.transform, "workshopAnvil", 29, 17, 108, 67);
            KeepText(forge.transform, "WORKSHOP", 137, 11, 252, 44, 33, TextAnchor.MiddleCenter);
            DrawPart(forge.transform, "shard", 223, 56, 22, 29, true);
            KeepText(forge.transform, profile.shards.ToString(), 252, 51, 93, 38, 25, TextAnchor.MiddleLeft);

            KeepText(page, "BEST NIGHT  " + profile.bestNight, 255, 1072, 240, 44, 23, TextAnchor.MiddleCenter);
            Button rankings = Hotspot(page, "RANK", 302, 1139, 146, 153, () => Rank(false));
            rankings.targetGraphic = DrawPart(rankings.transform, "crown", 17, 4, 112, 108, true);
            KeepText(rankings.transform, "RANK", 0, 113, 146, 36, 25, TextAnchor.MiddleCenter);
        }

        private void LobbyStat(Transform rail, int index, string art, string label, string value)
        {
            // Columns are 165 units apart. Every column except the first gets a divider on its
            // left.
            int x = 8 + 165 * index;
            DrawPart(rail, art, x + 3, 18, 54, 55, true);
            KeepText(rail, label, x + 58, 11, 102, 30, 16, TextAnchor.MiddleCenter);
            KeepText(rail, value, x + 58, 39, 102, 42, 28, TextAnchor.MiddleCenter);
            if (index > 0) { Solid(rail, "Divider", x - 3, 16, 1, 58, Hex("70533A")); }
        }

        private void OpenKeepVeil()
        {
            // Any open sheet is closed first, so only one modal exists at a time.
            CloseSheet();
            modal = Box(frame, "Modal", 0, 0, 750, 1334);
            // The veil is a raycast target, so taps cannot reach the page beneath.
            Solid(modal, "Veil", 0, 0, 750, 1334, new Color(0.02f, 0.015f, 0.020f, 0.75f), true);
            FitModalVeil();
        }

        private void OpenKeepSheet(string name, string skin, string title)
        {
            OpenKeepVeil();
            // Full keep sheets use one fixed panel box. Only the title height depends on the skin.
            RawImage panel = Box(modal, name, 41, 157, 668, 1000).gameObject.AddComponent<RawImage>();
            panel.raycastTarget = false;
            panel.texture = Art("Keep/" + skin);
            float titleY = skin == "profile" ? 323f : 335f;
            KeepText(modal, title, 129, titleY, 492, 73, 46, TextAnchor.MiddleCenter);
            ArtButton(modal, "CLOSE", "close", 619, (int)titleY - 25, 72, 72, CloseSheet);
        }

        private void OpenCompactMenu(string title, bool closable = true, System.Action onDismiss = null, int extraHeight = 0)
        {
            LoadKeepArt();
            OpenKeepVeil();
            sheetDismissed = onDismiss;
            // Half of the extra height goes above the card. Example: 266 extra moves the card top
            // from 334 to 201 and makes it 932 tall.
            int above = extraHeight / 2;

            // Extra height grows the card evenly above and below.
            Image panel = Box(modal, title, 49, 334 - above, 652, 666 + extraHeight).gameObject.AddComponent<Image>();
            panel.sprite = Resources.Load<Sprite>("DevilArt/Keep/menu");
            // A sliced sprite keeps the frame's corners sharp at any height.
            panel.type = UnityEngine.UI.Image.Type.Sliced;
            panel.raycastTarget = false;

            KeepText(modal, title, 214, 468 - above, 322, 58, 39, TextAnchor.MiddleCenter);
            // A card with an onDismiss handler shows × instead of CLOSE.
            if (closable) { ArtButton(modal, onDismiss == null ? "CLOSE" : "×", "close", 608, 434 - above, 65, 65, DismissSheet); }
        }

        private void Settings()
        {
            // A compact game-menu card with the three settings switches.
            OpenCompactMenu("GAME MENU", true);
            // The menu card places its three switches 126 units apart.
            SettingsRows(577, 126);
        }

        private void SettingsRows(int top, int spacing)
        {
            SetSwitch(top, "Sound effects", "bell", () => profile.sound, delegate { profile.sound = !profile.sound; });
            refreshMusicSwitch = SetSwitch(top + spacing, "Music", "lyre", () => profile.music, delegate { profile.music = !profile.music; SyncMusic(); });
            SetSwitch(top + 2 * spacing, "Haptics", "gauntlet", () => profile.haptics, delegate { profile.haptics = !profile.haptics; });
            // Dividers sit midway between rows 70 units tall. Example: top 577 and spacing 126 put
            // them at 675 and 801.
            for (int i = 0; i < 2; i++) { Solid(modal, "Divider", 127, top + i * spacing + (70 + spacing) / 2, 490, 1, Hex("765738")); }
        }

        private System.Action SetSwitch(int y, string name, string icon, System.Func<bool> isOn, System.Action toggle)
        {
            // The hotspot's own listener toggles and saves first. The Update listener added below
            // runs after it, so the switch shows the new value.
            Button button = Hotspot(modal, name, 124, y, 502, 70, delegate { toggle(); profile.Save(); });
            DrawPart(button.transform, icon, 4, 5, 60, 60, true);
            KeepText(button.transform, name.ToUpperInvariant(), 83, 0, 238, 70, 24, TextAnchor.MiddleLeft);
            // The on state shows the art as drawn. The off state mirrors it horizontally, dims it
            // and moves the text to the other side.
            RawImage face = DrawPart(button.transform, "switchOn", 328, 7, 164, 56, true);
            Rect uv = face.uvRect;
            Text stateText = KeepText(face.transform, "", 10, 0, 95, 55, 22, TextAnchor.MiddleCenter);
            button.targetGraphic = face; button.transition = Selectable.Transition.ColorTint;
            button.onClick.AddListener(Update);

            void Update()
            {
                bool enabled = isOn();
                face.uvRect = enabled ? uv : new Rect(uv.xMax, uv.y, -uv.width, uv.height);
                face.color = enabled ? Color.white : Hex("938477");
                stateText.text = enabled ? "ON" : "OFF";
                stateText.rectTransform.anchoredPosition = new Vector2(enabled ? 10 : 54, 0);
            }
            Update();
            // Returns the redraw, so a setting changed elsewhere can update the switch.
            return Update;
        }

        private void ProfileSheet()
        {
            // The sheet shows the profile's lifetime totals next to its portrait.
            OpenKeepSheet("WARDEN PROFILE", "profile", "WARDEN PROFILE");
            Panel(modal, "Portrait mount", 101, 446, 228, 246, "211A18", "A6814B", 4);
            profilePortrait = DrawPart(modal, "avatar" + System.Array.IndexOf(PortraitIds, profile.avatar), 105, 451, 220, 226);
            profileName = KeepText(modal, profile.name, 95, 691, 240, 47, 30, TextAnchor.MiddleCenter);
            string[] labels = { "Best Night", "Total Score", "Kills", "Towers Forged", "Coins" };
            int[] values = { profile.bestNight, profile.score, profile.kills, profile.forged, profile.coins };
            for (int i = 0; i < labels.Length; i++)
            {
                int y = 458 + i * 49;
                KeepText(modal, labels[i], 354, y, 175, 43, 22, TextAnchor.MiddleLeft);
                KeepText(modal, values[i].ToString(), 527, y, 109, 43, 24, TextAnchor.MiddleRight);
                Solid(modal, "Rule", 355, y + 42, 280, 1, Hex("684B32"));
            }
            avatarChoices = Box(modal, "Local avatar choices", 0, 0, 750, 1334);
            KeepText(avatarChoices, "CHOOSE AVATAR", 182, 745, 386, 49, 27, TextAnchor.MiddleCenter);
            for (int i = 0; i < PortraitIds.Length; i++)
            {
                int id = PortraitIds[i], x = 112 + (i % 4) * 135, y = 817 + (i / 4) * 132;
                bool selected = profile.avatar == id;
                Round(avatarChoices, "Portrait rim", x, y, 118, 118,
                    selected ? "E9BB60" : "5B4633", selected ? "FFCF72" : "503927", 59);
                KeepPortrait(avatarChoices, "Portrait " + id, id, x + 4, y + 4, 110);
                Hotspot(avatarChoices, "Choose " + id, x, y, 118, 118, delegate
                {
                    // Choosing saves, rebuilds the lobby so its header portrait updates, and
                    // reopens this sheet.
                    profile.avatar = id; profile.Save(); ShowLobby(); ProfileSheet();
                });
            }
            RefreshPlayerIdentity();
        }

        private void Workshop()
        {
            OpenKeepSheet("Keep forge", "forge", "WORKSHOP");
            DrawPart(modal, "shard", 315, 438, 40, 46, true);
            KeepText(modal, profile.shards.ToString(), 363, 435, 104, 50, 32, TextAnchor.MiddleLeft);
            for (int i = 0; i < Rules.UpgradeCosts.Length; i++)
            {
                // Nodes are arranged in a 2×2 grid. level is both the current level and the index
                // of the next cost.
                int node = i, level = profile.workshop[i], x = 123 + (i % 2) * 262, y = 518 + (i / 2) * 209;
                // A node is maxed once its level reaches the number of costs.
                int[] costs = Rules.UpgradeCosts[i]; bool max = level >= costs.Length;
                IronPanel card = Panel(modal, "Upgrade card", x, y, 242, 185, "332923", "7F6141", 8, "1B181A");
                DrawPart(card.transform, UpgradeIcons[i], 12, 28, 68, 110, true);
                KeepText(card.transform, Rules.WorkshopNames[i], 83, 18, 149, 39, 24, TextAnchor.MiddleCenter);
                KeepText(card.transform, UpgradeEffects[i], 83, 65, 149, 34, 17, TextAnchor.MiddleCenter);
                Button buy = LayeredButton(card.transform, Rules.WorkshopNames[i], "walletPlate", 84, 107, 147, 67,
                    delegate { if (!profile.BuyUpgrade(node)) { return; } ShowLobby(); Workshop(); });
                buy.interactable = !max && profile.shards >= costs[level];
                DrawPart(buy.transform, "shard", 13, 20, 23, 28, true);
                KeepText(buy.transform, max ? "MAX" : costs[level].ToString(), 39, 10, 90, 46, 24, TextAnchor.MiddleCenter);
            }
            long wait = WaitForAd(profile.lastShardAd);
            Button reward = ArtButton(modal, "Shard reward", "bronze", 135, 969, 480, 69, delegate
            {
                // Gives 1 to 3 shards, since the integer Range excludes its upper bound. The
                // cooldown is checked again when the reward arrives.
                Ad(delegate { if (WaitForAd(profile.lastShardAd) == 0) { profile.lastShardAd = Now; profile.shards += Random.Range(1, 4); profile.Save(); } ShowLobby(); Workshop(); });
            }, wait == 0);
            KeepText(reward.transform, wait > 0 ? AdLabel("", wait) : "WATCH AD  ·  +1–3 SHARDS", 18, 4, 444, 57, 23, TextAnchor.MiddleCenter);
        }

        private void Vault()
        {
            OpenKeepSheet("CHEST VAULT", "vault", "CHEST VAULT");
            DrawPart(modal, "coins", 310, 429, 52, 46, true);
            KeepText(modal, profile.coins.ToString(), 375, 426, 114, 48, 30, TextAnchor.MiddleLeft);
            for (int i = 0; i < Rules.ChestPrice.Length; i++)
            {
                int tier = i + 1, price = Rules.ChestPrice[i];
                bool affordable = profile.coins >= price;
                // Chests sit in two columns, 271 units apart.
                int x = 113 + (i % 2) * 271, y = 488 + (i / 2) * 290;
                RectTransform panel = Box(modal, "Chest display", x, y, 248, 283);
                DrawPart(panel, ChestIcons[i], 23, 2, 202, 136, true);
                KeepText(panel, Rules.ChestNames[i].ToUpperInvariant(), 0, 144, 248, 36, 24);
                KeepText(panel, "+" + Rules.ChestMoves[i] + " MOVES", 8, 181, 232, 28, 17);
                // Affordable chests get the gold price button. Others get a disabled plate with a
                // coin icon.
                Button buy = affordable
                    ? ArtButton(panel, Rules.ChestNames[i], "goldPrice", 38, 216, 172, 53, delegate { if (!profile.BuyStoredChest(tier)) { return; } ShowLobby(); Vault(); })
                    : LayeredButton(panel, Rules.ChestNames[i], "walletPlate", 38, 216, 172, 53, delegate { if (!profile.BuyStoredChest(tier)) { return; } ShowLobby(); Vault(); });
                if (!affordable) { KeepLayer(buy.transform, "walletCoin", 12, 11, 30, 30); buy.interactable = false; }
                KeepText(buy.transform, price.ToString(), 44, 1, 108, 47, 25, TextAnchor.MiddleCenter);
                // A badge shows how many of this tier are stored.
                if (profile.stock[i] > 0)
                {
                    IronPanel stock = Round(panel, "Stored chests", 176, 7, 57, 32, "39291B", "AD7B37", 11);
                    KeepText(stock.transform, "×" + profile.stock[i], 1, 0, 55, 32, 20, TextAnchor.MiddleCenter);
                }
            }
        }

        private void PrepareRewardedAd()
        {
            // Nothing new is requested while a load is pending or a video is playing.
            if (preparingAd || watchingAd) { return; }
            preparingAd = true;
            if (adsInitialized)
            {
                LoadRewardedAd();
                return;
            }
            // The first initialization starts the rewarded load; later ads
            // reuse the initialized state.
            GoogleMobileAds.Api.MobileAds.Initialize(status =>
                GoogleMobileAds.Common.MobileAdsEventExecutor.ExecuteInUpdate(() =>
                {
                    if (!this) { return; }
                    adsInitialized = status != null;
                    if (adsInitialized) { LoadRewardedAd(); }
                    else { preparingAd = false; }
                }));
        }

        private void LoadRewardedAd()
        {
            // Any earlier ad is destroyed before a new load starts.
            rewardedAd?.Destroy();
            rewardedAd = null;
            GoogleMobileAds.Api.RewardedAd.Load(
                RewardedUnit,
                new GoogleMobileAds.Api.AdRequest(),
                (ad, error) =>
                    GoogleMobileAds.Common.MobileAdsEventExecutor.ExecuteInUpdate(() =>
                    {
                        // The flag is cleared whatever the outcome, so a failed load can be
                        // retried by the next Ad call.
                        preparingAd = false;
                        if (!this || error != null || ad == null)
                        {
                            ad?.Destroy();
                            if (error != null) { Debug.LogWarning("Rewarded ad load failed: " + error); }
                            return;
                        }
                        rewardedAd = ad;
                        adLoadedAt = Time.realtimeSinceStartupAsDouble;
                    }));
        }

        private void Ad(System.Action reward)
        {
            // Only one video can play at a time.
            if (watchingAd) { return; }
            var ad = rewardedAd;

            // A loaded rewarded ad expires after one hour. An expired or
            // unready ad is reloaded instead of shown.
            if (ad == null || !ad.CanShowAd() || Time.realtimeSinceStartupAsDouble - adLoadedAt >= 3600)
            {
                // An ad that is missing, not ready or more than an hour old is never shown. A new
                // load starts and the player is asked to try again.
                PrepareRewardedAd();
                Toast("AD UNAVAILABLE · TRY AGAIN SHORTLY");
                return;
            }

            // Set before showing, so Escape and repeated taps are ignored while the video plays.
            watchingAd = true;

            // A compact card covers the game while the video plays.
            OpenCompactMenu("REWARDED VIDEO", false, null, 0);
            bool earned = false;
            System.Action<bool> finish = null;
            finish = delegate (bool failed)
            {
                // finish runs once: the checks stop a second callback, or a stale one after a
                // newer ad, from closing or rewarding twice.
                if (!this || rewardedAd != ad || !watchingAd) { return; }
                watchingAd = false;
                rewardedAd = null;
                ad.Destroy();
                CloseSheet();

                // Each ad shows once; load the next one.
                PrepareRewardedAd();
                // The reward is given only when the grant callback fired and presentation did not
                // fail.
                if (earned && !failed) { reward(); }
                else { Toast(failed ? "AD UNAVAILABLE · TRY AGAIN" : "AD CLOSED · NO REWARD"); }
            };
            ad.OnAdFullScreenContentClosed += () => GoogleMobileAds.Common.MobileAdsEventExecutor.ExecuteInUpdate(() => finish(false));
            ad.OnAdFullScreenContentFailed += error =>
                GoogleMobileAds.Common.MobileAdsEventExecutor.ExecuteInUpdate(() =>
                {
                    Debug.LogWarning("Rewarded ad presentation failed: " + error);
                    finish(true);
                });
            // The grant only marks earned. The reward itself waits until the video closes.
            ad.Show(granted =>
                GoogleMobileAds.Common.MobileAdsEventExecutor.ExecuteInUpdate(() => earned = true));
        }

        // ------ Core ------

        private void Awake()
        {
            // Each font falls back, first to the built-in font and then serif to sans, so labels
            // never end up without a font.
            sans = Font.CreateDynamicFontFromOSFont(new[] { "Arial", "Helvetica Neue", "Helvetica" }, 24);
            if (!sans) { sans = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            serif = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Times New Roman", "Times" }, 32);
            if (!serif) { serif = sans; }
            // Profile.Decode receives an empty string when nothing has been saved yet.
            profile = Profile.Decode(PlayerPrefs.GetString(SaveKey, ""));
            // Every profile save writes JSON to PlayerPrefs and then syncs the rankings.
            profile.OnSave = delegate
            {
                PlayerPrefs.SetString(SaveKey, JsonUtility.ToJson(profile));
                PlayerPrefs.Save();
                GameCenterRanks.Sync(profile);
            };
            GameCenterRanks.Sync(profile);

            effects = gameObject.AddComponent<AudioSource>();
            effects.playOnAwake = false;
            music = gameObject.AddComponent<AudioSource>();
            music.playOnAwake = false;
            music.loop = true;
            // Effect tones are generated by Tone at these pitches and lengths.
            tapSound = Tone("Tap", 330, 0.07f);
            forgeSound = Tone("Forge", 630, 0.2f);
            shotSound = Tone("Shot", 116, 0.09f);
            gateSound = Tone("Gate", 53, 0.32f);
            startHorn = Resources.Load<AudioClip>("Audio/NightCall");
            victoryChime = Resources.Load<AudioClip>("Audio/VictoryChime");
            music.clip = Resources.Load<AudioClip>("Music/Emberwatch");
            music.volume = 0.32f;
            AppRuntimesEvents.OnPlatformOpen += OnPlatformOpen;
            Launch launch = FindFirstObjectByType<Launch>();
            // If the platform opened during launch, that handler runs now. Otherwise the music
            // follows the saved setting.
            if (launch && launch.PlatformOpenedDuringLaunch) { OnPlatformOpen(); }
            else { SyncMusic(); }

            // The canvas is created at runtime in screen-space overlay, so its rect size follows
            // the display.
            GameObject root = new GameObject("Game Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            root.transform.SetParent(transform, false);
            root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            screen = (RectTransform)root.transform;
            // An EventSystem is created only when none exists, so UI input works.
            if (!EventSystem.current)
            {
                new GameObject("Event System", typeof(EventSystem), typeof(StandaloneInputModule)).transform.SetParent(transform, false);
            }
            // environment must exist before ShowStart, because NewPage sets its texture.
            environment = Image(screen, "Environment", "bg_board", 0, 0, 750, 1334, false);
            Stretch(environment.rectTransform);
            Stretch(Solid(screen, "Environment shadow", 0, 0, 750, 1334, new Color(0.040f, 0.025f, 0.035f, 0.570f)).rectTransform);
            frame = Box(screen, "Safe play area", 0, 0, 750, 1334);
            frame.pivot = new Vector2(0.5f, 0.5f); frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0.5f);
            // Fit runs before the first page, so the frame is already scaled when ShowStart builds
            // it.
            Fit();

            Application.targetFrameRate = 60;
            ShowStart();
            PrepareRewardedAd();
        }

        private void OnEnable()
        {
            // The layout is checked before every canvas render, as well as in Update, so a screen
            // change is picked up before it is drawn.
            Canvas.preWillRenderCanvases += CheckLayout;
            GameCenterNative.ObserveProfile(SetGameCenterProfile);
        }

        private void OnDestroy()
        {
            // Detaches the static event, so it no longer calls into a destroyed component, and
            // releases any loaded ad.
            AppRuntimesEvents.OnPlatformOpen -= OnPlatformOpen;
            rewardedAd?.Destroy();
            rewardedAd = null;
        }

        private void OnApplicationFocus(bool focused)
        {
            // Returning to the app syncs rankings again and resumes profile observation.
            if (focused && profile != null && isActiveAndEnabled)
            {
                GameCenterRanks.Sync(profile);
                GameCenterNative.ObserveProfile(SetGameCenterProfile);
            }
        }

        private void OnDisable()
        {
            // Stops the layout callback and profile observation, then clears the shown identity
            // and any photo.
            Canvas.preWillRenderCanvases -= CheckLayout;
            GameCenterNative.ObserveProfile(null);
            SetGameCenterProfile(null, null, null);
        }

        // Refit whenever the screen size, safe area or canvas size changes.
        private void CheckLayout()
        {
            // frame exists only after Awake's setup, so earlier callbacks do nothing.
            if (!frame) { return; }
            if (lastSize.x != Screen.width || lastSize.y != Screen.height || lastSafe != Screen.safeArea || lastCanvasSize != screen.rect.size) { Fit(); }
        }

        private void Fit()
        {
            // Sizes are clamped to at least 1, so the ratio below never divides by zero.
            lastSize = new Vector2Int(Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height));
            lastSafe = Screen.safeArea;
            lastCanvasSize = screen.rect.size;
            // The last values are recorded before this early return, so CheckLayout does not keep
            // calling Fit while the canvas is still empty.
            if (lastCanvasSize.x < 1 || lastCanvasSize.y < 1) { return; }

            Rect safe = lastSafe;
            // An empty safe area falls back to the whole screen.
            if (safe.width < 1 || safe.height < 1) { safe = new Rect(Vector2.zero, lastSize); }

            // Screen pixels and canvas units differ on Retina iPhones. Convert
            // the native safe rectangle into canvas coordinates before choosing
            // a uniform gameplay scale.
            Vector2 sizeToCanvas = lastCanvasSize / lastSize;
            safe = new Rect(safe.position * sizeToCanvas, safe.size * sizeToCanvas);
            // Example: a 390×760 safe area gives scale min(0.52, 0.57) = 0.52, so the battle sees
            // a 750×1461.5 design area.
            float scale = Mathf.Min(safe.width / 750f, safe.height / 1334f);
            frame.localScale = new Vector3(scale, scale, 1);
            // The frame's centre is placed on the safe area's centre, measured from the canvas
            // centre.
            frame.anchoredPosition = safe.center - lastCanvasSize * 0.5f;
            // The safe size is passed in design units, which is what FitBattle expects.
            if (route == "Run" && battleFooter) { FitBattle(safe.width / scale, safe.height / scale); }
            if (keepBackdrop) { keepBackdrop.Fit(page, screen); }
            if (modal) { FitModalVeil(); }
            if (environment && environment.texture) { Cover(environment, lastCanvasSize.x, lastCanvasSize.y); }
        }

        private void Update()
        {
            // Layout is checked first, so this frame's battle update uses the current fit.
            CheckLayout();
            if (route == "Run") { UpdateRun(); }

            // Escape closes the open sheet or pauses the battle.
            if (Input.GetKeyDown(KeyCode.Escape) && !watchingAd)
            {
                if (modal != null)
                {
                    // The rest choice cannot be dismissed with Escape. Any other sheet closes or
                    // returns to its caller.
                    if (run?.Phase != Phase.RestChoice) { DismissSheet(); }
                }
                else if (route == "Run" && !animating) { PauseSheet(); }
            }
        }

        // ------ Drawing helpers ------

        private static Color Hex(string s)
        {
            // The code is given without its leading #.
            Color c; ColorUtility.TryParseHtmlString("#" + s, out c); return c;
        }

        private static RectTransform Box(Transform parent, string name, float x, float y, float w, float h)
        {
            // Elements are anchored and pivoted at the parent's top-left corner, so x runs right
            // and y runs down, like the layout numbers used everywhere.
            RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        private static void Stretch(RectTransform rt)
        {
            // Fills the parent completely, whatever its size.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        private static Image Solid(Transform parent, string name, float x, float y, float w, float h, Color color, bool hit = false)
        {
            Image image = Box(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
            // Plain rectangles catch taps only when hit is set.
            image.color = color; image.raycastTarget = hit; return image;
        }

        private static IronPanel Panel(Transform p, string name, float x, float y, float w, float h, string face, string rim, float bevel = 5, string lower = null)
        {
            // The lower colour defaults to the face colour, giving a flat panel. Panels never
            // catch taps.
            IronPanel panel = Box(p, name, x, y, w, h).gameObject.AddComponent<IronPanel>();
            panel.top = Hex(face);
            panel.bottom = Hex(lower ?? face);
            panel.border = Hex(rim);
            panel.bevel = bevel;
            panel.raycastTarget = false;
            return panel;
        }

        private Texture2D Art(string key)
        {
            Texture2D texture;
            // Resources are loaded on first request and kept for the component's lifetime.
            if (!textures.TryGetValue(key, out texture))
            {
                texture = Resources.Load<Texture2D>("DevilArt/" + key);
                textures[key] = texture;
            }
            return texture;
        }

        private RawImage Image(Transform parent, string name, string art, float x, float y, float w, float h, bool contain = true)
        {
            RawImage im = Box(parent, name, x, y, w, h).gameObject.AddComponent<RawImage>();
            im.raycastTarget = false;
            Vector2 source = Vector2.zero;
            Sprite courtPiece;
            // On the battle page, names found among the court sprites are drawn from their atlas
            // region. Everything else loads a whole texture.
            if (contain && route == "Run" && courtSprites.TryGetValue(art, out courtPiece)) { source = SetRegion(im, courtPiece, false); }
            else
            {
                im.texture = Art(art);
                if (im.texture) { source = new Vector2(im.texture.width, im.texture.height); }
            }
            if (im.texture)
            {
                if (contain)
                {
                    // contain fits the source inside the box and centres it, for example 200×100
                    // art in a 100×100 box becomes 100×50 with a 25-unit top margin. Otherwise
                    // Cover crops it.
                    float scale = Mathf.Min(w / source.x, h / source.y);
                    Vector2 drawn = source * scale;
                    im.rectTransform.sizeDelta = drawn;
                    im.rectTransform.anchoredPosition = new Vector2(x + (w - drawn.x) / 2, -y - (h - drawn.y) / 2);
                }
                else { Cover(im, w, h); }
            }
            return im;
        }

        private static void Cover(RawImage im, float w, float h)
        {
            if (!im.texture || h <= 0 || w <= 0) { return; }
            // The ratio of the box aspect to the texture aspect. Example: a 750×1334 box over a
            // square texture gives 0.562, so only the middle 56% of the width is shown.
            float imageAspect = w / h / ((float)im.texture.width / im.texture.height);
            float ox = Mathf.Min(1, imageAspect), oy = Mathf.Min(1, 1 / imageAspect);
            im.uvRect = new Rect((1 - ox) / 2, (1 - oy) / 2, ox, oy);
        }

        private Text Label(Transform p, string value, float x, float y, float w, float h, int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft, bool title = false, bool bold = true)
        {
            Text t = Box(p, value, x, y, w, h).gameObject.AddComponent<Text>();
            // title picks the serif font. Long text wraps and is cut off at the bottom.
            t.font = title ? serif : sans; t.fontSize = size;
            t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal; t.text = value;
            t.color = color; t.alignment = anchor; t.supportRichText = false;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        private Button Hotspot(Transform p, string name, float x, float y, float w, float h, System.Action action)
        {
            // An invisible raycast rectangle with no tint transition, so it can sit over art
            // without changing it.
            Button b = Solid(p, name, x, y, w, h, Color.clear, true).gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(() => { Sound(tapSound); action(); });
            return b;
        }

        /// <summary>
        /// Hides at once and destroys at the end of the frame. A null or destroyed target is
        /// ignored.
        /// </summary>
        private static void Remove(RectTransform obj) { if (obj) { obj.gameObject.SetActive(false); Destroy(obj.gameObject); } }

        private void NewPage(string next)
        {
            // Closing the sheet and removing the page before route changes means nothing from the
            // old page stays alive.
            CloseSheet();
            Remove(page); Remove(toastRoot); toastRoot = null;
            keepBackdrop = null;
            route = next;
            page = Box(frame, next, 0, 0, 750, 1334);
            nextAttack = -1f;
            // Leaving the battle drops the guide, any queued frames and the animating flag.
            if (next != "Run") { tutorial = -1; frames.Clear(); animating = false; }
            // The background follows the route, with bg_board for the battle and the game-over
            // page.
            environment.texture = Art(next == "Lobby" ? "bg_lobby" : next == "Start" ? "bg_start" : "bg_board");
            // Fit runs for the new route, which applies FitBattle once the battle page exists.
            Fit();
        }

        private void Toast(string value)
        {
            Remove(toastRoot);
            // The notice sits near the bottom of the design area and destroys itself after 1.8 s.
            // A new toast replaces the old one at once.
            toastRoot = Panel(frame, "Notice", 75, 1116, 600, 55, "292025", "906E4C", 5).rectTransform;
            Label(toastRoot, value, 8, 2, 584, 50, 20, Ink, TextAnchor.MiddleCenter, false, true);
            Destroy(toastRoot.gameObject, 1.8f);
        }

        // ------ Audio ------

        private static AudioClip Tone(string name, float hz, float duration)
        {
            // A mono 22050 Hz sine decaying to e^-6 at its end, with peak amplitude 0.2. Example:
            // a 0.07 s tap has 1543 samples.
            int rate = 22050, count = (int)(rate * duration);
            float[] data = new float[count];
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)rate;
                data[i] = Mathf.Sin(t * hz * 6.283f) * Mathf.Exp(-6 * t / duration) * 0.20f;
            }
            AudioClip clip = AudioClip.Create(name, count, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void Sound(AudioClip clip)
        {
            // Effects respect the sound setting and skip clips that did not load.
            if (profile.sound && clip) { effects.PlayOneShot(clip); }
        }

        // Opening the platform stops the music and turns the music setting off.
        private void OnPlatformOpen()
        {
            // The music always stops. The setting changes only if it was on, and the switch and
            // save follow.
            music.Stop();
            if (!profile.music) { return; }
            profile.music = false;
            refreshMusicSwitch?.Invoke();
            profile.Save();
        }

        private void SyncMusic()
        {
            // Music starts only if it is not already playing, so calling this again does not
            // restart the track.
            if (profile.music)
            {
                if (!music.isPlaying) { music.Play(); }
            }
            else
            {
                music.Stop();
            }
        }
    }
}
