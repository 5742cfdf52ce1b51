/*
 * Runs the on-screen HUD that sits over the board during a game, and turns game, player and view
 * events into panels, dice, card displays, a scrolling ticker and tutorial prompts. hasLoaded
 * subscribes the handlers once. Each handler shows or hides named items from itemsKeyed and starts
 * either a Timer or a TimeSpan countdown. update advances every Timer and countdown each frame,
 * which drives the dice reveal, combat resolution, token counts, the ticker and the hand-off back
 * to "turn_start" at the end of a turn. handleAction sends button actions to the active view, to
 * dice rolls, to card play or to finishing the turn, and posts the results to game.Log.
 * UpdatePaused works out game.IsPaused from which modal panels are up, so it is called after each
 * such panel opens or closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using FengShui;

using Belvefen.Zombies;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Game.Events;
using Belvefen.Zombies.Rendering;
using Belvefen.Zombies.Tutorial;
using Belvefen.Zombies.Views;
using Belvefen.Zombies.Framework;

namespace Belvefen.Zombies.MenuSystem
{
    /// <summary>
    /// Screen subclass that holds all HUD state for the active ZombiesGame. CreateGame starts true,
    /// so the first hasLoaded binds this instance to ZombiesGame.ActiveGame and subscribes its
    /// handlers. Later loads only refresh the item references.
    /// </summary>
    class GameHud : DefaultMenu
    {
        /// <summary>
        /// Kind of card action shown in the cardtip-ui panel. It is stored in currentCardTip so
        /// that closing a Discarded tip can also move the turn on to its end.
        /// </summary>
        private enum CardTip
        {
            Played,
            Used,
            Discarded
        }

        /// <summary>
        /// Order matters here. UpdatePhase casts the indexes 0 to NUM_PHASES-1 to this enum and
        /// pairs index i with the item "phase_" + (i + 1), so Tile is phase_1 and Discard is
        /// phase_6.
        /// </summary>
        private enum HudPhase
        {
            Tile,
            Draw,
            MovementRoll,
            Movement,
            Zombie,
            Discard
        }

        /// <summary>
        /// Pixels added to the measured width of the player name to get the x of the "bkr-name"
        /// item on the current_player panel.
        /// </summary>
        public const int NAME_BACKER_BUFFER = 36;

        /// <summary>
        /// Loop bound in UpdatePhase. It has to match the six HudPhase members so that each one
        /// gets its phase_n item.
        /// </summary>
        public const int NUM_PHASES = 6;
        /// <summary>
        /// Stroke width given to the floating "+n" and "-n" texts that AnimateText creates.
        /// </summary>
        public const int STROKE_THICKNESS = 1;

        // Dice roll times (in milliseconds)
        public const int DICE_SPIN_DELAY = 750;
        /// <summary>
        /// Countdown in milliseconds that UseHeart sets for a computer player. When it runs out
        /// while diceRollEvent is null, update activates the green die by itself, which rolls again
        /// for the AI almost at once.
        /// </summary>
        public const int AI_ROLL_DELAY = 1;
        /// <summary>
        /// How long a shown dice modifier stays before UpdateDiceModifiers writes the new total and
        /// hides it. It is also the detail-card delay that DisplayCards uses when no new card is in
        /// the list.
        /// </summary>
        public const int MODIFIER_SHOW_TIME = 600;

        // Card HUD times (in milliseconds)
        public const int CARD_DETAIL_DELAY = 400;
        /// <summary>
        /// Divisor for the card pulse in update. The weight is |sin(ms / 250)|, so a new or
        /// activated card fades from white to grey and back about every 785 ms (pi times 250).
        /// </summary>
        public const float CARD_PULSE_SPEED = 250f;

        // Tutorial HUD times (in milliseconds)
        public const int HUD_TITLE_HIDE_DELAY_TIME = 2000;
        /// <summary>
        /// Milliseconds the played-card panel stays up before update hides it. The replay phase
        /// labels also hide after this long.
        /// </summary>
        public const int PLAYCARD_UI_HIDE_TIMER = 2000;
        /// <summary>
        /// When this has run out after a tip appears, tutorialTalkingTimer stops the tut_box
        /// animation and sets it back to frame 0.
        /// </summary>
        public const int TUTORIAL_TALKING_TIME = 7000;

        // Dice indexes
        public const int DIE_MOVEMENT = 20;
        /// <summary>
        /// Together with DIE_MOVEMENT, these frame indexes mark a die as not yet rolled. Rolling
        /// sets the pips and value frames to the face minus one. Update and the roll actions
        /// compare against these indexes to tell whether a roll has happened.
        /// </summary>
        public const int DIE_ZOMBIE = 21;
        public const int DIE_COMBAT = 22;

        /// <summary>
        /// Ticker sources, used as indexes into marqueeLog. Player messages are shown once and then
        /// dropped. The hint and flavor tiers go back to the end of their list after each showing,
        /// so they repeat.
        /// </summary>
        public enum TickerTier
        {
            Player,
            DirectedHint,
            GeneralHint,
            Flavor
        }

        /// <summary>
        /// Shared switch. While it is false, handleAction returns true for every action and does
        /// nothing else. The constructor turns it on.
        /// </summary>
        private static bool _isEnabled;
        public static bool IsEnabled { get { return _isEnabled; } set { _isEnabled = value; } }

        /// <summary>
        /// Tip currently on screen, or TutorialTip.None. DisplayTip completes this tip before it
        /// shows another, and HideTutorial clears it.
        /// </summary>
        private TutorialTip CurrentTip;
        private List<TutorialTip> CompletedTips = new List<TutorialTip>();
        /// <summary>
        /// Tip definitions loaded from "data/tutorial". A tip with no entry here is never shown,
        /// because DisplayTip's TryGetValue fails.
        /// </summary>
        private Dictionary<TutorialTip, TutorialTipData> TutorialTips;
        /// <summary>
        /// Queue of destinations for the tutorial finger. tutorialMoveTimer removes entries from
        /// the front, and AddPointOfInterest adds to the back while the finger is already on
        /// screen.
        /// </summary>
        private List<PointOfInterest> pointsOfInterest = new List<PointOfInterest>();
        /// <summary>
        /// When set, tutorialUpdateTimer reads this view's PointOfInterest 25 times a second so the
        /// finger follows a target that moves. DisplayTip and HideTutorial clear it.
        /// </summary>
        private View viewOfInterest;
        /// <summary>
        /// Point that is reused for the view being tracked. Its Location is overwritten on each
        /// update tick before it is queued.
        /// </summary>
        private PointOfInterest dynamicPointOfInterest;
        /// <summary>
        /// The tutorial timers work as chains. The start timer waits 0.5 s and then starts the
        /// repeating update timer. The move timer slides the finger to the next point and arms the
        /// poke timer, and the poke timer taps and then arms the move timer for the next point.
        /// </summary>
        private Timer tutorialStartTimer;
        private Timer tutorialUpdateTimer;
        private Timer tutorialMoveTimer;
        private Timer tutorialPokeTimer;
        private Timer tutorialTalkingTimer;

        /// <summary>
        /// Set on a touch press when the base menu handled it and cleared on release. handleTouch
        /// keeps reporting touches as handled until then, so the drag and release of a touch this
        /// HUD took do not pass to the board.
        /// </summary>
        private bool exclusiveTouch;

        // Card UI variables
        private CardTip currentCardTip;
        
        private ZombiesGame game;
        /// <summary>
        /// One-pixel texture taken from the menu system. It is stretched over the viewport for the
        /// black fade overlays in render and drawMenuItem.
        /// </summary>
        private Texture2D imgPixel;
        /// <summary>
        /// Floating texts cloned by AnimateText. update advances them and removes each one once it
        /// is idle, and render draws them after the normal menu items.
        /// </summary>
        private List<MenuItem> sprites;
        /// <summary>
        /// Pool of ticker text items. getMessageItem hands out an item whose parent is null and
        /// whose intValue matches the tier, and clones a new one when none is free.
        /// </summary>
        private List<ZombiesMenuItem> availableMessageItems;
        /// <summary>
        /// Four queues of ticker strings, one for each TickerTier value used as the index.
        /// </summary>
        private List<string>[] marqueeLog;
        /// <summary>
        /// Translated ticker lines for each data key ("flavor", "general" and the directed-hint
        /// keys that LoadDirectedHints asks for).
        /// </summary>
        private Dictionary<string, List<string>> tickerText;
        /// <summary>
        /// PlayLocationCard tip picked at turn start, to be shown the first time a card hint
        /// appears later in the turn. None means nothing is waiting.
        /// </summary>
        private TutorialTip showLocationTip;

        // Various HUD items
        private MenuItem btnFinish;
        private MenuItem btnMovement;
        private MenuItem blueDie;
        private MenuItem movementRoll;
        private MenuItem zombieRoll;
        private MenuItem redDie;
        private MenuItem combatHud;
        private MenuItem btnBullets;
        private MenuItem greenDie;
        private MenuItem eventLog;
        private MenuItem playersHud;
        /// <summary>
        /// Five slots, of which hasLoaded fills only indexes 0 to 3, from player_0 to player_3.
        /// They show the other players in turn order.
        /// </summary>
        private MenuItem[] players;
        private MenuItem hudArrow;
        private MenuItem cardHud;
        private MenuItem cardsOfInterestHud;
        /// <summary>
        /// The one panel among finish, movement roll and zombie roll that HideHud hid, so that
        /// ShowHud can bring it back.
        /// </summary>
        private MenuItem hiddenItem;
        /// <summary>
        /// The three WasVisible flags remember panels hidden for combat or for a full-screen view,
        /// so the end handler knows to show them again.
        /// </summary>
        private bool movementRollWasVisible = false;
        private bool zombieRollWasVisible = false;
        private bool movementWasVisible = false;
        private MenuItem phasesHud;
        /// <summary>
        /// Card items built by DisplayCards, in the same order as cardList. update reads both lists
        /// with one index.
        /// </summary>
        private List<MenuItem> cardItems;
        private ZombiesMenuItem combatResult;
        private ZombiesMenuItem eventLog_text;

        /// <summary>
        /// Zombie in the fight that is running, set when combat starts. Its CombatStrength is the
        /// target for every combat comparison.
        /// </summary>
        private Zombie theZombie;
        /// <summary>
        /// Game time saved each frame and used as the phase of the card pulse.
        /// </summary>
        private TimeSpan totalGameTime;
        /// <summary>
        /// Countdown that UpdateDiceModifiers starts when a shown modifier has finished its
        /// transition. When it runs out, the total is written and the modifier is hidden.
        /// </summary>
        private TimeSpan modifierDisplayTime;
        /// <summary>
        /// These countdowns are lowered by update each frame. Zero or below means the countdown is
        /// not running, and the action runs on the frame it crosses zero.
        /// </summary>
        private TimeSpan discardTimer = TimeSpan.Zero;
        private TimeSpan playcardTimer = TimeSpan.Zero;
        private TimeSpan diceRollDelay = TimeSpan.Zero;
        private TimeSpan hidePlayersDelay = TimeSpan.Zero;
        private TimeSpan phaseChangeDelay = TimeSpan.Zero;
        private TimeSpan phaseHideDelay = TimeSpan.Zero;
        private TimeSpan turnEndDelay = TimeSpan.Zero;
        
        /// <summary>
        /// Index into currentCard.RequiredLocations for the location icon that is showing. It
        /// cycles while the card HUD is open.
        /// </summary>
        private int cardLocationIndex = 0;
        private Timer updateCardLocationTimer;
        private Timer phaseChangeTimer;
        private Timer noflyTimer;
        private Timer endTurnTimer;
        private Timer cardPlayedTutorialTimer;

        /// <summary>
        /// Last phase highlighted in the phase strip.
        /// </summary>
        private HudPhase currentPhase = HudPhase.Tile;
        /// <summary>
        /// nextPhase and autoHidePhase hold the request from ChangeHudPhase until update has waited
        /// phaseChangeDelay.
        /// </summary>
        private HudPhase nextPhase;
        private bool autoHidePhase;

        /// <summary>
        /// Roll that has been made but not yet committed. It is null between rolls. Its type picks
        /// the reveal branch in update, and while it is not null the hand button stays disabled.
        /// </summary>
        private GameEvent diceRollEvent;
        /// <summary>
        /// Card shown in the detail view or in the played-card panel. The "playcard" and
        /// "card_detail" actions work on it.
        /// </summary>
        private EventCard currentCard;
        /// <summary>
        /// Card waiting for a target player, set when playing currentCard returned
        /// RequiresTargetPlayer.
        /// </summary>
        private EventCard activeCard;
        private Player CurrentPlayer;
        private Player targetPlayer;

        /// <summary>
        /// Face of the last die rolled, from 1 upwards. Die frames are set to this value minus one.
        /// </summary>
        private int diceRollResult = 0;
        /// <summary>
        /// Running total shown on the roll panels. update sets it back to 0 when combat resolves,
        /// which stops the resolution from running twice.
        /// </summary>
        private int diceTotal = 0;
        /// <summary>
        /// Modified combat roll from GetModifiedCombatRoll. ResetCombat sets it to -1, and the
        /// bullet and heart actions require it to be above zero, so they do nothing until a roll
        /// has been made.
        /// </summary>
        private int combatTotal = 0;
        /// <summary>
        /// Bullets that UseBullet adds to reach the zombie's strength. The win branch in update
        /// spends them.
        /// </summary>
        private int numBulletsUsed = 0;
        /// <summary>
        /// Product of the dice modifier multipliers. MovementView_Began resets it to 1.
        /// </summary>
        private float diceMultiplier;

        /// <summary>
        /// Cards to show the current player before the turn starts. The front is shown first, and
        /// update pulls the next card whenever the card item is hidden.
        /// </summary>
        private List<EventCard> cardsOfInterest = new List<EventCard>();

        // Fade support
        private float _toAlpha;
        /// <summary>
        /// fadeAlpha is the opacity of the full-screen overlay. Fade sets the target and duration,
        /// and update moves the value toward the target.
        /// </summary>
        private float fadeAlpha;
        private int fadeDuration;
        private TimeSpan fadeTimer = TimeSpan.Zero;

        // Back button properties
        private bool KillGame; // Was activity killed
        private bool CreateGame; // Create when loaded again

        // Other properties
        private bool ShowTurnPhase;
        /// <summary>
        /// While this is true, update refreshes the player panels each frame with change
        /// animations. It turns on at turn start and off at turn end.
        /// </summary>
        private bool updatePlayers = false;

        /// <summary>
        /// Set by other code before this screen is shown. initialize clears it and then begins a
        /// fresh turn, or resumes one when a saved game is being loaded.
        /// </summary>
        public bool queueBeginTurn = false;

        /// <summary>
        /// Cards shown in the card HUD, either the current hand or a player's cards in play.
        /// Positions in this list match the "large_card" + index item names.
        /// </summary>
        private IList<EventCard> cardList;
        /// <summary>
        /// Modifiers already applied to the current roll. A modifier from CurrentPlayer.Modifiers
        /// that is not in this list has not been applied yet.
        /// </summary>
        private List<DiceModifier> activeModifiers;

        private Player.CombatDecision combatDecision;

        /// <summary>
        /// Sets up flags and creates the timers that need no menu items. Timers that need items
        /// from the loaded layout are created in hasLoaded. Each timer starts paused and runs only
        /// after Reset.
        /// </summary>
        public GameHud(ZombiesMenuSystem menu, Microsoft.Xna.Framework.Content.ContentManager content)
            : base(menu, content)
        {
            IsEnabled = true;
            sprites = new List<MenuItem>();
            CreateGame = true;
            FilmGrain = false;
            FadeScreen = false;
            ShouldUnloadContent = false;

            availableMessageItems = new List<ZombiesMenuItem>();
            imgPixel = menu.imgPixel;

            // Every 2 s, steps the location icon on the detail card through the card's required
            // locations. With three locations the index goes 0, 1, 2, 0. Once the card HUD is
            // closed, the timer pauses itself.
            updateCardLocationTimer = new Timer(TimeSpan.FromSeconds(2))
            {
                Paused = true,
                Repeats = true,
                Callback = () =>
                {
                    if (cardHud.visible)
                    {
                        if (++cardLocationIndex >= currentCard.RequiredLocations.Length)
                        {
                            cardLocationIndex = 0;
                        }
                        MenuItem detail_card = cardHud.children["detail_card"];
                        detail_card.children["location"].children["image"].image = game.GameScreen.PoiMarkers[currentCard.RequiredLocations[cardLocationIndex]].Icon;
                    }
                    else
                    {
                        updateCardLocationTimer.Paused = true;
                    }
                }
            };

            // Reset when a tile placement view begins. One second later it queues the Tile phase
            // in the phase strip, which then hides on its own.
            phaseChangeTimer = new Timer(TimeSpan.FromSeconds(1.0))
            {
                Paused = true,
                Repeats = false,
                Callback = () =>
                {
                    ChangeHudPhase(HudPhase.Tile, true);
                }
            };

            // Recalculates the no-fly zones one second after a layout change, which gives panel
            // transitions time to settle before their bounds are read.
            noflyTimer = new Timer(TimeSpan.FromSeconds(1)) { Paused = true, Repeats = false, Callback = CalculateNoFlyZones };

            // Posts the EndTurnEvent once the finish or discard flow is done. Callers reset it
            // with 0.1 s.
            endTurnTimer = new Timer(TimeSpan.FromSeconds(1.0))
            {
                Paused = true,
                Repeats = false,
                Callback = () =>
                {
                    game.Log.Add(CurrentPlayer, new EndTurnEvent());
                }
            };

            // One second after a phase begins, shows the CardsInPlay tip, but only if no tip is
            // showing and the current player has cards in play.
            cardPlayedTutorialTimer = new Timer(TimeSpan.FromSeconds(1))
            {
                Paused = true,
                Repeats = false,
                Callback = () =>
                {
                    if (CurrentTip == TutorialTip.None && CurrentPlayer.CardsInPlay.Count > 0)
                    {
                        DisplayTip(TutorialTip.CardsInPlay);
                    }
                }
            };
        }

        /// <summary>
        /// Copies every image in the HUD pack into localAssets, then loads tutorial data and ticker
        /// text, so it has to run before hasLoaded looks up items.
        /// </summary>
        public override void LoadContent(Microsoft.Xna.Framework.Content.ContentManager Content)
        {
            localAssets.Clear();

            var hud_pack = Content.Load<Belvefen.Toolchain.ImagePacker.ImagePack>(parent.AssetPath + "game_pack");

            foreach (string key in hud_pack.Keys)
            {
                localAssets.Add(key, hud_pack[key]);
            }

            TutorialTips = Content.Load<Dictionary<TutorialTip, TutorialTipData>>("data/tutorial");

            // Entries in the ticker file are text keys. Each one is translated through
            // XnaGame.Text when loaded, so the queues hold text ready to display.
            var tickerData = Content.Load<Dictionary<string, List<string>>>("data/ticker");
            tickerText = new Dictionary<string, List<string>>();
            foreach (string key in tickerData.Keys)
            {
                List<string> txts = new List<string>();
                foreach (string entry in tickerData[key])
                {
                    txts.Add(XnaGame.Text[entry]);
                }
                tickerText.Add(key, txts);
            }

            // Builds one queue per TickerTier value, 0 to 3. Only Flavor and GeneralHint are
            // filled here. The Player queue fills from game messages and the DirectedHint queue
            // from LoadDirectedHints.
            marqueeLog = new List<string>[4];
            for (int i = 0; i < 4; i++)
            {
                marqueeLog[i] = new List<string>();

                List<string> log_ref = null;
                switch ((TickerTier)i)
                {
                    case TickerTier.Flavor:
                        log_ref = tickerText["flavor"];
                        break;

                    case TickerTier.GeneralHint:
                        log_ref = tickerText["general"];
                        break;
                }

                if (log_ref != null)
                {
                    List<string> txts = new List<string>(log_ref);
                    marqueeLog[i].Clear();

                    // Shuffles by repeatedly taking a random entry from a copy and removing it.
                    // With lines A, B, C, picking index 1, then 0, then 0 gives B, A, C. Each
                    // order is equally likely.
                    while (txts.Count > 0)
                    {
                        int ra = Game.ZombiesGame.Random.Next(txts.Count);
                        marqueeLog[i].Add(txts[ra]);
                        txts.RemoveAt(ra);
                    }
                }
            }
        }
        public override void preload()
        {
        }

        /// <summary>
        /// Runs on every load. The CreateGame guard makes sure the event subscriptions are added
        /// only once for each game, while the item references below are refreshed each time.
        /// </summary>
        public override void hasLoaded()
        {
            if (CreateGame)
            {
                CreateGame = false;

                game = Belvefen.Zombies.Game.ZombiesGame.ActiveGame;
                game.TokensPlaced += new Belvefen.Zombies.Game.Events.TileEventHandler(game_TokensPlaced);
                game.EventCardsDrawn += new EventHandler(game_EventCardsDrawn);
                game.MovementRollEnded += new MovementRollEndedEventHandler(game_MovementRollEnded);
                game.MovementStarted += new EventHandler(game_MovementStarted);
                game.MovementEnded += new EventHandler(game_MovementEnded);
                game.MessageReceived += new MessageEventHandler(game_MessageReceived);
                game.PlayerTurnStarted += new PlayerEventHandler(game_PlayerTurnStarted);
                game.PlayerTurnEnded += new PlayerEventHandler(game_PlayerTurnEnded);
                game.PlayerEndTurnStarted += new PlayerEventHandler(game_PlayerEndTurnStarted);
                game.CardPlayed += new PlayedCardEventHandler(game_CardPlayed);
                game.CardActivated += new ActivatedCardEventHandler(game_CardActivated);
                game.GameOver += new GameOverEventHandler(game_GameOver);
                game.PlayerDied += new PlayerEventHandler(game_PlayerDied);

                game.GameScreen.DisplayingCardHint += new HintEventHandler(GameScreen_DisplayingCardHint);

                Player.PlaceTileView.Began += new EventHandler(PlaceTileView_Began);
                Player.PlaceTileView.Ended += new EventHandler(PlaceTileView_Ended);
                Player.PlaceTokensView.Began += new EventHandler(PlaceTokensView_Began);
                Player.PlaceTokensView.Ended += new EventHandler(PlaceTokensView_Ended);

                // Only human players raise combat and view events that the HUD has to react to.
                // Every player, computer ones included, reports phase changes so that replay
                // labels can be shown.
                foreach (Player p in game.Players)
                {
                    if (p is HumanPlayer)
                    {
                        HumanPlayer player = (HumanPlayer)p;
                        player.CombatStarted += new CombatEventHandler(Player_CombatStarted);
                        player.CombatEnded += new CombatEventHandler(Player_CombatEnded);
                        player.MovementView.Began += new EventHandler(MovementView_Began);
                        player.ZombieMovementView.Began += new EventHandler(ZombieMovementView_Began);
                        player.ZombieMovementView.Ended += new EventHandler(ZombieMovementView_Ended);
                        player.SpawnZombiesView.Began += new EventHandler(SpawnZombiesView_Began);
                        player.SpawnZombiesView.Ended += new EventHandler(SpawnZombiesView_Ended);
                        player.PickBuildingView.Began += new EventHandler(PickBuildingView_Began);
                        player.PickBuildingView.Ended += new EventHandler(PickBuildingView_Ended);
                    }

                    p.PhaseEntered += new PhaseEventHandler(player_PhaseEntered);
                    p.PhaseExited += new PhaseEventHandler(player_PhaseExited);
                }
            }

            eventLog = itemsKeyed["event_log"];
            // Fills the ticker pool ahead of time with three text items for each of the four
            // tiers, twelve clones in total.
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    getMessageItem(i);
                }
            }

            btnMovement = itemsKeyed["movement"];
            phasesHud = itemsKeyed["phases_hud"];
            playersHud = itemsKeyed["players_hud"];
            hudArrow = playersHud.children["players"].children["hud_arrow"];

            btnFinish = itemsKeyed["finish_turn"];
            movementRoll = itemsKeyed["movement_roll"];
            blueDie = movementRoll.children["dice_blue"];
            // Animation mode 1 on the die value items. The same is set for the AI, red and green
            // dice below.
            blueDie.children["value"].animation = 1;

            itemsKeyed["ai_roll"].children["dice"].children["value"].animation = 1;

            zombieRoll = itemsKeyed["zombie_roll"];

            redDie = itemsKeyed["dice_red"];
            redDie.children["value"].animation = 1;

            combatHud = itemsKeyed["combat_hud"];
            combatResult = (ZombiesMenuItem)combatHud.children["result"];

            cardHud = itemsKeyed["card_hud"];

            btnBullets = itemsKeyed["use_bullet"];

            greenDie = itemsKeyed["dice_green"];
            greenDie.children["value"].animation = 1;

            activeModifiers = new List<DiceModifier>();

            cardsOfInterestHud = itemsKeyed["cards_of_interest"];

            MenuItem butterfingers = itemsKeyed["butterfingers"];
            MenuItem bullets = butterfingers.children["bullets"];

            bullets.frame = 1;

            cardItems = new List<MenuItem>();
            // Slot 4 is left empty. The loop fills only the four panels player_0 to player_3.
            players = new MenuItem[5];
            for (int i = 0; i < 4; i++)
            {
                players[i] = itemsKeyed[String.Format("player_{0}", i)];
            }

            // In a game with one player there is nobody else to list, so the arrow that folds the
            // players HUD is hidden and disabled.
            if (game.Players.Count == 1)
            {
                hudArrow.visible = false;
                hudArrow.enabled = false;
            }

            MenuItem tut = itemsKeyed["tutorial"];
            MenuItem finger = tut.children["finger"];

            // Moves the finger to the first queued point that differs from where it is now, and
            // discards points equal to its position. A point at Vector2.Zero hides the finger,
            // which the combat tips use as an end marker. After moving, it arms the poke timer for
            // 200 ms past arrival.
            tutorialMoveTimer = new Timer()
            {
                Paused = true,
                Repeats = false,
                Callback = () =>
                {
                    if (pointsOfInterest.Count > 0)
                    {
                        while (pointsOfInterest.Count > 0)
                        {
                            PointOfInterest poi = pointsOfInterest[0];
                            pointsOfInterest.RemoveAt(0);

                            if (finger.x != (int)poi.Location.X || finger.y != (int)poi.Location.Y)
                            {
                                if (poi.Location == Vector2.Zero)
                                {
                                    finger.hide(0);
                                    break;
                                }

                                finger.isAnimating = false;
                                finger.frame = 0;
                                // The travel time is the point's Duration or the time left in a
                                // transition already running, whichever is longer. For example,
                                // Duration 800 with 1000 ms left gives 1000.
                                int delay = (int)Math.Max(poi.Duration, finger.TransitionTimeRemaining);
                                finger.TransitionTo(TransitionEffect.EASE, (int)poi.Location.X, (int)poi.Location.Y, 0, delay);
                                finger.toAlpha = 255;
                                if (tutorialPokeTimer.Paused)
                                {
                                    tutorialPokeTimer.Reset(TimeSpan.FromMilliseconds(delay + 200));
                                }

                                break;
                            }
                        }
                    }
                }
            };

            // Starts the finger's tap animation if it is not already playing, then schedules the
            // move to the next queued point after that point's Delay. With an empty queue the
            // finger keeps tapping where it is.
            tutorialPokeTimer = new Timer()
            {
                Paused = true,
                Repeats = false,
                Callback = () =>
                {
                    if (!finger.isAnimating)
                    {
                        finger.start(AnimationStyle.ANIM_NORMAL, -1);
                    }

                    if (pointsOfInterest.Count > 0)
                    {
                        PointOfInterest poi = pointsOfInterest[0];
                        tutorialMoveTimer.Reset(TimeSpan.FromMilliseconds(poi.Delay));
                    }
                }
            };

            tutorialStartTimer = new Timer(TimeSpan.FromSeconds(0.5))
            {
                Paused = true,
                Repeats = false,
                Callback = () =>
                {
                    tutorialUpdateTimer.Reset();
                }
            };

            // Ticks every 40 ms. When a view is being tracked and nothing is queued, it queues the
            // view's current point with no delay and a 40 ms move, so the finger follows the view
            // smoothly.
            tutorialUpdateTimer = new Timer(TimeSpan.FromSeconds(1.0 / 25.0))
            {
                Paused = true,
                Repeats = true,
                Callback = () =>
                {
                    if (viewOfInterest != null && pointsOfInterest.Count == 0)
                    {
                        dynamicPointOfInterest.Location = viewOfInterest.PointOfInterest;
                        dynamicPointOfInterest.Delay = 0;
                        dynamicPointOfInterest.Duration = 40;
                        AddPointOfInterest(dynamicPointOfInterest);
                    }
                }
            };

            // Stops the talking animation of the tip box once TUTORIAL_TALKING_TIME has passed
            // since the last tip.
            tutorialTalkingTimer = new Timer(TimeSpan.FromMilliseconds(TUTORIAL_TALKING_TIME))
            {
                Paused = true,
                Repeats = false,
                Callback = () =>
                {
                    MenuItem mi = itemsKeyed["tut_box"];
                    mi.isAnimating = false;
                    mi.frame = 0;
                }
            };
        }

        /// <summary>
        /// Runs whenever the screen becomes active. It resets the fade item, hides the phase strip,
        /// handles a queued turn start, and refreshes the player panels and no-fly zones.
        /// </summary>
        public override void initialize()
        {
            itemsKeyed["fadescreen"].alpha = 0;

            phasesHud.visible = false;
            // A saved game resumes its turn instead of beginning it, so the cards-of-interest
            // presentation and game.BeginTurn are skipped.
            if (queueBeginTurn)
            {
                queueBeginTurn = false;
                if (!game.IsLoadingSavedGame)
                    BeginTurn();
                else
                    ResumeTurn();
            }

            UpdatePlayers(false);
            CalculateNoFlyZones();
            noflyTimer.Reset();
            UpdatePaused();
        }

        /// <summary>
        /// Continues the turn a loaded save was in. It only restores the HUD mode through
        /// InitializeTurn.
        /// </summary>
        private void ResumeTurn()
        {
            CurrentPlayer = game.CurrentPlayer;

            game.ResumeTurn();
            InitializeTurn();
        }

        /// <summary>
        /// Collects cards the current player needs to see before the turn begins. Activated cards
        /// that other players placed into the current player's cards in play go to the back of the
        /// list, and activated global cards from any player go to the front.
        /// </summary>
        private void BeginTurn()
        {
            CurrentPlayer = game.CurrentPlayer;

            cardsOfInterest = new List<EventCard>();
            foreach (Player p in game.Players)
            {
                foreach (EventCard c in p.CardsInPlay)
                {
                    if (p == CurrentPlayer && c.Owner != p && c.WasActivated)
                    {
                        cardsOfInterest.Add(c);
                    }
                    else if (c.Global && c.WasActivated)
                    {
                        cardsOfInterest.Insert(0, c);
                    }
                }
            }

            // For a human with cards to see, game.BeginTurn waits until the "next_card" action has
            // gone through the list. Otherwise the list is dropped and the turn begins at once.
            if (CurrentPlayer is HumanPlayer && cardsOfInterest.Count > 0)
            {
                cardsOfInterestHud.show(0);
                GetNextCardOfInterest();
            }
            else
            {
                cardsOfInterest.Clear();
                cardsOfInterestHud.visible = false;
                game.BeginTurn();

                UpdatePhase(HudPhase.Tile);
            }

            InitializeTurn();
        }

        /// <summary>
        /// Switches between the replay look for computer turns (replay-ui and film grain) and the
        /// normal HUD for humans, and closes the card panels left from the previous turn.
        /// </summary>
        private void InitializeTurn()
        {
            bool withAi = CurrentPlayer is ComputerPlayer;

            itemsKeyed["replay-ui"].visible = withAi;
            itemsKeyed["current_player"].visible = !withAi;
            itemsKeyed["players_hud"].visible = !withAi;
            FilmGrain = withAi;

            itemsKeyed["playcard-ui"].visible = false;
            itemsKeyed["discard-ui"].visible = false;

            ShowTurnPhase = false;
            if (CurrentPlayer is HumanPlayer)
            {
                // The phase strip is shown while either TurnPhase1 or TurnPhase2 is incomplete.
                // The loop depends on those two tips being next to each other in the enum.
                for (TutorialTip tip = TutorialTip.TurnPhase1; tip <= TutorialTip.TurnPhase2; tip++)
                {
                    if (!CurrentPlayer.CompletedTips.Contains(tip))
                    {
                        ShowTurnPhase = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the screen rectangles where point-of-interest markers must not be drawn: the
        /// "noflyzone" item plus one panel for each other player. With three players that is
        /// noflyzone, player_0 and player_1.
        /// </summary>
        private void CalculateNoFlyZones()
        {
            game.GameScreen.PoiNoFlyZones.Clear();
            game.GameScreen.PoiNoFlyZones.Add(itemsKeyed["noflyzone"].Bounds);
            for (int i = 0; i < game.Players.Count - 1; i++)
            {
                game.GameScreen.PoiNoFlyZones.Add(itemsKeyed["player_" + i].Bounds);
            }
        }

        /// <summary>
        /// Closes one modal layer for each back press: the target picker goes back to the card HUD,
        /// the weapon picker goes back to the target picker, and the card HUD closes. With nothing
        /// open in state 1 the game pauses and the "pause" menu opens. Returning false lets the
        /// caller handle the key.
        /// </summary>
        public override bool HandleBackKey()
        {
            MenuItem target_player = itemsKeyed["target_player"];
            MenuItem butterfingers = itemsKeyed["butterfingers"];

            if (target_player.visible)
            {
                target_player.hide(0);
                cardHud.show(500);
                return true;
            }
            else if (butterfingers.visible)
            {
                butterfingers.hide(0);
                target_player.show(500);
                return true;
            }
            else if (cardHud.visible)
            {
                HideCards();
                UpdatePaused();
                return true;
            }
            else if (state == 1)
            {
                // Pause the game
                game.IsPaused = true;
                AudioManager.Pause();
                parent.set("pause");
                return true;
            }

            return false;
        }

        public override MenuItem createMenuItem(string name)
        {
            return new ZombiesMenuItem(name);
        }

        /// <summary>
        /// KillGame is set by game_GameOver, so leaving this screen after a game over destroys the
        /// game.
        /// </summary>
        public override void finished()
        {
            if (KillGame)
            {
                parent.XnaGame.DestroyGame();
            }
        }

        /// <summary>
        /// For humans, entering ImpendingDoom shows the fight panel with its title fading, and arms
        /// the cards-in-play tip in any phase other than BeginTurn. For computer players, three
        /// phases show a short replay label.
        /// </summary>
        private void player_PhaseEntered(object sender, PhaseEventArgs e)
        {
            if (e.Player is HumanPlayer)
            {
                switch (e.Phase)
                {
                    case Phase.ImpendingDoom:
                        MenuItem fight = itemsKeyed["fight"];
                        fight.show(0);

                        MenuItem title = fight.children["title"];
                        title.visible = true;
                        title.hide(HUD_TITLE_HIDE_DELAY_TIME);

                        // DisplayTip returns false for completed tips, so this shows the first
                        // FightPoke tip not yet completed and stops there.
                        for (TutorialTip tip = TutorialTip.FightPoke1; tip <= TutorialTip.FightPoke3; tip++)
                        {
                            if (DisplayTip(tip))
                                break;
                        }
                        break;
                }

                if (e.Phase != Phase.BeginTurn && CurrentTip == TutorialTip.None && CurrentPlayer.CardsInPlay.Count > 0)
                {
                    cardPlayedTutorialTimer.Reset();
                }
            }
            else
            {
                string text = null;

                switch (e.Phase)
                {
                    case Phase.RollForMovement:
                        text = XnaGame.Text["replay_movement"];
                        break;

                    case Phase.RollForZombieMovement:
                        text = XnaGame.Text["replay_zombie"];
                        break;

                    case Phase.PlaceTile:
                        text = XnaGame.Text["replay_tile"];
                        break;
                }

                // Phases that have no label in the switch leave text null, so nothing is shown for
                // them.
                if (text != null && text.Length > 0)
                {
                    MenuItem phaseChange = itemsKeyed["replay-ui"].children["phase_change"];
                    phaseChange.children["title"].text = text;
                    phaseChange.children["title"].prepare();
                    phaseChange.show(0);
                    phaseChange.hide(PLAYCARD_UI_HIDE_TIMER);
                }
            }
        }

        /// <summary>
        /// Closes the fight panel when a human leaves ImpendingDoom, if the panel is still showing.
        /// </summary>
        private void player_PhaseExited(object sender, PhaseEventArgs e)
        {
            if (e.Player is HumanPlayer)
            {
                switch (e.Phase)
                {
                    case Phase.ImpendingDoom:
                        MenuItem fight = itemsKeyed["fight"];
                        if (fight.IsShown())
                        {
                            hide("fight");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Shows the death panel, except in SurvivalHorror. A human gets "you_died", and others get
        /// the panel's format text with their name. The body icon frame is the player's token
        /// colour cast to an int.
        /// </summary>
        private void game_PlayerDied(object sender, PlayerEventArgs e)
        {
            if (ZombiesGame.ActiveGame.GameType != GameType.SurvivalHorror)
            {
                MenuItem mi = itemsKeyed["death-ui"].children["title"];
                if (e.Player is HumanPlayer)
                {
                    mi.text = XnaGame.Text["you_died"];
                }
                else
                {
                    mi.text = String.Format(XnaGame.Text[mi.text_key], e.Player.Name);
                }
                itemsKeyed["death-ui"].children["icon_deadbody"].frame = (int)e.Player.Token.Color;
                mi.prepare();

                show("death-ui");
                UpdatePaused();
            }
        }

        /// <summary>
        /// A human gets the populate panel with buttons only for the token types the tile provides
        /// and the tokens tip pointing at the view. For a computer player only the replay label is
        /// shown.
        /// </summary>
        private void PlaceTokensView_Began(object sender, EventArgs e)
        {
            if (CurrentPlayer is HumanPlayer)
            {
                LoadDirectedHints("place_tokens");
                MenuItem mi = itemsKeyed["populate_tile"];
                mi.children["btn_done"].visible = false;
                MapTile tile = Player.PlaceTokensView.Tile;
                // A tile whose data has no zombies, hearts or bullets has that button disabled and
                // greyed out, so nothing can be placed for that type.
                setTokenButtonEnabled("zombies", tile.TileData.Zombies > 0);
                setTokenButtonEnabled("hearts", tile.TileData.Life > 0);
                setTokenButtonEnabled("bullets", tile.TileData.Bullets > 0);
                mi.children["buttons"].children["zombies"].frame = 1;
                mi.show(0);

                if (DisplayTip(TutorialTip.PopulateTile))
                {
                    AddPointOfInterest(Player.PlaceTokensView, CARD_DETAIL_DELAY, 800);
                }
            }
            else
            {
                MenuItem phaseChange = itemsKeyed["replay-ui"].children["phase_change"];
                phaseChange.children["title"].text = XnaGame.Text["replay_populate"];
                phaseChange.children["title"].prepare();
                phaseChange.show(0);
                phaseChange.hide(PLAYCARD_UI_HIDE_TIMER);
            }
        }

        /// <summary>
        /// Sets one populate button to enabled with a white tint, or disabled with a dark grey
        /// (0x40) tint, and sets its frame back to unselected.
        /// </summary>
        private void setTokenButtonEnabled(string key, bool isEnabled)
        {
            MenuItem buttons = itemsKeyed["populate_tile"].children["buttons"];

            buttons.children[key].enabled = isEnabled;
            buttons.children[key].frame = 0;
            buttons.children[key].color = isEnabled ? Color.White : new Color(0x40, 0x40, 0x40);
        }
        /// <summary>
        /// Brings back the players HUD arrow and input that PlaceTileView_Began turned off, clears
        /// the directed hints and closes the populate panel and tutorial.
        /// </summary>
        private void PlaceTokensView_Ended(object sender, EventArgs e)
        {
            if (CurrentPlayer is HumanPlayer)
            {
                LoadDirectedHints("");
                hudArrow.show(0);
                hudArrow.enabled = true;
                playersHud.enabled = true;
                itemsKeyed["populate_tile"].hide(0);
                HideTutorial();
            }
        }

        /// <summary>
        /// hidePlayersDelay makes update fold the players HUD after 1.5 s, and phaseChangeTimer
        /// shows the Tile phase after 1 s. The arrow and players HUD stay disabled until the token
        /// view ends.
        /// </summary>
        private void PlaceTileView_Began(object sender, EventArgs e)
        {
            if (CurrentPlayer is HumanPlayer)
            {
                LoadDirectedHints("place_tile");
                MenuItem mi = itemsKeyed["place_tile"];
                hidePlayersDelay = TimeSpan.FromSeconds(1.5);
                playersHud.enabled = false;
                hudArrow.enabled = false;
                hudArrow.hide(0);
                mi.children["btn_done"].enabled = true;
                mi.children["btn_done"].children["locations"].visible = Player.PlaceTileView.ValidLocations.Count > 0;
                phaseChangeTimer.Reset();

                // With valid locations the panel offers automatic placement and the PlaceTile tip.
                // With none it offers only the done button and the "no-valid-locations" title.
                if (Player.PlaceTileView.ValidLocations.Count > 0)
                {
                    mi.children["btn_done"].visible = false;
                    mi.children["btn_auto"].visible = CurrentPlayer is HumanPlayer;
                    mi.children["btn_auto"].enabled = true;
                    mi.children["title"].text = XnaGame.Text[mi.children["title"].text_key];

                    if (DisplayTip(TutorialTip.PlaceTile))
                    {
                        AddPointOfInterest(Player.PlaceTileView, CARD_DETAIL_DELAY, 800);
                    }
                }
                else
                {
                    mi.children["btn_auto"].visible = false;
                    mi.children["btn_done"].visible = CurrentPlayer is HumanPlayer;
                    mi.children["title"].text = XnaGame.Text["no-valid-locations"];
                }

                mi.show(0);
            }
        }
        /// <summary>
        /// When there were no valid locations, this calls the token view's end handler directly so
        /// the players HUD, arrow, hints and tutorial are put back as they would be after a
        /// placement.
        /// </summary>
        private void PlaceTileView_Ended(object sender, EventArgs e)
        {
            if (CurrentPlayer is HumanPlayer && Player.PlaceTileView.ValidLocations.Count == 0)
            {
                PlaceTokensView_Ended(this, null);
            }

            if (itemsKeyed["place_tile"].visible)
            {
                itemsKeyed["place_tile"].hide(0);
            }
        }

        /// <summary>
        /// Shows the spawn panel with a title that fades, turns its done button back on, and hides
        /// the turn HUD while the view is open.
        /// </summary>
        private void SpawnZombiesView_Began(object sender, EventArgs e)
        {
            itemsKeyed["spawn_zombies"].children["title"].visible = true;
            show("spawn_zombies");
            itemsKeyed["spawn_zombies"].children["title"].hide(HUD_TITLE_HIDE_DELAY_TIME);
            itemsKeyed["spawn_zombies"].children["done"].enabled = true;
            HideHud();
        }

        private void SpawnZombiesView_Ended(object sender, EventArgs e)
        {
            hide("spawn_zombies");
            ShowHud();
        }

        private void PickBuildingView_Began(object sender, EventArgs e)
        {
            itemsKeyed["select_building"].children["title"].visible = true;
            show("select_building");
            itemsKeyed["select_building"].children["title"].hide(HUD_TITLE_HIDE_DELAY_TIME);

            HideHud();
        }

        private void PickBuildingView_Ended(object sender, EventArgs e)
        {
            hide("select_building");
            ShowHud();
        }

        /// <summary>
        /// Remembers at most one panel in hiddenItem. finish_turn wins over the movement roll, and
        /// zombieRoll is checked only when the movement button is not showing. The movement button
        /// is tracked on its own through movementWasVisible. A panel that is already hidden is not
        /// remembered.
        /// </summary>
        private void HideHud()
        {
            hiddenItem = null;
            
            if (btnFinish.IsShown())
            {
                hiddenItem = btnFinish;
            }
            else if (movementRoll.IsShown())
            {
                hiddenItem = movementRoll;
            }
            if (btnMovement.IsShown())
            {
                movementWasVisible = true;
                btnMovement.hide(0);
            }
            else if (zombieRoll.IsShown())
            {
                hiddenItem = zombieRoll;
            }
            
            noflyTimer.Reset();

            if (hiddenItem != null)
            {
                if (hiddenItem.isHidden)
                {
                    hiddenItem = null;
                }
                else
                {
                    hiddenItem.hide(0);
                }
            }
        }

        /// <summary>
        /// Brings back what HideHud hid after CARD_DETAIL_DELAY, and recalculates the no-fly zones
        /// once the layout moves.
        /// </summary>
        private void ShowHud()
        {
            if (hiddenItem != null)
            {
                hiddenItem.show(CARD_DETAIL_DELAY);
            }

            if (movementWasVisible)
            {
                movementWasVisible = false;
                btnMovement.show(CARD_DETAIL_DELAY);
            }

            noflyTimer.Reset();
        }

        /// <summary>
        /// Opens the movement button in its skip state. When the view is in the roll state, it also
        /// resets the roll: no pending event, no applied modifiers, total 0, multiplier 1 and the
        /// blue die set to unrolled.
        /// </summary>
        private void MovementView_Began(object sender, EventArgs e)
        {
            MovementView view = sender as MovementView;
            if (CurrentPlayer is HumanPlayer)
            {
                LoadDirectedHints("gameplay");
            }

            btnMovement.children["continue"].visible = false;
            btnMovement.children["skip"].visible = true;
            if (!btnMovement.visible)
                btnMovement.show(0);

            noflyTimer.Reset();

            if (view.State == MovementViewState.RollingForMovement)
            {
                ChangeHudPhase(HudPhase.MovementRoll, true);

                diceRollEvent = null;
                activeModifiers.Clear();

                diceRollResult = 0;
                diceTotal = 0;
                diceMultiplier = 1.0f;
                
                movementRoll.enabled = true;
                movementRoll.children["modifier"].visible = false;
                movementRoll.children["multi"].text = "";
                movementRoll.children["total"].text = diceTotal.ToString();

                blueDie.children["pips"].frame = DIE_MOVEMENT;
                blueDie.children["value"].frame = DIE_MOVEMENT;

                movementRoll.prepare();

                movementRoll.children["title"].visible = true;
                movementRoll.show(0);
                movementRoll.children["title"].hide(HUD_TITLE_HIDE_DELAY_TIME);

                // Shows RollForMovement the first time. Later rolls fall through to the first
                // incomplete of the two follow-up tips.
                if (!DisplayTip(TutorialTip.RollForMovement))
                {
                    for (TutorialTip tip = TutorialTip.RollForMovement2; tip <= TutorialTip.RollForMovement3; tip++)
                    {
                        if (DisplayTip(tip))
                        {
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Queues the Zombie phase and shows the zombie roll panel with the red die set to
        /// unrolled. Its done button waits for the roll result.
        /// </summary>
        private void ZombieMovementView_Began(object sender, EventArgs e)
        {
            ChangeHudPhase(HudPhase.Zombie, true);
            diceRollEvent = null;

            redDie.show(0);
            redDie.children["pips"].frame = DIE_ZOMBIE;
            redDie.children["value"].frame = DIE_ZOMBIE;

            zombieRoll.children["done"].visible = false;
            zombieRoll.children["title"].visible = true;

            zombieRoll.show(0);
            zombieRoll.children["title"].hide(HUD_TITLE_HIDE_DELAY_TIME);

            if (!DisplayTip(TutorialTip.RollForZombies))
            {
                for (TutorialTip tip = TutorialTip.RollForZombies2; tip <= TutorialTip.RollForZombies3; tip++)
                {
                    if (DisplayTip(tip))
                        break;
                }
            }
        }
        /// <summary>
        /// Closes the zombie roll panel if it is still up and moves the phase strip to Discard
        /// without auto-hide.
        /// </summary>
        private void ZombieMovementView_Ended(object sender, EventArgs e)
        {
            if (zombieRoll.visible)
            {
                zombieRoll.hide(0);
            }
            ChangeHudPhase(HudPhase.Discard, false);
        }

        /// <summary>
        /// Computer players copy the signed-in player's card-tip setting, so card tips during AI
        /// turns follow that human's choice. From here on, the player panels refresh with animation
        /// each frame.
        /// </summary>
        private void game_PlayerTurnStarted(object sender, PlayerEventArgs e)
        {
            CurrentPlayer = game.CurrentPlayer;
            if (CurrentPlayer is ComputerPlayer)
            {
                CurrentPlayer.CardTipsEnabled = ZombiesGame.ActiveGame.SignedInPlayer.CardTipsEnabled;
            }

            LoadDirectedHints("");
            updatePlayers = true;
            UpdatePlayers(false);
            btnFinish.visible = false;
            turnEndDelay = TimeSpan.Zero;

            // Picks the first incomplete PlayLocationCard tip and keeps it only when the hand
            // holds a card that needs a location. The outer break means later tips are not checked
            // in the same turn.
            if (CurrentPlayer is HumanPlayer && CurrentPlayer.TutorialTipsEnabled)
            {
                showLocationTip = TutorialTip.None;
                for (TutorialTip tip = TutorialTip.PlayLocationCard1; tip <= TutorialTip.PlayLocationCard3; tip++)
                {
                    if (!CurrentPlayer.CompletedTips.Contains(tip))
                    {
                        foreach (EventCard c in CurrentPlayer.Hand)
                        {
                            if (c.HasRequiredLocation)
                            {
                                showLocationTip = tip;
                                break;
                            }
                        }
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// A computer player's discard is shown either as a card tip or in the discard panel. The
        /// panel waits 1000 ms when a played-card panel is up, and its countdown (1000 ms plus that
        /// wait) lets update close it. Without a discard, turnEndDelay starts a 100 ms wait before
        /// leaving for "turn_start".
        /// </summary>
        private void game_PlayerTurnEnded(object sender, PlayerEventArgs e)
        {
            updatePlayers = false;
            LoadDirectedHints("");

            if (CurrentPlayer is ComputerPlayer && CurrentPlayer.Discarded != null)
            {
                if (CurrentPlayer.CardTipsEnabled)
                {
                    ShowCardTip(CardTip.Discarded, CurrentPlayer.Discarded);
                }
                else
                {
                    EventCard card = CurrentPlayer.Discarded;
                    MenuItem discardUi = itemsKeyed["discard-ui"];
                    SetCardImage(discardUi.children["image"], card.DetailImage);

                    MenuItem owner = discardUi.children["owner"];
                    owner.children["box"].color = CurrentPlayer.Color;
                    owner.children["image"].image = CurrentPlayer.Icon;
                    owner.children["image"].type = MenuItemType.TYPE_IMAGE;
                    owner.children["name"].text = CurrentPlayer.Name;
                    owner.prepare();

                    // If a played card is showing, the discard panel appears one second later and
                    // is timed 2000 ms in total.
                    int delay = (itemsKeyed["playcard-ui"].visible ? 1000 : 0);
                    discardTimer = TimeSpan.FromMilliseconds(1000 + delay);
                    discardUi.show(delay);
                }
                UpdatePaused();
            }
            else
            {
                turnEndDelay = TimeSpan.FromMilliseconds(100);
            }
        }
        /// <summary>
        /// Shows the finish button to humans. When the EndTurn tip has been seen, three or more
        /// turns have passed without a discard and no discard is chosen, it shows a discard tip and
        /// resets that count.
        /// </summary>
        private void game_PlayerEndTurnStarted(object sender, PlayerEventArgs e)
        {
            if (CurrentPlayer is HumanPlayer)
            {
                btnFinish.show(0);
                btnFinish.enabled = true;

                if (!DisplayTip(TutorialTip.EndTurn) &&
                    CurrentPlayer.TurnsSinceLastDiscard >= 3 && CurrentPlayer.NextDiscard == null)
                {
                    for (TutorialTip tip = TutorialTip.DiscardCard1; tip <= TutorialTip.DiscardCard3; tip++)
                    {
                        if (DisplayTip(tip))
                        {
                            CurrentPlayer.TurnsSinceLastDiscard = 0;
                            break;
                        }
                    }
                }

                // Marks one more TurnPhase tip done on each turn the strip is shown. After two
                // turns both are complete and InitializeTurn stops showing the strip.
                if (ShowTurnPhase)
                {
                    for (TutorialTip tip = TutorialTip.TurnPhase1; tip <= TutorialTip.TurnPhase2; tip++)
                    {
                        if (!CurrentPlayer.CompletedTips.Contains(tip))
                        {
                            CompleteTip(tip);
                            break;
                        }
                    }
                }
            }
            ChangeHudPhase(HudPhase.Discard, false);
            noflyTimer.Reset();
        }

        /// <summary>
        /// For a human, reworks the combat options in case the card changed the roll. For a
        /// computer player, shows the card as a tip or in the brief played-card panel.
        /// </summary>
        private void game_CardActivated(object sender, ActivatedCardEventArgs e)
        {
            if (CurrentPlayer is HumanPlayer)
            {
                UpdateCombat();
            }

            if (CurrentPlayer is ComputerPlayer)
            {
                if (CurrentPlayer.CardTipsEnabled)
                {
                    ShowCardTip(CardTip.Used, e.Card);
                }
                else
                {
                    ShowPlayCardUI("usecard-txt", e.Card, 0);
                }
            }
        }

        /// <summary>
        /// Computer plays are shown as a card tip or with a weapon or card title. Human plays only
        /// need the combat options refreshed.
        /// </summary>
        private void game_CardPlayed(object sender, PlayedCardEventArgs e)
        {
            if (CurrentPlayer is ComputerPlayer)
            {
                if (CurrentPlayer.CardTipsEnabled)
                {
                    ShowCardTip(CardTip.Played, e.Card);
                }
                else if (e.Card.IsWeaponCard)
                {
                    ShowPlayCardUI("playitem-txt", e.Card, 0);
                }
                else
                {
                    ShowPlayCardUI("playcard-txt", e.Card, 0);
                }
            }

            if (CurrentPlayer is HumanPlayer)
            {
                UpdateCombat();
            }
        }

        /// <summary>
        /// Adds game messages of importance 1 or more to the player ticker queue, and drops a
        /// message whose text is already waiting there. UpdateMarquee shows these before any hint.
        /// </summary>
        private void game_MessageReceived(object sender, MessageEventArgs e)
        {
            if (e.Importance < 1)
            {
                return;
            }

            for (int i = 0; i < marqueeLog[(int)TickerTier.Player].Count; i++)
            {
                if (marqueeLog[(int)TickerTier.Player][i] == e.Text)
                {
                    return;
                }
            }

            marqueeLog[(int)TickerTier.Player].Add(e.Text);
        }

        /// <summary>
        /// Sets KillGame, which stops the turn-end hand-off and makes finished destroy the game. A
        /// trial end goes straight to the "upsell" menu with menu music. Other endings load the
        /// game-over menu, either through a cinematic for the four known conditions or directly.
        /// </summary>
        private void game_GameOver(object sender, GameOverEventArgs e)
        {
            KillGame = true;
            if (e.GameOverCondition == GameOverCondition.TrialEnded)
            {
                parent.XnaGame.DestroyGame();
                parent.set("upsell");
                XnaGame.MenuBackgroundScreen.Reactivate(1f);
                AudioManager.PlayMusic(AudioManager.MusicLoop.Menu);
            }
            else
            {
                GameOverMenu gameover = (GameOverMenu)parent.load("gameover");
                gameover.Initialize(game.GameType, game.Players);

                Cinematics cinematic = Cinematics.None;
                switch (e.GameOverCondition)
                {
                    case GameOverCondition.Helipad:
                        cinematic = Cinematics.HelipadWin;
                        break;
                    case GameOverCondition.ZombieKills:
                        cinematic = Cinematics.ZombieKills;
                        break;
                    case GameOverCondition.ZombieGenocide:
                        cinematic = Cinematics.ZombieGenocide;
                        break;
                    case GameOverCondition.Defeat:
                        cinematic = Cinematics.SurvivalDeath;
                        break;
                }

                if (cinematic != Cinematics.None)
                {
                    Cinematic cin = (Cinematic)parent.load("cinematic");
                    parent.set(cin);
                    cin.QueueCinematic(cinematic, gameover, e.Player);
                }
                else
                {
                    parent.set(gameover);
                }
            }
        }

        void game_TokensPlaced(object sender, Belvefen.Zombies.Game.Events.TileEventArgs e)
        {
        }

        /// <summary>
        /// Moves the strip to the Draw phase. A human sees the new hand in the card HUD with
        /// discard toggles and the CardsDrawn tip.
        /// </summary>
        private void game_EventCardsDrawn(object sender, EventArgs e)
        {
            ChangeHudPhase(HudPhase.Draw, true);
            if (CurrentPlayer is HumanPlayer)
            {
                cardHud.children["title"].text = XnaGame.Text["cards_drawn"];
                DisplayCards(CurrentPlayer.Hand, true);
                DisplayTip(TutorialTip.CardsDrawn);
                AudioManager.PlayCue(AudioManager.SoundCue.DisplayCard);
            }
        }

        /// <summary>
        /// Humans lose the roll panel, and also the movement button when movement was skipped. A
        /// computer roll above 0 is shown on the ai_roll panel as the raw face (frame roll minus
        /// one) with the modified total.
        /// </summary>
        private void game_MovementRollEnded(object sender, MovementRollEndedEventArgs e)
        {
            if (CurrentPlayer is HumanPlayer)
            {
                movementRoll.hide(0);

                if (e.MovementSkipped)
                {
                    btnMovement.hide(0);
                }
            }
            else if (!e.MovementSkipped)
            {
                int roll = ((ComputerPlayer)CurrentPlayer).MovementRoll;
                if (roll > 0)
                {
                    MenuItem ai_roll = itemsKeyed["ai_roll"];
                    ai_roll.children["total"].text = CurrentPlayer.GetModifiedMovementRoll(roll).ToString();
                    ai_roll.children["dice"].children["pips"].frame = roll - 1;
                    ai_roll.children["dice"].children["value"].frame = roll - 1;
                    ai_roll.prepare();
                    ai_roll.show(0);
                }
            }
        }

        /// <summary>
        /// Queues the Movement phase. The SelectPath tip, shown once, makes the finger follow the
        /// human's movement view.
        /// </summary>
        private void game_MovementStarted(object sender, EventArgs e)
        {
            ChangeHudPhase(HudPhase.Movement, true);
            if (CurrentPlayer is HumanPlayer && DisplayTip(TutorialTip.SelectPath))
            {
                MovementView view = ((HumanPlayer)CurrentPlayer).MovementView;
                AddPointOfInterest(view, CARD_DETAIL_DELAY, 800);
            }
        }

        /// <summary>
        /// Closes movement and roll panels, logs a message with the kill count when zombies were
        /// killed during the move, and recalculates no-fly zones.
        /// </summary>
        private void game_MovementEnded(object sender, EventArgs e)
        {
            if (btnMovement.visible && CurrentPlayer is HumanPlayer)
            {
                btnMovement.hide(0);
            }

            if (CurrentPlayer.ZombiesKilled > 0)
            {
                game.Log.Add(CurrentPlayer, new MessageEvent(String.Format(XnaGame.Text["combat_win_txt"], CurrentPlayer.Name, CurrentPlayer.ZombiesKilled), 1));
            }
            if (itemsKeyed["ai_roll"].IsShown())
            {
                itemsKeyed["ai_roll"].hide(0);
            }
            if (movementRoll.IsShown())
            {
                movementRoll.hide(0);
            }
            noflyTimer.Reset();
        }

        /// <summary>
        /// Opens the combat panel and hides roll panels that were showing, recording them so the
        /// combat end handler can bring them back. Only humans can press the bullet and heart
        /// buttons. ResetCombat prepares the green die and totals.
        /// </summary>
        private void Player_CombatStarted(object sender, CombatEventArgs e)
        {
            diceRollEvent = null;
            theZombie = e.Zombie;
            combatHud.show(0);

            if (movementRoll.visible)
            {
                movementRollWasVisible = true;
                movementRoll.hide(0);
            }
            if (zombieRoll.visible)
            {
                zombieRollWasVisible = true;
                zombieRoll.hide(0);
            }
            btnMovement.hide(0);
            combatHud.children["modifier"].visible = false;
            combatHud.children["use_bullet"].visible = false;
            combatHud.children["use_heart"].visible = false;
            combatHud.children["use_bullet"].enabled = e.Player is HumanPlayer;
            combatHud.children["use_heart"].enabled = e.Player is HumanPlayer;
            combatResult.visible = false;

            ResetCombat();

            if (!DisplayTip(TutorialTip.RollForCombat))
            {
                for (TutorialTip tip = TutorialTip.RollForCombat2; tip <= TutorialTip.RollForCombat3; tip++)
                {
                    if (DisplayTip(tip))
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Closes combat and the tutorial. For a human it brings back the hidden roll panels and
        /// the movement button if movement is left.
        /// </summary>
        private void Player_CombatEnded(object sender, CombatEventArgs e)
        {
            combatHud.hide(0);

            HideTutorial();

            if (CurrentPlayer is HumanPlayer)
            {
                if (movementRollWasVisible)
                {
                    movementRollWasVisible = false;
                    movementRoll.show(0);
                }
                if (zombieRollWasVisible)
                {
                    zombieRollWasVisible = false;
                    zombieRoll.show(0);
                }
                if (e.Player.MovementRemaining > 0)
                {
                    btnMovement.show(0);
                }
            }
        }

        /// <summary>
        /// The first card hint of the turn outside the begin, tile and draw phases shows the saved
        /// location tip once and points at the hint's screen position for 2 s.
        /// </summary>
        private void GameScreen_DisplayingCardHint(object sender, HintEventArgs e)
        {
            if (showLocationTip != TutorialTip.None && CurrentPlayer != null &&
                CurrentPlayer.CurrentPhase != Phase.BeginTurn &&
                CurrentPlayer.CurrentPhase != Phase.PlaceTile &&
                CurrentPlayer.CurrentPhase != Phase.DrawEventCards)
            {
                DisplayTip(showLocationTip);
                showLocationTip = TutorialTip.None;
                AddPointOfInterest((int)e.ScreenPosition.X, (int)e.ScreenPosition.Y, CARD_DETAIL_DELAY, 2000);
            }
        }

        /*
         * Tutorial appearance methods.
         */

        public bool DisplayTip(TutorialTip tip)
        {
            // Returns true only when the tip is actually shown. Any tip already showing is
            // completed first, even when the new one is refused for being disabled, already
            // completed or missing from the data. The tip's data points are queued, and die points
            // are added for the roll tips.
            if (CurrentTip != TutorialTip.None)
            {
                CompleteTip(CurrentTip);
            }

            // Any tracked view is dropped here. The caller sets up a new one after a successful
            // call.
            viewOfInterest = null;

            TutorialTipData data;
            if (!CurrentPlayer.TutorialTipsEnabled ||
                !(CurrentPlayer is HumanPlayer) ||
                CurrentPlayer.CompletedTips.Contains(tip)||
                !TutorialTips.TryGetValue(tip, out data))
            {
                return false;
            }

            CurrentTip = tip;

            // Stops the finger timers and empties the queue so points from the previous tip cannot
            // run after the new tip's points.
            tutorialPokeTimer.Paused = true;
            tutorialMoveTimer.Paused = true;
            pointsOfInterest.Clear();

            MenuItem tutorial = itemsKeyed["tutorial"];
            MenuItem textbox = tutorial.children["zombie_box"];
            MenuItem textarea = textbox.children["textbox"];
            MenuItem finger = tutorial.children["finger"];

            string text = "";
            if (data.Text != null && data.Text.Length > 0)
            {
                text = XnaGame.Text[data.Text];
            }

            for (int i = 0; i < data.Points.Count; i++)
            {
                AddPointOfInterest(data.Points[i]);
            }

            switch (tip)
            {
                // First-time roll tips point at the die after 500 ms. The follow-up variants wait
                // 8000 ms, so the finger only appears if the player has not rolled by then.
                case TutorialTip.RollForCombat:
                    AddPointOfInterest(greenDie.x, greenDie.y, 500, 800);
                    break;
                case TutorialTip.RollForCombat2:
                case TutorialTip.RollForCombat3:
                    AddPointOfInterest(greenDie.x, greenDie.y, 8000, 800);
                    break;

                case TutorialTip.RollForMovement:
                    AddPointOfInterest(blueDie.x, blueDie.y, 500, 800);
                    break;
                case TutorialTip.RollForMovement2:
                case TutorialTip.RollForMovement3:
                    AddPointOfInterest(blueDie.x, blueDie.y, 8000, 800);
                    break;

                case TutorialTip.RollForZombies:
                    AddPointOfInterest(redDie.x, redDie.y, 500, 800);
                    break;
                case TutorialTip.RollForZombies2:
                case TutorialTip.RollForZombies3:
                    AddPointOfInterest(redDie.x, redDie.y, 8000, 800);
                    break;

                case TutorialTip.SelectPath:
                    break;

                case TutorialTip.StartMoving:
                    break;
            }

            // A tip with text opens the dialog, or re-animates only the text area if the dialog is
            // already up. A tip without text closes an open dialog and leaves just the finger.
            if (text.Length > 0)
            {
                textarea.children["text"].text = text;
                textarea.prepare();

                if (!textbox.visible || textbox.isHidden)
                {
                    textbox.show(0);
                }
                else
                {
                    textarea.show(0);
                }
            }
            else if (textbox.visible && !textbox.isHidden)
            {
                textbox.hide(0);
            }

            tutorialTalkingTimer.Reset();
            MenuItem mi = itemsKeyed["tut_box"];
            mi.isAnimating = true;

            return true;
        }

        /// <summary>
        /// Builds a point from screen coordinates and timings in milliseconds, then queues it.
        /// </summary>
        public void AddPointOfInterest(int x, int y, int delay, int duration)
        {
            PointOfInterest poi = new PointOfInterest()
            {
                Location = new Vector2() { X = x, Y = y },
                Delay = delay,
                Duration = duration
            };

            AddPointOfInterest(poi);
        }

        /// <summary>
        /// Tracks a view rather than a fixed point. After a 0.5 s start the update timer keeps
        /// queuing the view's current location. A repeat call while the update timer runs only
        /// swaps the view and its timings.
        /// </summary>
        public void AddPointOfInterest(View view, int delay, int duration)
        {
            viewOfInterest = view;
            dynamicPointOfInterest = new PointOfInterest()
            {
                Location = view.PointOfInterest,
                Delay = delay,
                Duration = duration
            };

            if (tutorialUpdateTimer.Paused)
            {
                tutorialStartTimer.Reset();
            }
        }

        /// <summary>
        /// Points are ignored when no tip is showing. A hidden finger jumps to the point, fades in
        /// after Delay and starts tapping after Delay plus Duration plus 400 ms. With Delay 400 and
        /// Duration 800 that is 1600 ms. A finger already showing queues the point and starts the
        /// move timer if it is paused.
        /// </summary>
        public void AddPointOfInterest(PointOfInterest poi)
        {
            if (CurrentTip == TutorialTip.None)
            {
                return;
            }

            MenuItem tutorial = itemsKeyed["tutorial"];
            MenuItem finger = tutorial.children["finger"];

            if (!finger.visible || finger.isHidden)
            {
                finger.x = (int)poi.Location.X;
                finger.y = (int)poi.Location.Y;
                finger.show((int)poi.Delay);
                tutorialPokeTimer.Reset(TimeSpan.FromMilliseconds(poi.Delay + poi.Duration + 400));
            }
            else
            {
                pointsOfInterest.Add(poi);
                if (tutorialMoveTimer.Paused)
                {
                    tutorialMoveTimer.Reset(TimeSpan.FromMilliseconds(Math.Max(poi.Delay, 1)));
                }
            }
        }

        /// <summary>
        /// Closes the dialog and finger, pauses all five tutorial timers and completes the current
        /// tip, so the same tip is not offered again.
        /// </summary>
        public void HideTutorial()
        {
            MenuItem tutorial = itemsKeyed["tutorial"];
            MenuItem dialog = tutorial.children["zombie_box"];
            MenuItem finger = tutorial.children["finger"];

            if (dialog.visible && !dialog.isHidden)
            {
                dialog.hide(0);
            }

            if (finger.visible && !finger.isHidden)
            {
                finger.hide(0);
            }

            tutorialMoveTimer.Paused = true;
            tutorialPokeTimer.Paused = true;
            tutorialTalkingTimer.Paused = true;
            tutorialStartTimer.Paused = true;
            tutorialUpdateTimer.Paused = true;

            if (CurrentTip != TutorialTip.None)
            {
                CompleteTip(CurrentTip);
            }
            CurrentTip = TutorialTip.None;
            viewOfInterest = null;
        }

        /// <summary>
        /// Hides the tutorial only when the given tip is the one showing, so closing a panel does
        /// not cut off a different tip.
        /// </summary>
        public void HideTutorial(TutorialTip tip)
        {
            if (CurrentTip == tip)
            {
                HideTutorial();
            }
        }

        /// <summary>
        /// A tip marked PoiRequired is not completed if the finger never appeared (alpha 0 and not
        /// shown), so it can be shown again later. Otherwise the tip is recorded for the player
        /// and, for a signed-in gamer, in the saved prefs. Once the player has completed
        /// NUM_TUTORIAL_TIPS tips, all tips are turned off for them.
        /// </summary>
        private void CompleteTip(TutorialTip tip)
        {
            TutorialTipData tipData;
            if (TutorialTips.TryGetValue(tip, out tipData) && tipData.PoiRequired)
            {
                if (itemsKeyed["finger"].alpha == 0 && !itemsKeyed["finger"].IsShown())
                {
                    return;
                }
            }

            if (!CurrentPlayer.CompletedTips.Contains(tip))
            {
                CurrentPlayer.CompletedTips.Add(tip);
                if (CurrentPlayer.IsSignedInGamer && !XnaGame.Prefs.CompletedTips.Contains(tip))
                {
                    XnaGame.Prefs.CompletedTips.Add(tip);
                }
                if (CurrentPlayer.CompletedTips.Count >= TutorialTipData.NUM_TUTORIAL_TIPS)
                {
                    CurrentPlayer.TutorialTipsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Replaces the directed-hint queue with the ticker lines for this key. A key with no
        /// lines, such as "", leaves the queue empty, which stops directed hints.
        /// </summary>
        private void LoadDirectedHints(string key)
        {
            int tier = (int)TickerTier.DirectedHint;
            marqueeLog[tier].Clear();

            List<string> ticker;
            if (tickerText.TryGetValue(key, out ticker))
            {
                marqueeLog[tier].AddRange(ticker);
            }
        }

        /// <summary>
        /// Items in the pool count as free when their parent is null. A new clone is made from the
        /// event log's "tier" + n template and added to the pool for reuse.
        /// </summary>
        private ZombiesMenuItem getMessageItem(int tier)
        {
            // Look for an existing object first
            foreach (ZombiesMenuItem item in availableMessageItems)
            {
                if (item.parent == null && item.intValue == tier)
                {
                    return item;
                }
            }

            // None available, so make a new copy
            eventLog_text = (ZombiesMenuItem)eventLog.children["tier" + tier];
            ZombiesMenuItem new_item = (ZombiesMenuItem)eventLog_text.clone(this);
            new_item.parent = null;
            new_item.intValue = tier;
            availableMessageItems.Add(new_item);

            return new_item;
        }

        /// <summary>
        /// Adds the next ticker line only once the newest line, children[0] after AddTextToMarquee,
        /// ends within placement_width. Its right edge is x + dx + width, corrected for alignment:
        /// half the width is subtracted for HCENTER and the whole width for RIGHT. With two
        /// children or fewer, the log width is used as the edge.
        /// </summary>
        private void UpdateMarquee(GameTime gameTime)
        {
            // Check to see if anything is in the log yet
            int last_right = eventLog.getWidth();
            if (eventLog.children.Count > 2)
            {
                // Otherwise, get the first in the list and see where it is
                MenuItem last_item = eventLog.children[0];
                if (last_item.visible)
                {
                    int left_x = last_item.x + last_item.dx;
                    int width = last_item.getWidth();
                    if ((last_item.alignment & FengShui.Alignment.HCENTER) != 0)
                        left_x -= last_item.getWidth() / 2;
                    else if ((last_item.alignment & FengShui.Alignment.RIGHT) != 0)
                        left_x -= last_item.getWidth();

                    last_right = Math.Max(left_x + width, last_right);
                }
            }

            // Player messages come first. Otherwise a roll from 0 to 99 picks flavor for 0 to 20
            // and general hints for 0 to 50, and everything else goes to directed hints. A roll of
            // 10 with no flavor lines falls through to general, and then to directed if general is
            // empty too.
            if (last_right <= eventLog.placement_width)
            {
                // See if we have more stuff to write!
                int marqueeIndex = -1;
                if (marqueeLog[(int)TickerTier.Player].Count > 0)
                {
                    marqueeIndex = (int)TickerTier.Player;
                }
                else
                {
                    int ra = Game.ZombiesGame.Random.Next(100);
                    if (ra <= 20 && marqueeLog[(int)TickerTier.Flavor].Count > 0)
                    {
                        marqueeIndex = (int)TickerTier.Flavor;
                    }
                    else if (ra <= 50 && marqueeLog[(int)TickerTier.GeneralHint].Count > 0)
                    {
                        marqueeIndex = (int)TickerTier.GeneralHint;
                    }
                    else if (marqueeLog[(int)TickerTier.DirectedHint].Count > 0)
                    {
                        marqueeIndex = (int)TickerTier.DirectedHint;
                    }
                }

                // Add the thing
                if (marqueeIndex >= 0)
                {
                    // Hint and flavor lines go back to the end of their queue, so they keep
                    // cycling. Player messages are removed for good once shown.
                    string text = marqueeLog[marqueeIndex][0];
                    marqueeLog[marqueeIndex].RemoveAt(0);
                    if (marqueeIndex != (int)TickerTier.Player)
                    {
                        marqueeLog[marqueeIndex].Add(text);
                    }
                    AddTextToMarquee(text, marqueeIndex);
                }
            }
        }
        
        /// <summary>
        /// Takes a pooled item for the tier, sets its bulleted text and puts it 14 px past the
        /// right edge of the rightmost visible ticker item. It is inserted at index 0, which is the
        /// item UpdateMarquee checks next.
        /// </summary>
        private void AddTextToMarquee(string text, int tier)
        {
            ZombiesMenuItem eventItem = getMessageItem(tier);
        
            eventItem.name = "event";
            eventItem.type = MenuItemType.TYPE_TEXT;
            eventItem.isAnimating = true;
            eventItem.text = "• " + text;
            eventItem.marqueeLoop = false;
            eventItem.measure();
            eventItem.prepare();
            eventItem.show(0);
            
            int next_left_x = eventLog.getWidth();
            for (int i = 0; i < eventLog.children.Count; i++)
            {
                MenuItem last_item = eventLog.children[i];
                if (last_item.visible)
                {
                    int left_x = last_item.x + last_item.dx;
                    int width = last_item.getWidth();
                    if ((last_item.alignment & FengShui.Alignment.HCENTER) != 0)
                        left_x -= last_item.getWidth() / 2;
                    else if ((last_item.alignment & FengShui.Alignment.RIGHT) != 0)
                        left_x -= last_item.getWidth();

                    next_left_x = Math.Max(left_x + width, next_left_x);
                }
            }
            eventItem.dx = next_left_x + 14;
            eventLog.insertChild(0, eventItem);
        }

        /// <summary>
        /// Frame driver. It refreshes pause state, advances every Timer, runs each countdown and
        /// polls the views that the HUD has to follow. The end-of-turn hand-off depends on the
        /// discard and played-card countdowns having run out first.
        /// </summary>
        public override void update(GameTime gameTime)
        {
            base.update(gameTime);
            UpdatePaused();
            totalGameTime = gameTime.TotalGameTime;
            phaseChangeTimer.Update(gameTime);
            updateCardLocationTimer.Update(gameTime);
            tutorialMoveTimer.Update(gameTime);
            tutorialPokeTimer.Update(gameTime);
            tutorialTalkingTimer.Update(gameTime);
            tutorialStartTimer.Update(gameTime);
            tutorialUpdateTimer.Update(gameTime);
            noflyTimer.Update(gameTime);
            endTurnTimer.Update(gameTime);
            cardPlayedTutorialTimer.Update(gameTime);

            if (updatePlayers)
            {
                UpdatePlayers(true);
            }

            // When the fold delay set by tile placement or targeting runs out, the players HUD
            // eases to the "minimal" spot over 400 ms and its arrow turns to 180 degrees.
            if (hidePlayersDelay.TotalMilliseconds > 0.0)
            {
                hidePlayersDelay -= gameTime.ElapsedGameTime;
                if (hidePlayersDelay.TotalMilliseconds <= 0.0)
                {
                    MenuItem tuck_hud = itemsKeyed["players_hud"].children["minimal"];
                    MenuItem arrow = itemsKeyed["players_hud"].children["players"].children["hud_arrow"];

                    arrow.parent.TransitionTo(TransitionEffect.EASE, tuck_hud.x, tuck_hud.y, 0, 400);
                    arrow.RotateTo(180f, 400);
                    noflyTimer.Reset();
                }
            }

            // Update the marquee
            UpdateMarquee(gameTime);

            // If nothing is visible, see if we need to show another card and open the hud
            if (!cardsOfInterestHud.children["card"].visible && cardsOfInterest.Count > 0)
            {
                // The next card of interest is shown as soon as the card item finishes hiding
                // after "next_card".
                GetNextCardOfInterest();
            }

            // Update place tile view, we may be auto-advancing
            if (itemsKeyed["place_tile"].IsShown() && CurrentPlayer is HumanPlayer)
            {
                // When the placement view reports the tile as placed, the auto button gives way to
                // done, and the PlaceTileNext tip or the first incomplete poke tip is shown.
                PlaceTileView view = Player.PlaceTileView;
                MenuItem btn_auto = itemsKeyed["place_tile"].children["btn_auto"];
                if (btn_auto.visible && !btn_auto.isHidden && view.IsPlaced)
                {
                    // Tutorial messages
                    if (!DisplayTip(TutorialTip.PlaceTileNext))
                    {
                        for (TutorialTip tip = TutorialTip.PlaceTileNextPoke1; tip <= TutorialTip.PlaceTileNextPoke3; tip++)
                        {
                            if (DisplayTip(tip))
                                break;
                        }
                    }

                    btn_auto.hide(0);
                    itemsKeyed["place_tile"].children["btn_done"].show(0);
                }
            }

            // Update populate tile view, we may be auto-advancing
            if (itemsKeyed["populate_tile"].IsShown())
            {
                // Remaining tokens are the tile totals minus what the view has placed. A tile with
                // 3 zombies and 1 placed shows 2. The highlighted button follows the view's state.
                MenuItem mi_populate = itemsKeyed["populate_tile"];
                MenuItem buttons = mi_populate.children["buttons"];
                PlaceTokensView view = Player.PlaceTokensView;
                TileData data = view.Tile.TileData;
                int maxZombies = data.Zombies - view.Zombies.Count;
                int maxLife = data.Life - view.Hearts.Count;
                int maxBullets = data.Bullets - view.Bullets.Count;

                buttons.children["num_zombies"].text = maxZombies.ToString();
                buttons.children["num_hearts"].text = maxLife.ToString();
                buttons.children["num_bullets"].text = maxBullets.ToString();

                buttons.children["zombies"].frame = view.State == PlaceTokensState.Zombies ? 1 : 0;
                buttons.children["hearts"].frame = view.State == PlaceTokensState.Hearts ? 1 : 0;
                buttons.children["bullets"].frame = view.State == PlaceTokensState.Bullets ? 1 : 0;
                buttons.prepare();

                // The title format has one placeholder, filled with the text for the token type
                // being placed.
                string hud_title = XnaGame.Text[mi_populate.children["title"].text_key];
                switch (view.State)
                {
                    case PlaceTokensState.Zombies:
                        hud_title = String.Format(hud_title, XnaGame.Text["place-zombies"]);
                        break;
                    case PlaceTokensState.Hearts:
                        hud_title = String.Format(hud_title, XnaGame.Text["place-hearts"]);
                        break;
                    case PlaceTokensState.Bullets:
                        hud_title = String.Format(hud_title, XnaGame.Text["place-bullets"]);
                        break;
                }
                // The title is laid out again only when its text changes, not on every frame.
                if (hud_title != mi_populate.children["title"].text)
                {
                    mi_populate.children["title"].text = hud_title;
                    mi_populate.prepare();
                }

                // When all three counts reach zero, done replaces automate and the next-step tips
                // are offered. When tokens go back to remaining, automate returns.
                if (maxZombies + maxLife + maxBullets == 0 && !mi_populate.children["btn_done"].visible)
                {
                    mi_populate.children["automate"].hide(0);
                    mi_populate.children["btn_done"].show(0);

                    // Tutorial messages
                    if (!DisplayTip(TutorialTip.PopulateTileNext))
                    {
                        for (TutorialTip tip = TutorialTip.PopulateTileNextPoke1; tip <= TutorialTip.PopulateTileNextPoke3; tip++)
                        {
                            if (DisplayTip(tip))
                                break;
                        }
                    }
                }
                else if (maxZombies + maxLife + maxBullets > 0 && !mi_populate.children["btn_done"].isHidden)
                {
                    mi_populate.children["automate"].show(0);
                    mi_populate.children["btn_done"].hide(0);
                }
            }

            // Keeps the spawn counter label in step with the view, and swaps automate for done
            // when no spawns are left.
            if (itemsKeyed["spawn_zombies"].visible && !itemsKeyed["spawn_zombies"].isHidden)
            {
                SpawnZombiesView view = ((HumanPlayer)game.CurrentPlayer).SpawnZombiesView;
                MenuItem mi_populate = itemsKeyed["spawn_zombies"];
                ZombiesMenuItem btn_zomb = (ZombiesMenuItem)mi_populate.children["automate"].children["value"];

                if (btn_zomb.intValue != view.ZombieSpawnsRemaining)
                {
                    btn_zomb.intValue = view.ZombieSpawnsRemaining;
                    btn_zomb.text = view.ZombieSpawnsRemaining.ToString();
                    btn_zomb.prepare();
                }

                if (view.ZombieSpawnsRemaining == 0 && !mi_populate.children["automate"].isHidden)
                {
                    mi_populate.children["automate"].hide(0);
                    mi_populate.children["done"].show(0);
                }
                else if (view.ZombieSpawnsRemaining > 0 && !mi_populate.children["automate"].visible)
                {
                    mi_populate.children["automate"].show(0);
                    mi_populate.children["done"].hide(0);
                }
            }

            // New or activated cards owned by a human pulse between white and mid-grey with t =
            // |sin(ms / 250)|. At about 393 ms t is close to 1 and the card is fully grey. Each
            // card's discard toggle frame follows its Discard flag.
            if (cardHud.visible)
            {
                for (int i = 0; i < cardList.Count; i++)
                {
                    MenuItem item = cardItems[i];
                    if ((cardList[i].IsNew || cardList[i].WasActivated) && cardList[i].Owner is HumanPlayer)
                    {
                        Color to_color = Color.Lerp(Color.White, Color.Black, 0.5f);
                        float t = (float)Math.Abs(Math.Sin((totalGameTime.TotalMilliseconds / CARD_PULSE_SPEED)));
                        item.children["image"].color = Color.Lerp(Color.White, to_color, t);
                    }
                    else
                    {
                        item.children["image"].color = Color.White;
                    }

                    item.children["ui-discard"].frame = cardList[i].Discard ? 1 : 0;
                }
            }

            // The queued phase is applied only after a second in which the strip is idle, so a
            // show transition is not cut off. When auto-hide was asked for, the strip hides 1.5 s
            // later.
            if (phaseChangeDelay.TotalMilliseconds > 0.0 && phasesHud.state == MenuItemState.STATE_IDLE)
            {
                phaseChangeDelay -= gameTime.ElapsedGameTime;
                if (phaseChangeDelay.TotalMilliseconds <= 0.0)
                {
                    UpdatePhase(nextPhase);
                    if (autoHidePhase)
                    {
                        phaseHideDelay = TimeSpan.FromSeconds(1.5);
                    }
                }
            }

            if (phaseHideDelay.TotalMilliseconds > 0.0)
            {
                phaseHideDelay -= gameTime.ElapsedGameTime;
                if (phaseHideDelay.TotalMilliseconds <= 0.0 && !phasesHud.isHidden)
                {
                    phasesHud.hide(0);
                }
            }

            // For a claustrophobic player, skipping movement is offered only while their token
            // stands on a cell that is not interior.
            if (CurrentPlayer.IsClaustrophobic)
            {
                btnMovement.children["skip"].visible = !CurrentPlayer.Token.Cell.IsInterior;
            }

            // During a human's Movement phase, the movement button is shown only while the view is
            // selecting a destination.
            if (CurrentPlayer is HumanPlayer && CurrentPlayer.CurrentPhase == Phase.Movement)
            {
                HumanPlayer player = (HumanPlayer)CurrentPlayer;
                if (btnMovement.visible && !btnMovement.isHidden &&
                    player.MovementView.State != MovementViewState.SelectingDestination)
                {
                    btnMovement.hide(0);
                }
                else if (!btnMovement.visible &&
                         player.MovementView.State == MovementViewState.SelectingDestination &&
                         CurrentPlayer is HumanPlayer)
                {
                    btnMovement.show(0);
                }
            }

            // Once modifiers have finished, the blue die shows a rolled face and the modifier item
            // has fully hidden, the movement roll panel closes and the pending roll event goes to
            // the game log.
            if (movementRoll.visible && !cardHud.visible)
            {
                MenuItem modifier = movementRoll.children["modifier"];
                bool updateMod = UpdateDiceModifiers(movementRoll, gameTime);

                if (!updateMod && blueDie.visible && !movementRoll.isHidden &&
                    blueDie.children["value"].frame != DIE_MOVEMENT &&
                    !modifier.isBusy() && modifier.isHidden)
                {
                    movementRoll.hide(0);
                    game.Log.Add(CurrentPlayer, diceRollEvent);
                    diceRollEvent = null;
                }
            }

            // The continue button follows whether a destination is picked. The first time one is
            // picked the StartMoving tip is shown, and that tip closes once the token starts
            // moving.
            if (btnMovement.visible && CurrentPlayer is HumanPlayer)
            {
                MenuItem continue_btn = btnMovement.children["continue"];
                MovementView view = ((HumanPlayer)CurrentPlayer).MovementView;

                if (view.HasDestination && !continue_btn.visible)
                {
                    continue_btn.show(0);
                    DisplayTip(TutorialTip.StartMoving);
                }
                else if (!view.HasDestination && continue_btn.IsShown())
                {
                    continue_btn.hide(0);
                }

                if (view.State == MovementViewState.Moving &&
                    CurrentTip == TutorialTip.StartMoving)
                {
                    HideTutorial();
                }
            }

            // Resolves a combat roll once the green die is revealed and modifiers have settled.
            // Setting diceTotal to 0 stops this from running twice. If the total meets the
            // zombie's strength the player wins. If the needed bullets exceed what the player
            // holds and hearts are 1 or fewer, the player dies. Otherwise bullet or heart choices
            // are offered.
            if (combatHud.IsShown() && !cardHud.visible)
            {
                MenuItem modifier = combatHud.children["modifier"];
                bool updateMod = UpdateDiceModifiers(combatHud, gameTime);

                if (!updateMod && greenDie.visible && greenDie.children["value"].frame != DIE_COMBAT &&
                    !modifier.isBusy() && modifier.isHidden && diceTotal > 0)
                {
                    diceTotal = 0;
                    int zombieStrength = theZombie.CombatStrength - combatTotal;
                    if (combatTotal >= theZombie.CombatStrength)
                    {
                        CurrentPlayer.IsResolvingCombat = true;

                        // A winning total above 6 is flagged as overkill on the player.
                        if (combatTotal > 6)
                            CurrentPlayer.WasOverkill = true;

                        combatHud.children["combat_strength"].hide(0);
                        combatResult.text = XnaGame.Text["combat_win"];
                        combatResult.prepare();
                        combatResult.show(0);

                        if (numBulletsUsed > 0)
                        {
                            CurrentPlayer.UseBullets(numBulletsUsed);
                        }
                        else
                        {
                            CurrentPlayer.UseNothing();
                        }
                    }
                    else if (zombieStrength > CurrentPlayer.Bullets && CurrentPlayer.Hearts <= 1)
                    {
                        CurrentPlayer.IsResolvingCombat = true;
                        game.Log.Add(CurrentPlayer, new MessageEvent(String.Format(XnaGame.Text["combat_lose_txt"], CurrentPlayer.Name), 1));

                        combatHud.children["combat_strength"].hide(0);
                        combatResult.text = XnaGame.Text["combat_lose"];
                        combatResult.prepare();
                        combatResult.show(0);
                        CurrentPlayer.Die();
                    }
                    else
                    {
                        CurrentPlayer.IsResolvingCombat = false;

                        combatHud.children["combat_strength"].hide(0);
                        combatResult.text = XnaGame.Text["combat_choice"];
                        combatResult.prepare();
                        combatResult.show(200);

                        combatHud.children["choice_txt"].show(0);

                        if (CurrentPlayer is ComputerPlayer)
                        {
                            // A computer player decides right away. Its bullet or heart choice
                            // runs through the same UseBullet and UseHeart used by the buttons.
                            combatDecision = ((ComputerPlayer)CurrentPlayer).HandleCombat(theZombie, diceRollResult);
                            switch (combatDecision)
                            {
                                case Player.CombatDecision.UseBullet:
                                    UseBullet();
                                    break;

                                case Player.CombatDecision.UseHeart:
                                    UseHeart();
                                    break;
                            }
                        }

                        bool displayedTip = DisplayTip(TutorialTip.Combat);
                        int delay = HUD_TITLE_HIDE_DELAY_TIME;

                        if (!displayedTip)
                        {
                            for (TutorialTip tip = TutorialTip.CombatPoke1; tip <= TutorialTip.CombatPoke3; tip++)
                            {
                                if (DisplayTip(tip))
                                {
                                    displayedTip = true;
                                    break;
                                }
                            }
                        }

                        // The bullet button appears when the player holds enough bullets. Strength
                        // 5 against a total of 3 needs 2, giving frame clamp(1) and "2" in its
                        // text. The finger visits the bullet button at 2000 ms and the heart
                        // button 1500 ms later, and then a point at (0, 0) hides it.
                        if (zombieStrength <= CurrentPlayer.Bullets)
                        {
                            btnBullets.frame = (int)MathHelper.Clamp(zombieStrength - 1, 0, btnBullets.numFrames - 1);
                            btnBullets.children["text"].text = String.Format(XnaGame.Text[btnBullets.children["text"].text_key], zombieStrength);
                            combatHud.children["use_bullet"].show(0);
                            if (displayedTip)
                            {
                                AddPointOfInterest(combatHud.children["use_bullet"].x, combatHud.children["use_bullet"].y, delay, 800);
                                delay += 1500;
                            }
                        }
                        if (CurrentPlayer.Hearts > 1)
                        {
                            combatHud.children["use_heart"].show(0);
                            if (displayedTip)
                            {
                                AddPointOfInterest(combatHud.children["use_heart"].x, combatHud.children["use_heart"].y, delay, 800);
                                delay += 1500;
                            }
                        }
                        if (displayedTip)
                        {
                            // A point at the origin is the marker that makes the move timer hide
                            // the finger instead of moving it.
                            AddPointOfInterest(0, 0, delay, 0);
                        }
                    }
                }
            }

            // Closes the MoveZombie tip once a zombie is being moved, and keeps the count on the
            // done button equal to the zombies left to move.
            if (zombieRoll.visible && CurrentPlayer is HumanPlayer)
            {
                ZombieMovementView zombieView = ((HumanPlayer)CurrentPlayer).ZombieMovementView;
                if (zombieView.State == ZombieMovementState.MovingZombie &&
                    CurrentTip == TutorialTip.MoveZombie)
                {
                    HideTutorial();
                }

                MenuItem done_button = zombieRoll.children["done"];
                ZombiesMenuItem lblRemaining = (ZombiesMenuItem)done_button.children["value"];

                if (lblRemaining.intValue != CurrentPlayer.ZombiesLeftToMove)
                {
                    lblRemaining.intValue = CurrentPlayer.ZombiesLeftToMove;
                    lblRemaining.text = CurrentPlayer.ZombiesLeftToMove.ToString();
                    lblRemaining.prepare();
                }
            }

            // When the spin countdown runs out, the result is revealed. With no pending event,
            // visible dice are activated, which is how computer players roll. Movement adds its
            // modified value, zombie rolls are logged and open the done button, and combat rolls
            // add the face and are logged.
            if (diceRollDelay.TotalMilliseconds > 0.0)
            {
                diceRollDelay -= gameTime.ElapsedGameTime;
                if (diceRollDelay.TotalMilliseconds <= 0.0)
                {
                    if (diceRollEvent == null)
                    {
                        if (movementRoll.visible)
                        {
                            activate(blueDie);
                        }
                        if (redDie.visible)
                        {
                            activate(redDie);
                        }
                        if (combatHud.visible)
                        {
                            activate(greenDie);
                        }
                    }
                    else if (diceRollEvent is MovementRollEvent)
                    {
                        blueDie.visible = true;
                        itemsKeyed["dice_blue-spin"].visible = false;
                        
                        MenuItem modifier = movementRoll.children["modifier"];
                        // The movement value is the face times the player's MovementMultiplier,
                        // cut to an integer and at least 1. A 3 with multiplier 0.5 gives 1, and
                        // so does a 1, which would give 0 but is raised to 1.
                        int modMovement = Math.Max((int)(diceRollResult * CurrentPlayer.MovementMultiplier), 1);
                        
                        diceTotal += modMovement;
                        modifier.children["image"].visible = false;
                        modifier.children["value"].text = "+" + modMovement;
                        modifier.prepare();
                        modifier.show(0);
                    }
                    else if (diceRollEvent is ZombieMovementRollEvent)
                    {
                        redDie.visible = true;
                        itemsKeyed["dice_red-spin"].visible = false;
                        game.Log.Add(CurrentPlayer, diceRollEvent);
                        diceRollEvent = null;

                        redDie.hide(500);
                        zombieRoll.children["done"].show(0);

                        if (CurrentPlayer is HumanPlayer)
                        {
                            DisplayTip(TutorialTip.MoveZombie);
                            ZombieMovementView zombieView = ((HumanPlayer)CurrentPlayer).ZombieMovementView;
                            AddPointOfInterest(zombieView, 0, 800);
                        }
                    }
                    else if (diceRollEvent is CombatRollEvent)
                    {
                        greenDie.visible = true;
                        itemsKeyed["dice_green-spin"].visible = false;

                        MenuItem modifier = combatHud.children["modifier"];

                        diceTotal += diceRollResult;
                        modifier.children["image"].visible = false;
                        modifier.children["value"].text = "+" + diceRollResult;
                        modifier.prepare();
                        modifier.show(0);
                        game.Log.Add(CurrentPlayer, diceRollEvent);
                        diceRollEvent = null;
                    }
                }
            }

            // The played-card panel closes in two stages. When the countdown first expires the
            // panel is hidden and another 900 ms is given for the hide. The second expiry
            // refreshes pause state, since the panel counts as pausing while it is visible.
            if (playcardTimer.TotalMilliseconds > 0.0)
            {
                playcardTimer -= gameTime.ElapsedGameTime;
                if (playcardTimer.TotalMilliseconds <= 0.0)
                {
                    MenuItem playcard_ui = itemsKeyed["playcard-ui"];

                    if (playcard_ui.IsShown())
                    {
                        playcardTimer = TimeSpan.FromMilliseconds(900);
                        playcard_ui.hide(0);
                    }
                    else
                    {
                        UpdatePaused();
                    }
                }
            }

            // The discard countdown runs only after the played-card one has finished, so a discard
            // shows after any played card. For humans it then ends the turn through endTurnTimer.
            // For computer players the panel is hidden and a 1 s turn-end wait starts.
            if (playcardTimer.TotalMilliseconds <= 0.0 && discardTimer.TotalMilliseconds > 0.0)
            {
                discardTimer -= gameTime.ElapsedGameTime;
                if (discardTimer.TotalMilliseconds <= 0.0)
                {
                    MenuItem discard_ui = itemsKeyed["discard-ui"];
                    if (discard_ui.visible && !discard_ui.isHidden)
                    {
                        if (CurrentPlayer is HumanPlayer)
                        {
                            endTurnTimer.Reset(TimeSpan.FromSeconds(0.1));
                        }
                        else
                        {
                            discard_ui.hide(0);
                            turnEndDelay = TimeSpan.FromMilliseconds(1000);
                        }
                    }
                }
            }

            // Leaves for "turn_start" once every countdown before it has finished and the game is
            // not over. Any floating texts are dropped first.
            if (discardTimer.TotalMilliseconds <= 0.0 &&
                playcardTimer.TotalMilliseconds <= 0.0 &&
                turnEndDelay.TotalMilliseconds > 0.0 &&
                !KillGame)
            {
                turnEndDelay -= gameTime.ElapsedGameTime;
                if (turnEndDelay.TotalMilliseconds <= 0.0)
                {
                    sprites.Clear();
                    parent.back("turn_start");
                }
            }

            // Goes backwards through the list so removing finished floating texts does not skip
            // any.
            for (int i = sprites.Count - 1; i >= 0; i--)
            {
                sprites[i].update(gameTime);
                if (sprites[i].state == MenuItemState.STATE_IDLE)
                {
                    sprites.RemoveAt(i);
                }
            }

            // s runs from 1 down to 0 as the fade timer drains. Each frame fadeAlpha moves to
            // Lerp(target, current, s), so it reaches the target when the timer hits zero.
            if (fadeTimer.TotalMilliseconds > 0.0)
            {
                fadeTimer -= gameTime.ElapsedGameTime;
                float safe_alpha = MathHelper.Clamp((float)(fadeTimer.TotalMilliseconds / fadeDuration), 0, 1);
                fadeAlpha = MathHelper.Lerp(_toAlpha, fadeAlpha, safe_alpha);
            }
        }

        /// <summary>
        /// Input is ignored while the screen is in state 2. The game pauses while any modal card,
        /// target, death or tip panel is shown, or while the upsell menu is. Audio pauses and
        /// resumes only on a human's turn, when the pause state flips.
        /// </summary>
        private void UpdatePaused()
        {
            game.IgnoreInput = state == 2;

            bool wasPaused = game.IsPaused;
            game.IsPaused = cardsOfInterestHud.IsShown() ||
                            cardHud.IsShown() ||
                            itemsKeyed["target_player"].IsShown() ||
                            itemsKeyed["butterfingers"].IsShown() ||
                            itemsKeyed["playcard-ui"].visible ||
                            itemsKeyed["death-ui"].IsShown() ||
                            itemsKeyed["cardtip-ui"].IsShown() ||
                            parent.IsUpsellShown;

            if (CurrentPlayer is HumanPlayer)
            {
                if (!wasPaused && game.IsPaused)
                {
                    AudioManager.Pause();
                }
                else if (wasPaused && !game.IsPaused)
                {
                    AudioManager.Resume();
                }
            }
        }

        /// <summary>
        /// Does nothing unless the phase strip is on for this turn. It shows the strip and stores
        /// the request, and update applies it after a second.
        /// </summary>
        private void ChangeHudPhase(HudPhase phase, bool autoHide)
        {
            if (ShowTurnPhase)
            {
                autoHidePhase = autoHide;
                nextPhase = phase;
                phaseChangeDelay = TimeSpan.FromSeconds(1.0);
                if (!phasesHud.visible || phasesHud.state == MenuItemState.STATE_TRANSITION_OUT)
                {
                    phasesHud.show(0);
                }
            }
        }

        /// <summary>
        /// Highlights the selected phase and dims phases the player has no pending turn phase for.
        /// Movement also counts as available while the roll phase is selected or pending. The
        /// Zombie phase is always dimmed in SurvivalHorror unless it is selected.
        /// </summary>
        private void UpdatePhase(HudPhase phase)
        {
            if (ShowTurnPhase)
            {
                currentPhase = phase;
                int index = (int)phase;

                for (int i = 0; i < NUM_PHASES; i++)
                {
                    bool selected = i == index;
                    bool available = false;

                    switch ((HudPhase)i)
                    {
                        case HudPhase.Tile:
                            available = CurrentPlayer.pendingPhases.Contains(Phase.PlaceTile);
                            break;

                        case HudPhase.Draw:
                            available = CurrentPlayer.pendingPhases.Contains(Phase.DrawEventCards);
                            break;

                        case HudPhase.MovementRoll:
                            available = CurrentPlayer.pendingPhases.Contains(Phase.RollForMovement);
                            break;

                        case HudPhase.Movement:
                            available = phase == HudPhase.MovementRoll ||
                                        CurrentPlayer.pendingPhases.Contains(Phase.Movement) ||
                                        CurrentPlayer.pendingPhases.Contains(Phase.RollForMovement);
                            break;

                        case HudPhase.Zombie:
                            if (game.GameType != GameType.SurvivalHorror)
                            {
                                available = CurrentPlayer.pendingPhases.Contains(Phase.RollForZombieMovement) ||
                                            CurrentPlayer.pendingPhases.Contains(Phase.ZombieMovement);
                            }
                            break;

                        case HudPhase.Discard:
                            available = CurrentPlayer.pendingPhases.Contains(Phase.EndTurn);
                            break;
                    }

                    // Strip items are numbered from 1, so index 0 (Tile) uses phase_1.
                    MenuItem item = phasesHud.children["phase_" + (i + 1)];
                    item.children["selected"].visible = selected;
                    item.children["name"].visible = !selected;
                    if (available || selected)
                    {
                        item.color = Color.White;
                        item.children["name"].color = Color.White;
                    }
                    else
                    {
                        item.children["name"].color = Color.DarkGray * 0.75f;
                        item.color = item.children["name"].color;
                    }

                    item.frame = selected ? 1 : 0;
                    item.measure();
                }
            }
        }

        /// <summary>
        /// Returns true while a modifier is being applied or shown, which keeps the roll from being
        /// treated as finished. Each modifier not yet applied is added to the total and shown with
        /// its card image. When the modifier item is visible and idle, a 600 ms countdown starts,
        /// and at its end the new total is written and the item hidden.
        /// </summary>
        private bool UpdateDiceModifiers(MenuItem item, GameTime gameTime)
        {
            MenuItem modifier = item.children["modifier"];
            if (modifierDisplayTime.TotalMilliseconds > 0.0)
            {
                modifierDisplayTime -= gameTime.ElapsedGameTime;
                if (modifierDisplayTime.TotalMilliseconds <= 0.0)
                {
                    item.children["total"].text = diceTotal.ToString();
                    item.prepare();
                    modifier.hide(0);
                }

                return true;
            }

            if (CurrentPlayer.Modifiers.Count > activeModifiers.Count || modifier.visible)
            {
                DiceModifier next_mod = null;
                foreach (DiceModifier m in CurrentPlayer.Modifiers)
                {
                    if (!activeModifiers.Contains(m))
                    {
                        next_mod = m;
                        break;
                    }
                }

                if (!modifier.visible && !modifier.isBusy() && next_mod != null)
                {
                    DiceModifier mod = next_mod;
                    diceTotal += mod.Modifier;

                    modifier.children["image"].visible = true;
                    SetCardImage(modifier.children["image"], mod.Card.DetailImage);
                    string val = "";
                    if (mod.Modifier != 0)
                    {
                        // A non-zero modifier is shown with a sign, such as "+2" or "-1". A pure
                        // multiplier shows no number.
                        val = (mod.Modifier >= 0 ? "+" : "") + mod.Modifier;
                    }
                    modifier.children["value"].text = val;

                    if (mod.Multiplier != 0.0f)
                    {
                        // A multiplier of 0 means the modifier has none. The combined value is
                        // shown as "x2" for 2 or "/2" for 0.5, and as nothing at exactly 1.
                        diceMultiplier *= mod.Multiplier;
                    }
                    item.children["multi"].text = "";
                    if (diceMultiplier > 1.0f)
                    {
                        item.children["multi"].text = "x" + diceMultiplier;
                    }
                    else if (diceMultiplier < 1.0f)
                    {
                        item.children["multi"].text = "/" + (1.0f / diceMultiplier);
                    }

                    modifier.prepare();
                    modifier.show(0);
                    activeModifiers.Add(mod);
                }
                else if (modifier.visible && !modifier.isBusy())
                {
                    modifierDisplayTime = TimeSpan.FromMilliseconds(MODIFIER_SHOW_TIME);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Player panels are told apart only by their tint, so colour identifies the player.
        /// Returns null when no player has that colour.
        /// </summary>
        private Player FindPlayer(Color color)
        {
            for (int i = 0; i < game.Players.Count; i++)
            {
                if (game.Players[i].Color == color)
                {
                    return game.Players[i];
                }
            }
            return null;
        }

        /// <summary>
        /// On computer turns only the replay panel is updated. On human turns the current player
        /// goes in current_player, and the others fill the slots in turn order after them. With
        /// three players and TurnOrder 1, slot 0 gets player 2 and slot 1 gets player 0, and slots
        /// 2 and 3 are hidden. TurnOrder is used as an index into game.Players.
        /// </summary>
        private void UpdatePlayers(bool animate)
        {
            if (CurrentPlayer is ComputerPlayer)
            {
                UpdatePlayer(CurrentPlayer, itemsKeyed["replay-ui"].children["player"], animate);
            }
            else
            {
                int index = CurrentPlayer.TurnOrder;
                UpdatePlayer(CurrentPlayer, itemsKeyed["current_player"], animate);

                for (int i = 0; i < 4; i++)
                {
                    if (++index >= game.Players.Count)
                        index = 0;

                    if (i < game.Players.Count - 1)
                    {
                        UpdatePlayer(game.Players[index], players[i], animate);
                    }
                    else
                    {
                        players[i].visible = false;
                    }
                }
            }
        }

        /// <summary>
        /// Fills one panel with icon, name, colour and counts. A count is rewritten only when its
        /// value changes, and with animate set the difference from the displayed text floats above
        /// it, for example "+1" or "-2".
        /// </summary>
        private void UpdatePlayer(Player player, MenuItem item, bool animate)
        {
            // Update player icon
            MenuItem icon = item.children["usericon"];
            ZombiesMenuItem hearts = (ZombiesMenuItem)item.children["hearts"];
            ZombiesMenuItem bullets = (ZombiesMenuItem)item.children["bullets"];
            ZombiesMenuItem kills = (ZombiesMenuItem)item.children["kills"];

            icon.type = MenuItemType.TYPE_IMAGE;
            icon.image = player.Icon;

            MenuItem name = item.children["name"];
            if (name.text != player.Name)
            {
                name.text = player.Name;
                name.prepare();

                // The backing plate of the current player's name is placed just past the name,
                // with NAME_BACKER_BUFFER added.
                if (item.name == "current_player")
                    item.children["bkr-name"].x = name.getWidth() + NAME_BACKER_BUFFER;
            }

            item.color = player.Color;
            item.children["fillrect"].color = player.Color;
            item.children["ui-frame"].color = player.Color;

            if (kills.intValue != player.Trophies)
            {
                kills.intValue = player.Trophies;
                string old_v = kills.text;
                kills.text = player.Trophies.ToString();
                kills.prepare();

                if (animate)
                {
                    int old_tr = int.Parse(old_v);
                    int new_tr = int.Parse(kills.text);
                    int diff = new_tr - old_tr;

                    if (Math.Abs(diff) > 0)
                    {
                        AnimateText(kills, (diff > 0 ? "+" : "") + diff);
                    }
                }
            }
            if (bullets.intValue != player.Bullets)
            {
                bullets.intValue = player.Bullets;
                string old_v = bullets.text;
                bullets.text = player.Bullets.ToString();
                bullets.prepare();

                if (animate)
                {
                    int old_tr = int.Parse(old_v);
                    int new_tr = int.Parse(bullets.text);
                    int diff = new_tr - old_tr;

                    if (Math.Abs(diff) > 0)
                    {
                        AnimateText(bullets, (diff > 0 ? "+" : "") + diff);
                    }
                }
            }
            if (hearts.intValue != player.Hearts)
            {
                hearts.intValue = player.Hearts;
                string old_v = hearts.text;
                hearts.text = player.Hearts.ToString();
                hearts.prepare();

                if (animate)
                {
                    int old_tr = int.Parse(old_v);
                    int new_tr = int.Parse(hearts.text);
                    int diff = new_tr - old_tr;

                    if (Math.Abs(diff) > 0)
                    {
                        AnimateText(hearts, (diff > 0 ? "+" : "") + diff);
                    }
                }
            }

            if (item.children.ContainsKey("btn_crdhand"))
            {
                HumanProp prop = XnaGame.MapRenderer.GetProp(player);
                // The hand button works only for the human whose turn it is, while they hold
                // cards, their figure is not moving, combat is not resolving and no roll is
                // waiting to be committed.
                bool btnHandEnabled = player.Hand.Count > 0 && player.TurnOrder == CurrentPlayer.TurnOrder &&
                                      player is HumanPlayer && prop != null && !prop.IsMoving &&
                                      !player.IsResolvingCombat && diceRollEvent == null;
                if (btnHandEnabled)
                {
                    item.children["btn_crdhand"].color = Color.White;
                }
                else
                {
                    item.children["btn_crdhand"].color = Color.Lerp(Color.White, Color.Black, 0.75f);
                }
                item.children["btn_crdhand"].enabled = btnHandEnabled;
                item.children["btn_crdhand"].allowFocus = btnHandEnabled;
            }

            // The cards-in-play button works when the player has cards in play and is not
            // resolving combat. Panels without this child are left as they are.
            bool btnCardsEnabled = player.CardsInPlay.Count > 0 && !player.IsResolvingCombat;
            MenuItem cardsInPlay;
            if (item.children.TryGetValue("cardsinplay", out cardsInPlay))
            {
                if (btnCardsEnabled)
                {
                    cardsInPlay.children["btn_crdplayed"].color = Color.White;
                }
                else
                {
                    cardsInPlay.children["btn_crdplayed"].color = Color.Lerp(Color.White, Color.Black, 0.75f);
                }
                cardsInPlay.enabled = btnCardsEnabled;
                cardsInPlay.allowFocus = btnCardsEnabled;
            }
        }

        /// <summary>
        /// Clones the stat item as a floating label at the same spot. It rises 100 px while fading
        /// out over 1500 ms, and update removes it once it is idle.
        /// </summary>
        private void AnimateText(MenuItem item, string text)
        {
            ZombiesMenuItem animItem = (ZombiesMenuItem)item.clone(this);
            animItem.parent = null;
            animItem.text = text;
            MenuItem icon;
            if (animItem.children.TryGetValue("icon", out icon))
            {
                icon.visible = true;
            }
            animItem.prepare();
            animItem.x = item.getX();
            animItem.y = item.getY();
            animItem.stroke_width = STROKE_THICKNESS;
            animItem.alignment = FengShui.Alignment.TOP | FengShui.Alignment.LEFT;
            animItem.trans_out_delay = 0;
            animItem.TransitionTo(TransitionEffect.FADE, animItem.x, animItem.y, animItem.x, animItem.y - 100, 0, 0, 1500, true);
            sprites.Add(animItem);
        }

        /// <summary>
        /// Brief modal panel for a card someone played or used. The target block appears only when
        /// the card targets a player other than the current one, and a targeted card's image leaves
        /// by sliding up instead of fading. The panel closes after PLAYCARD_UI_HIDE_TIMER plus
        /// delay.
        /// </summary>
        private void ShowPlayCardUI(string title, EventCard card, int delay)
        {
            currentCard = card;
            MenuItem playcard = itemsKeyed["playcard-ui"];
            playcard.children["text"].text = XnaGame.Text[title];
            playcard.children["text"].prepare();

            MenuItem image = playcard.children["image"];
            SetCardImage(image, card.DetailImage);
            playcard.children["name"].children["text"].text = card.Title;
            playcard.children["name"].prepare();

            playcard.children["detail_fade"].visible = false;
            playcard.children["fade"].visible = true;

            MenuItem owner = playcard.children["owner"];
            owner.children["box"].color = card.Owner.Color;
            owner.children["image"].image = card.Owner.Icon;
            owner.children["image"].type = MenuItemType.TYPE_IMAGE;
            owner.children["name"].text = card.Owner.Name;
            owner.prepare();

            // check if the current player is the target of the card
            bool display_target = card.TargetPlayer != null && !(card.TargetPlayer.TurnOrder == CurrentPlayer.TurnOrder);
            playcard.children["victim"].visible = display_target;
            if (display_target)
            {
                // Set the target player
                MenuItem target = playcard.children["victim"];
                target.children["usericon"].image = card.TargetPlayer.Icon;
                target.children["usericon"].type = MenuItemType.TYPE_IMAGE;
                target.children["usericonbox"].color = card.TargetPlayer.Color;
                target.children["name"].text = card.TargetPlayer.Name;

                // Set the target card, if we targeted one
                MenuItem target_card;
                if (target.children.TryGetValue("card", out target_card))
                {
                    if (card.TargetCard != null)
                    {
                        // The target card is stored as a key. Its image comes from the event deck
                        // assets through the card data's asset name.
                        EventCardData target_card_data = game.EventCards[card.TargetCard];
                        SetCardImage(target_card, game.EventDeck.cardAssets[target_card_data.AssetName]);
                        target_card.visible = true;
                    }
                    else
                    {
                        target_card.visible = false;
                    }
                }

                target.prepare();

                image.trans_out = TransitionStyle.TRANSITION_SLIDE_UP;
            }
            else
            {
                image.trans_out = TransitionStyle.TRANSITION_FADE;
            }

            playcardTimer = TimeSpan.FromMilliseconds(PLAYCARD_UI_HIDE_TIMER + delay);
            playcard.show(0);
            UpdatePaused();
        }

        /// <summary>
        /// Modal card tip that stays until the player closes it with the "hide cardtip-ui" action.
        /// The title depends on the action, and its disable button lets the player turn these tips
        /// off.
        /// </summary>
        private void ShowCardTip(CardTip tip, EventCard card)
        {
            currentCardTip = tip;

            MenuItem cardtip = itemsKeyed["cardtip-ui"];
            cardtip.children["disable_card_tips"].visible = true;

            // Set the header image and title
            switch (tip)
            {
                case CardTip.Discarded:
                    cardtip.children["title"].text = XnaGame.Text["discard-txt"];
                    break;
                case CardTip.Played:
                    if (card.IsWeaponCard)
                    {
                        cardtip.children["title"].text = XnaGame.Text["playitem-txt"];
                    }
                    else
                    {
                        cardtip.children["title"].text = XnaGame.Text["playcard-txt"];
                    }
                    break;
                case CardTip.Used:
                    cardtip.children["title"].text = XnaGame.Text["usecard-txt"];
                    break;
            }
            cardtip.children["title"].prepare();

            // Set the card image and title
            SetCardImage(cardtip.children["image"], card.DetailImage);
            MenuItem detail_name = cardtip.children["name"];
            detail_name.children["large"].visible = true;
            detail_name.children["large"].text = card.Title;
            // The large title is measured, and a title wider than the name area uses the small
            // style instead.
            detail_name.measure();
            if (detail_name.children["large"].contentSizeWidth > detail_name.placement_width)
            {
                detail_name.children["large"].visible = false;
                detail_name.children["small"].visible = true;
                detail_name.children["small"].text = card.Title;
            }
            else
            {
                detail_name.children["small"].visible = false;
            }
            cardtip.children["description"].children["text"].text = card.Description;

            // Set the owner
            MenuItem owner = cardtip.children["owner"];
            owner.children["box"].color = card.Owner.Color;
            owner.children["image"].image = card.Owner.Icon;
            owner.children["image"].type = MenuItemType.TYPE_IMAGE;
            owner.children["name"].text = card.Owner.Name;
            owner.prepare();

            // Check if the current_player is the target of the card
            bool display_target = card.TargetPlayer != null && !(card.TargetPlayer.TurnOrder == CurrentPlayer.TurnOrder);
            cardtip.children["victim"].visible = display_target;
            if (display_target)
            {
                // Set the target player
                MenuItem target = cardtip.children["victim"];
                target.children["usericon"].image = card.TargetPlayer.Icon;
                target.children["usericon"].type = MenuItemType.TYPE_IMAGE;
                target.children["usericonbox"].color = card.TargetPlayer.Color;
                target.children["name"].text = card.TargetPlayer.Name;

                // Set the target card, if we targeted one
                MenuItem target_card;
                if (target.children.TryGetValue("card", out target_card))
                {
                    if (card.TargetCard != null)
                    {
                        EventCardData target_card_data = game.EventCards[card.TargetCard];
                        SetCardImage(target_card, game.EventDeck.cardAssets[target_card_data.AssetName]);
                        target_card.visible = true;
                    }
                    else
                    {
                        target_card.visible = false;
                    }
                }

                target.prepare();
            }

            cardtip.show(0);
            UpdatePaused();
        }

        /// <summary>
        /// Rebuilds the weapon picker from its "weapon" template, with one entry for each weapon
        /// card in play that is not marked for discard. Each entry is named with the card's index
        /// in the target's CardsInPlay, which the "butterfingers_weapon" action reads back.
        /// </summary>
        private void DisplayButterFingers(Player target)
        {
            MenuItem butterfingers = itemsKeyed["butterfingers"];
            MenuItem scroll_box = butterfingers.children["scrollbox"];
            MenuItem cards = scroll_box.children["cards"];

            MenuItem weaponItem = cards.children["weapon"];
            cards.children.Clear();
            cards.children.Add(weaponItem);
            cards.prepare();

            for (int i = 0; i < target.CardsInPlay.Count; i++)
            {
                EventCard card = target.CardsInPlay[i];
                if (card.IsWeaponCard && !card.Discard)
                {
                    MenuItem newItem = weaponItem.clone(this);
                    newItem.visible = true;
                    newItem.name = i.ToString();
                    SetCardImage(newItem.children["image"], card.SmallImage);
                    newItem.x += (weaponItem.getWidth() + 12) * i;
                    cards.insertChild(0, newItem);
                    cards.prepare();
                }
            }

            // Center the list horizontally
            if (cards.getWidth() > scroll_box.getWidth())
            {
                cards.x = 2;
                cards.alignment = FengShui.Alignment.LEFT;
            }
            else
            {
                cards.x = cards.placement_x;
                cards.alignment = FengShui.Alignment.HCENTER;
            }

            butterfingers.show(0);
            UpdatePaused();
        }

        /// <summary>
        /// Rebuilds the card HUD rows from the "large_card" template. Clones are named "large_card"
        /// + index so the select and discard actions can read back their position. Only the current
        /// human's playable cards lose the "playable" cover. New owned cards come in one after
        /// another, staggered by the template delay times their index.
        /// </summary>
        private void DisplayCards(IList<EventCard> cards, bool showDiscard)
        {
            cardList = cards;
            if (cardList.Count > 0)
            {
                MenuItem large_cards = cardHud.children["large_cards"];
                MenuItem card_worksheet = large_cards.children["large_card"];
                large_cards.children.Clear();
                large_cards.children.Add(card_worksheet);
                large_cards.prepare();

                MenuItem detail_card = cardHud.children["detail_card"];
                detail_card.visible = false;

                EventCard first_playable_card = null;
                cardItems.Clear();
                for (int i = 0; i < cardList.Count; i++)
                {
                    EventCard card = cardList[i];
                    MenuItem newItem = card_worksheet.clone(this);
                    newItem.visible = true;
                    newItem.name += i;
                    newItem.children["ui-discard"].visible = showDiscard;
                    SetCardImage(newItem.children["image"], card.SmallImage);

                    if (card.Counters > 0 && card.VisibleCounters)
                    {
                        MenuItemCollection bullets = newItem.children["counters"].children;

                        for (int j = 0; j < bullets.Count && j < card.Counters; j++)
                        {
                            // Each visible counter on the card replaces one slot image with the
                            // bullet icon, up to the number of slots.
                            bullets[j].image = Content.Load<Texture2D>(parent.AssetPath + "ui-bullets");
                            bullets[j].type = MenuItemType.TYPE_IMAGE;
                        }
                    }

                    if (card.RequiresTarget && card.WasPlayed)
                    {
                        newItem.children["usericonbox"].color = card.Owner.Color;
                        newItem.children["usericonbox"].visible = true;
                        newItem.children["usericon"].image = card.Owner.Icon;
                        newItem.children["usericon"].type = MenuItemType.TYPE_IMAGE;
                        newItem.children["usericon"].visible = true;
                    }

                    bool playerOwnsCard = card.Owner.TurnOrder == CurrentPlayer.TurnOrder && CurrentPlayer is HumanPlayer;
                    bool cardIsNew = card.IsNew && playerOwnsCard;
                    bool cardIsPlayable = ((card.IsActivatable(CurrentPlayer, CurrentPlayer) || card.IsPlayable(CurrentPlayer, CurrentPlayer) == EventCardResult.Played) && playerOwnsCard);

                    newItem.children["playable"].visible = !cardIsPlayable;
                    if (!cardIsNew || !playerOwnsCard)
                    {
                        newItem.trans_in = TransitionStyle.TRANSITION_FADE;
                        newItem.trans_in_delay = 0;
                    }
                    else
                    {
                        newItem.trans_in_delay = card_worksheet.trans_in_delay * i;
                    }
                    
                    newItem.x += card_worksheet.getWidth() * i;
                    large_cards.children.Add(newItem);
                    large_cards.prepare();

                    if (cardIsNew && first_playable_card == null)
                    {
                        first_playable_card = card;
                    }
                    cardItems.Add(newItem);
                }

                cardHud.show(0);
                UpdatePaused();

                // The first new card is selected after 1200 ms, so the staggered entry can finish.
                // Otherwise the first card is selected after MODIFIER_SHOW_TIME.
                if (first_playable_card == null)
                {
                    SelectCard(cardList[0], MODIFIER_SHOW_TIME);
                }
                else
                {
                    SelectCard(first_playable_card, CARD_DETAIL_DELAY * 3);
                }
            }
        }

        /// <summary>
        /// Closing the HUD marks every shown card as seen, so it stops pulsing. During the draw
        /// phase it also posts EndDrawCardEvent, which lets the turn go on.
        /// </summary>
        private void HideCards()
        {
            if (cardHud.IsShown())
            {
                foreach (EventCard card in cardList)
                {
                    card.IsNew = false;
                }

                if (CurrentPlayer.CurrentPhase == Phase.DrawEventCards)
                {
                    game.Log.Add(CurrentPlayer, new EndDrawCardEvent());
                }
                cardHud.hide(0);
                UpdatePaused();
            }
        }

        /// <summary>
        /// Highlights only the row whose index matches the card's position in cardList, then fills
        /// the detail card. A card with required locations starts the icon cycle. The play button
        /// reads "use" for cards already played and shows only to their owner, when the card is
        /// unplayed or can be activated.
        /// </summary>
        private void SelectCard(EventCard card, int delay)
        {
            MenuItem large_cards = cardHud.children["large_cards"];
            for (int i = 0; i < large_cards.children.Count; i++)
            {
                large_cards.children[i].children["highlight"].hide(0);
            }
            for (int i = 0; i < cardList.Count; i++)
            {
                if (card == cardList[i])
                {
                    string key = "large_card" + i;
                    if (large_cards.children.ContainsKey(key))
                    {
                        large_cards.children[key].children["highlight"].show(0);
                        break;
                    }
                }
            }

            currentCard = card;
            MenuItem detail_card = cardHud.children["detail_card"];

            SetCardImage(detail_card.children["image"], currentCard.DetailImage);

            MenuItem detail_name = detail_card.children["name"];
            detail_name.children["large"].visible = true;
            detail_name.children["large"].text = card.Title;
            detail_name.measure();
            if (detail_name.children["large"].contentSizeWidth > detail_name.placement_width)
            {
                detail_name.children["large"].visible = false;
                detail_name.children["small"].visible = true;
                detail_name.children["small"].text = card.Title;
            }
            else
            {
                detail_name.children["small"].visible = false;
            }

            cardLocationIndex = 0;
            if (card.HasRequiredLocation)
            {
                updateCardLocationTimer.Reset();
                detail_card.children["location"].visible = true;
                detail_card.children["location"].children["image"].image = game.GameScreen.PoiMarkers[card.RequiredLocations[0]].Icon;
                detail_card.children["location"].children["image"].type = MenuItemType.TYPE_IMAGE;
            }
            else
            {
                updateCardLocationTimer.Paused = true;
                detail_card.children["location"].visible = false;
            }

            detail_card.children["description"].children["text"].text = currentCard.Description;
            detail_card.children["play"].enabled = true;
            bool playerOwnsCard = card.Owner.TurnOrder == CurrentPlayer.TurnOrder && CurrentPlayer is HumanPlayer;
            bool cardIsPlayable = ((card.IsActivatable(CurrentPlayer, CurrentPlayer) || card.IsPlayable(CurrentPlayer, CurrentPlayer) == EventCardResult.Played) && playerOwnsCard);
            if (cardIsPlayable)
            {
                detail_card.children["play"].color = Color.White;
            }
            else
            {
                // An unplayable card gets the dimmed colour, but the button stays pressable while
                // the card is unplayed, so pressing it reports why in the error panel.
                detail_card.children["play"].color = detail_card.children["play"].stroke_color;
                detail_card.children["play"].enabled = !card.WasPlayed;
            }

            if (currentCard.WasPlayed)
            {
                detail_card.children["play"].children["text"].text = XnaGame.Text["use_card"];
            }
            else
            {
                detail_card.children["play"].children["text"].text = XnaGame.Text["play_card"];
            }
            detail_card.children["play"].visible = playerOwnsCard && (!card.WasPlayed || (card.WasPlayed && card.Activatable));

            detail_card.prepare();
            detail_card.show(delay);
        }

        /// <summary>
        /// Fills the detail_card under another panel, used for the played-card panel's detail view.
        /// The location cycle is touched only when that panel has a "location" child.
        /// </summary>
        private void InitializeDetailCard(MenuItem item, EventCard card)
        {
            MenuItem detail_card = item.children["detail_card"];

            SetCardImage(detail_card.children["image"], currentCard.DetailImage);
            MenuItem detail_name = detail_card.children["name"];
            detail_name.children["large"].visible = true;
            detail_name.children["large"].text = card.Title;
            detail_name.measure();
            if (detail_name.children["large"].contentSizeWidth > detail_name.placement_width)
            {
                detail_name.children["large"].visible = false;
                detail_name.children["small"].visible = true;
                detail_name.children["small"].text = card.Title;
            }
            else
            {
                detail_name.children["small"].visible = false;
            }

            if (detail_card.children.ContainsKey("location"))
            {
                cardLocationIndex = 0;
                if (card.HasRequiredLocation)
                {
                    updateCardLocationTimer.Reset();
                    detail_card.children["location"].visible = true;
                    detail_card.children["location"].children["image"].image = game.GameScreen.PoiMarkers[card.RequiredLocations[0]].Icon;
                    detail_card.children["location"].children["image"].type = MenuItemType.TYPE_IMAGE;
                }
                else
                {
                    updateCardLocationTimer.Paused = true;
                    detail_card.children["location"].visible = false;
                }
            }
            detail_card.children["description"].children["text"].text = currentCard.Description;
        }

        /// <summary>
        /// Shows the front card of interest and removes it from the list. A card marked for discard
        /// is also taken out of the current player's cards in play here. The owner block shows only
        /// when another player aimed the card at the current player.
        /// </summary>
        private void GetNextCardOfInterest()
        {
            if (cardsOfInterest.Count > 0)
            {
                cardsOfInterestHud.children["next"].enabled = true;
                EventCard card = cardsOfInterest[0];
                cardsOfInterest.RemoveAt(0);

                if (card.Discard && CurrentPlayer.CardsInPlay.Contains(card))
                {
                    CurrentPlayer.CardsInPlay.Remove(card);
                }

                MenuItem mi_card = cardsOfInterestHud.children["card"];
                SetCardImage(mi_card.children["detail_card"], card.DetailImage);

                MenuItem detail_name = mi_card.children["name"];
                detail_name.children["large"].visible = true;
                detail_name.children["large"].text = card.Title;
                detail_name.measure();
                if (detail_name.children["large"].contentSizeWidth > detail_name.placement_width)
                {
                    detail_name.children["large"].visible = false;
                    detail_name.children["small"].visible = true;
                    detail_name.children["small"].text = card.Title;
                }
                else
                {
                    detail_name.children["small"].visible = false;
                }
                mi_card.children["description"].children["scrollbox"].children["text"].text = card.Description;

                MenuItem owner = mi_card.children["player"];
                owner.visible = false;
                if (card.Owner != CurrentPlayer && card.TargetPlayer == CurrentPlayer)
                {
                    owner.children["usericonbox"].color = card.Owner.Color;

                    owner.children["name"].text = card.Owner.Name;
                    owner.children["usericon"].image = card.Owner.Icon;
                    owner.children["usericon"].type = MenuItemType.TYPE_IMAGE;

                    owner.visible = true;
                }
                if (card.Global)
                {    
                    mi_card.children["cause"].text = XnaGame.Text["card_in_effect"];
                }
                else
                {
                    mi_card.children["cause"].text = XnaGame.Text["card_played_on_you"];
                }

                mi_card.prepare();
                mi_card.show(CARD_DETAIL_DELAY);
            }
        }

        /// <summary>
        /// Roll and HUD-fold items skip the base activation. The card view items play their show
        /// and hide sounds instead.
        /// </summary>
        public override void itemWasActivated(MenuItem item)
        {
            switch (item.nav_select)
            {
                case "move_hud":
                case "roll_green":
                case "roll_blue":
                case "roll_red":
                    break;
                case "view_hand":
                case "view_cards":
                    AudioManager.PlayCue(AudioManager.SoundCue.DisplayCard);
                    break;
                case "hide_cards":
                    AudioManager.PlayCue(AudioManager.SoundCue.DismissCard);
                    break;
                default:
                    base.itemWasActivated(item);
                    break;
            }
        }

        /// <summary>
        /// Any touch closes purely informational tips such as cards in play, discard and location
        /// hints before the touch is handled.
        /// </summary>
        public override bool handleTouch(TouchEvent touch)
        {
            if (CurrentTip != TutorialTip.None)
            {
                switch (CurrentTip)
                {
                    case TutorialTip.CardsInPlay:
                    case TutorialTip.DiscardCard1:
                    case TutorialTip.DiscardCard2:
                    case TutorialTip.DiscardCard3:
                    case TutorialTip.PlayLocationCard1:
                    case TutorialTip.PlayLocationCard2:
                    case TutorialTip.PlayLocationCard3:
                        HideTutorial(CurrentTip);
                        break;
                }
            }

            bool dispatched = base.handleTouch(touch);

            switch (touch.type)
            {
                case TouchType.Press:
                    exclusiveTouch = dispatched;
                    break;

                case TouchType.Release:
                    exclusiveTouch = false;
                    break;
            }

            return dispatched || exclusiveTouch;
        }

        /// <summary>
        /// Actions are sent in order. Nothing happens while disabled. The tile, populate and spawn
        /// panels get the actions they know while they are visible, then the general HUD switch
        /// runs, and anything left goes to the base menu.
        /// </summary>
        public override bool handleAction(MenuItem item, string action)
        {
            if (!_isEnabled)
            {
                return true;
            }

            if (itemsKeyed["place_tile"].visible)
            {
                PlaceTileView view = Player.PlaceTileView;

                switch (action)
                {
                    case "automate":
                        view.Automate();
                        item.enabled = false;

                        if (CurrentTip == TutorialTip.PlaceTile)
                        {
                            // Marks PlaceTileNext as done so that, once the auto-placed tile
                            // settles, update offers only the poke tips.
                            CompleteTip(TutorialTip.PlaceTileNext);
                        }
                        return true;
                    case "prev_tile":
                        view.PreviousLocation();
                        return true;
                    case "rotate_tile":
                        view.RotateTile();
                        return true;
                    case "next_tile":
                        view.NextLocation();
                        return true;
                    case "done":
                        item.enabled = false;
                        view.End();

                        if (CurrentTip >= TutorialTip.PlaceTileNextPoke1 && CurrentTip <= TutorialTip.PlaceTileNextPoke3)
                        {
                            HideTutorial();
                        }

                        return true;
                }
            }

            if (itemsKeyed["populate_tile"].visible)
            {
                PlaceTokensView view = Player.PlaceTokensView;
                MenuItem mi_populate = itemsKeyed["populate_tile"];
                MenuItem buttons = mi_populate.children["buttons"];

                switch (action)
                {
                    case "select_zombies":
                        view.PlaceZombies();
                        return true;
                    case "select_hearts":
                        view.PlaceHearts();
                        return true;
                    case "select_bullets":
                        view.PlaceBullets();
                        return true;
                    case "auto_populate_tile":
                        view.Automate();
                        return true;
                    case "done":
                        view.End();

                        if (CurrentTip >= TutorialTip.PopulateTileNextPoke1 && CurrentTip <= TutorialTip.PopulateTileNextPoke3)
                        {
                            HideTutorial();
                        }
                        return true;
                }
            }

            if (itemsKeyed["spawn_zombies"].visible)
            {
                SpawnZombiesView view = ((HumanPlayer)game.CurrentPlayer).SpawnZombiesView;
                switch (action)
                {
                    case "automate":
                        view.Automate();
                        return true;
                    case "done":
                        item.enabled = false;
                        view.End();
                        return true;
                }
            }

            switch (action)
            {
                case "skip_roll":
                    // A 1 ms countdown makes update reveal the spinning die on the next frame.
                    diceRollDelay = TimeSpan.FromMilliseconds(1);
                    AudioManager.Stop(AudioManager.SoundCue.DiceRoll);
                    return true;

                case "card_detail":
                    {
                        // Opening the detail view stops the played-card panel's auto-close until
                        // "hide_detail" gives it another 500 ms.
                        playcardTimer = TimeSpan.Zero;
                        InitializeDetailCard(itemsKeyed["playcard-ui"], currentCard);
                        itemsKeyed["playcard-ui"].children["detail_card"].show(0);
                        itemsKeyed["playcard-ui"].children["detail_fade"].visible = true;
                        itemsKeyed["playcard-ui"].children["fade"].visible = false;

                        HideTutorial();
                        return true;
                    }

                case "hide_detail":
                    itemsKeyed["playcard-ui"].children["detail_card"].hide(0);
                    itemsKeyed["playcard-ui"].children["detail_fade"].visible = false;
                    itemsKeyed["playcard-ui"].children["fade"].visible = true;
                    playcardTimer = TimeSpan.FromMilliseconds(500);
                    break;

                // Hiding the card item makes update show the next card of interest. After the last
                // one, the panel closes and the turn begins.
                case "next_card":
                    {
                        item.enabled = false;
                        if (cardsOfInterest.Count > 0)
                        {
                            cardsOfInterestHud.children["card"].hide(0);
                        }
                        else
                        {
                            cardsOfInterestHud.hide(0);
                            UpdatePaused();
                            game.BeginTurn();

                            UpdatePhase(HudPhase.Tile);
                        }
                        return true;
                    }

                case "show skip_prompt":
                    HideTutorial();
                    break;

                case "roll_blue":
                    {
                        // A roll is accepted only with no log event pending and the die still
                        // unrolled. The face is set but the die hides behind the spin item for
                        // DICE_SPIN_DELAY. Modifiers not yet applied are added straight into the
                        // total here.
                        if (!game.Log.HasEventPending && item.children["value"].frame == DIE_MOVEMENT)
                        {
                            AudioManager.PlayCue(AudioManager.SoundCue.DiceRoll);
                            diceRollResult = CurrentPlayer.RollDie();
                            diceRollEvent = new MovementRollEvent(diceRollResult);

                            itemsKeyed["dice_blue-spin"].visible = true;
                            diceRollDelay = TimeSpan.FromMilliseconds(DICE_SPIN_DELAY);
                            item.visible = false;
                            item.children["pips"].frame = diceRollResult - 1;
                            item.children["value"].frame = diceRollResult - 1;
                            item.children["value"].show(500);

                            bool needsUpdate = false;
                            foreach (DiceModifier mod in CurrentPlayer.Modifiers)
                            {
                                if (!activeModifiers.Contains(mod))
                                {
                                    diceTotal += mod.Modifier;
                                    if (mod.Multiplier != 0.0f)
                                        diceMultiplier *= mod.Multiplier;
                                    movementRoll.children["total"].text = diceTotal.ToString();
                                    movementRoll.prepare();

                                    activeModifiers.Add(mod);
                                    needsUpdate = true;
                                }
                            }

                            if (needsUpdate)
                            {
                                movementRoll.children["modifier"].hide(0);
                            }
                        }
                        HideTutorial();
                    }
                    return true;
                case "continue":
                    ((CurrentPlayer as HumanPlayer).MovementView).StartMovingToDestination();
                    HideTutorial();
                    return true;
                // Skipping during the roll phase ends the roll as skipped, and during movement it
                // ends movement. In other phases it does nothing.
                case "skip_movement":
                    switch (CurrentPlayer.CurrentPhase)
                    {
                        case Phase.RollForMovement:
                            game.EndMovementRoll(true);
                            break;

                        case Phase.Movement:
                            CurrentPlayer.EndMovement();
                            break;
                    }
                    return true;
                case "start_combat":
                    HideTutorial();
                    game.EnterCombat();
                    hide("fight");
                    return true;

                case "roll_green":
                    {
                        // Same roll flow as the blue die, checked on the pips frame. combatTotal
                        // is taken from the modified roll now, and the player is flagged as
                        // resolving combat until update decides the outcome.
                        if (!game.Log.HasEventPending && item.children["pips"].frame == DIE_COMBAT)
                        {
                            AudioManager.PlayCue(AudioManager.SoundCue.DiceRoll);
                            diceRollResult = CurrentPlayer.RollDie();
                            CurrentPlayer.IsResolvingCombat = true;
                            diceRollEvent = new CombatRollEvent(diceRollResult);

                            itemsKeyed["dice_green-spin"].visible = true;
                            diceRollDelay = TimeSpan.FromMilliseconds(DICE_SPIN_DELAY);
                            MenuItem combat_value = item.children["value"];

                            combat_value.frame = diceRollResult - 1;
                            item.children["pips"].frame = diceRollResult - 1;
                            item.children["value"].show(500);
                            combatTotal = CurrentPlayer.GetModifiedCombatRoll(diceRollResult);

                            item.visible = false;

                            bool needsUpdate = false;
                            foreach (DiceModifier mod in CurrentPlayer.Modifiers)
                            {
                                if (!activeModifiers.Contains(mod))
                                {
                                    diceTotal += mod.Modifier;
                                    if (mod.Multiplier != 0.0f)
                                        diceMultiplier *= mod.Multiplier;
                                    combatHud.children["total"].text = diceTotal.ToString();
                                    combatHud.prepare();

                                    activeModifiers.Add(mod);
                                    needsUpdate = true;
                                }
                            }

                            if (needsUpdate)
                            {
                                combatHud.children["modifier"].hide(0);
                            }
                        }
                        HideTutorial();
                    }
                    return true;

                case "use_bullet":
                    {
                        // Needs a bullet in hand and a combat roll already made, since combatTotal
                        // is -1 until then.
                        if (CurrentPlayer.Bullets > 0 && combatTotal > 0)
                        {
                            UseBullet();
                            HideTutorial();
                        }
                    }
                    return true;

                case "use_heart":
                    {
                        if (CurrentPlayer.Hearts > 1 && combatTotal > 0)
                        {
                            UseHeart();
                            HideTutorial();
                        }
                    }
                    return true;

                case "roll_red":
                    if (!game.Log.HasEventPending && item.children["pips"].frame == DIE_ZOMBIE)
                    {
                        AudioManager.PlayCue(AudioManager.SoundCue.DiceRoll);
                        diceRollResult = CurrentPlayer.RollDie();
                        diceRollEvent = new ZombieMovementRollEvent(diceRollResult);

                        itemsKeyed["dice_red-spin"].visible = true;
                        diceRollDelay = TimeSpan.FromMilliseconds(DICE_SPIN_DELAY);
                        item.visible = false;
                        item.children["pips"].frame = diceRollResult - 1;
                        item.children["value"].frame = diceRollResult - 1;
                        item.children["value"].show(500);
                    }
                    HideTutorial();
                    return true;

                case "end_zombies":
                    if (!game.Log.HasEventPending)
                    {
                        HumanPlayer player = (HumanPlayer)CurrentPlayer;
                        player.ZombieMovementView.Automate();
                        HideTutorial();
                    }
                    return true;

                // Cycles the players HUD by its current y: full folds to minimal, basic expands to
                // full, and anything else, such as minimal, opens to basic. No-fly zones are
                // recalculated afterwards.
                case "move_hud":
                    {
                        MenuItem full_hud = itemsKeyed["players_hud"].children["full"];
                        MenuItem basic_hud = itemsKeyed["players_hud"].children["basic"];
                        MenuItem tuck_hud = itemsKeyed["players_hud"].children["minimal"];

                        if (item.parent.y == full_hud.y)
                        {
                            item.parent.TransitionTo(TransitionEffect.EASE, tuck_hud.x, tuck_hud.y, 0, 400);
                            item.RotateTo(180f, 400);
                            AudioManager.PlayCue(AudioManager.SoundCue.CollapseHud);
                        }
                        else if (item.parent.y == basic_hud.y)
                        {
                            item.parent.TransitionTo(TransitionEffect.EASE, full_hud.x, full_hud.y, 0, 600);
                            item.RotateTo(0f, 300);
                            AudioManager.PlayCue(AudioManager.SoundCue.ExpandHud);
                        }
                        else
                        {
                            item.parent.TransitionTo(TransitionEffect.EASE, basic_hud.x, basic_hud.y, 0, 600);
                            item.RotateTo(180f, 300);
                            AudioManager.PlayCue(AudioManager.SoundCue.ExpandHud);
                        }
                        noflyTimer.Reset();
                        return true;
                    }

                case "block-input":
                    // Block the menu from going through to the one underneath
                    return true;

                // A human with a discard chosen sees it as a card tip or in the discard panel,
                // whose countdown then ends the turn. Otherwise the turn ends through endTurnTimer
                // after 0.1 s.
                case "finish_turn":
                    {
                        EventCard discard = CurrentPlayer.NextDiscard;
                        btnFinish.enabled = false;

                        if (CurrentPlayer is HumanPlayer && discard != null)
                        {
                            if (CurrentPlayer.CardTipsEnabled)
                            {
                                ShowCardTip(CardTip.Discarded, discard);
                            }
                            else
                            {
                                MenuItem current = itemsKeyed["discard-ui"];
                                SetCardImage(current.children["image"], discard.DetailImage);

                                MenuItem owner = current.children["owner"];
                                owner.children["box"].color = discard.Owner.Color;
                                owner.children["image"].image = discard.Owner.Icon;
                                owner.children["image"].type = MenuItemType.TYPE_IMAGE;
                                owner.children["name"].text = discard.Owner.Name;
                                owner.prepare();

                                discardTimer = TimeSpan.FromMilliseconds(1000);
                                current.show(0);
                            }
                        }
                        else
                        {
                            endTurnTimer.Reset(TimeSpan.FromSeconds(0.1));
                        }

                        btnFinish.hide(0);

                        AudioManager.PlayCue(AudioManager.SoundCue.FinishTurn);
                        HideTutorial();
                        return true;
                    }

                // Turning tips off during a computer turn writes to the signed-in player and their
                // prefs, because computer players copy that setting at turn start.
                case "hide disable_card_tips":
                    CurrentPlayer.CardTipsEnabled = false;
                    if (CurrentPlayer is ComputerPlayer)
                    {
                        ZombiesGame.ActiveGame.SignedInPlayer.CardTipsEnabled = false;
                        if (XnaGame.Prefs.SignedInPlayer != null)
                        {
                            XnaGame.Prefs.SignedInPlayer.CardTipsEnabled = false;
                        }
                    }
                    else if (CurrentPlayer.IsSignedInGamer && XnaGame.Prefs.SignedInPlayer != null)
                    {
                        XnaGame.Prefs.SignedInPlayer.CardTipsEnabled = false;
                    }
                    break;
                // Closing a Discarded tip finishes the turn, through endTurnTimer for humans or a
                // 100 ms turn-end wait for computer players.
                case "hide cardtip-ui":
                    switch (currentCardTip)
                    {
                        case CardTip.Discarded:
                            if (CurrentPlayer is HumanPlayer)
                            {
                                endTurnTimer.Reset(TimeSpan.FromSeconds(0.1));
                            }
                            else
                            {
                                turnEndDelay = TimeSpan.FromMilliseconds(100);
                            }
                            break;
                    }

                    HideTutorial();
                    UpdatePaused();
                    break;

                // The pressed panel's tint names the player. While the target picker is open, that
                // player becomes the target. Otherwise the camera focuses on their token.
                case "focus":
                    {
                        Player player = FindPlayer(item.parent.color);
                        targetPlayer = player;

                        if (itemsKeyed["target_player"].visible)
                        {
                            // Butterfingers against a player with weapons in play goes on to the
                            // weapon picker instead of playing at once. Against no weapons, it
                            // plays the card on the player alone.
                            if (activeCard.Key == "butterfingers")
                            {
                                int count = 0;
                                for (int i = 0; i < player.CardsInPlay.Count; i++)
                                {
                                    EventCard c = player.CardsInPlay[i];
                                    if (c.IsWeaponCard && !c.Discard)
                                    {
                                        count++;
                                    }
                                }

                                if (count > 0)
                                {
                                    DisplayButterFingers(player);
                                    itemsKeyed["target_player"].visible = false;
                                    return true;
                                }
                            }

                            if (activeCard.IsPlayable(CurrentPlayer, player) == EventCardResult.Played)
                            {
                                PlayCard(player, activeCard, null);
                            }
                            // After a target is picked, the players HUD folds again after 1 s.
                            hidePlayersDelay = TimeSpan.FromMilliseconds(1000);
                            itemsKeyed["target_player"].hide(0);
                            UpdatePaused();
                        }
                        else
                        {
                            game.FocusOnToken(player.Token);
                        }
                    }
                    return true;

                case "view_hand":
                    if (CurrentPlayer is HumanPlayer)
                    {
                        cardHud.children["title"].text = XnaGame.Text["your_hand"];
                        DisplayCards(CurrentPlayer.Hand, true);
                        HideTutorial();
                    }
                    return true;

                // Viewing your own cards in play is refused while a log event is pending. Other
                // players' cards open with their name in the title. Neither view offers discard
                // toggles.
                case "view_cards":
                    {
                        Player target = FindPlayer(item.parent.color);
                        if (target.TurnOrder == CurrentPlayer.TurnOrder)
                        {
                            cardHud.children["title"].text = XnaGame.Text["your_cards_in_play"];
                            if (game.Log.HasEventPending)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            cardHud.children["title"].text = String.Format(XnaGame.Text["player_cards_in_play"], target.Name);
                        }

                        DisplayCards(target.CardsInPlay, false);
                    }
                    return true;

                case "select_card":
                    // The parent row's name is "large_card" + index, so its suffix is the card's
                    // position in cardList.
                    int index = int.Parse(item.parent.name.Substring("large_card".Length));
                    SelectCard(cardList[index], 0);
                    HideTutorial(TutorialTip.CardsDrawn);
                    return true;

                // Plays butterfingers on the chosen player with no target card. It closes the
                // pickers and folds the players HUD again after 1 s.
                case "butterfingers_bullets":
                    if (activeCard.IsPlayable(CurrentPlayer, targetPlayer) == EventCardResult.Played)
                    {
                        PlayCard(targetPlayer, activeCard, null);
                    }
                    hidePlayersDelay = TimeSpan.FromMilliseconds(1000);
                    itemsKeyed["butterfingers"].hide(0);
                    itemsKeyed["target_player"].visible = true;
                    itemsKeyed["target_player"].hide(500);
                    UpdatePaused();
                    return true;

                case "butterfingers_weapon":
                    {
                        // The weapon entry's name holds the card's index in the target's
                        // CardsInPlay, set in DisplayButterFingers.
                        int which = int.Parse(item.name);

                        if (activeCard.IsPlayable(CurrentPlayer, targetPlayer) == EventCardResult.Played)
                        {
                            PlayCard(targetPlayer, activeCard, targetPlayer.CardsInPlay[which]);
                        }
                        hidePlayersDelay = TimeSpan.FromMilliseconds(1000);
                        itemsKeyed["butterfingers"].hide(0);
                        itemsKeyed["target_player"].visible = true;
                        itemsKeyed["target_player"].hide(500);
                        UpdatePaused();
                    }
                    return true;

                // Only the owner's press counts. A played card is activated through the log. An
                // unplayed one clears its discard mark and is played, or, depending on the result,
                // opens the target picker or the error panel.
                case "playcard":
                    if (currentCard.Owner == CurrentPlayer)
                    {
                        if (currentCard.WasPlayed)
                        {
                            game.Log.Add(CurrentPlayer, new ActivatedCardEvent(CurrentPlayer, null, currentCard));
                            HideCards();
                        }
                        else
                        {
                            currentCard.Discard = false;
                            EventCardResult result = currentCard.IsPlayable(CurrentPlayer, null);
                            if (result == EventCardResult.Played)
                            {
                                PlayCard(null, currentCard, null);
                                HideCards();
                            }
                            else
                            {
                                string title = "";
                                string desc = "";
                                switch (result)
                                {
                                    // Opens the picker with a copy of the current player panel,
                                    // with its buttons removed, inserted just before the picker's
                                    // last child. The players HUD expands to full so other players
                                    // can be tapped.
                                    case EventCardResult.RequiresTargetPlayer:
                                        {
                                            activeCard = currentCard;

                                            MenuItem target_player = itemsKeyed["target_player"];
                                            target_player.show(0);
                                            target_player.removeChild("player");

                                            itemsKeyed["current_player"].prepare();
                                            MenuItem playerCopy = itemsKeyed["current_player"].clone(this);
                                            playerCopy.prepare();
                                            playerCopy.trans_in = TransitionStyle.TRANSITION_FADE;
                                            playerCopy.trans_out = TransitionStyle.TRANSITION_FADE;

                                            playerCopy.name = "player";
                                            playerCopy.removeChild("btn_crdhand");
                                            playerCopy.removeChild("cardsinplay");
                                            playerCopy.removeChild("bkr-player");

                                            target_player.insertChild(target_player.children.Count - 1, playerCopy);

                                            SetCardImage(target_player.children["image"], currentCard.DetailImage);
                                            HideCards();

                                            MenuItem full_hud = itemsKeyed["players_hud"].children["full"];
                                            MenuItem arrow = itemsKeyed["hud_arrow"];
                                            if (arrow.y != full_hud.y)
                                            {
                                                arrow.parent.TransitionTo(TransitionEffect.EASE, full_hud.x, full_hud.y, 0, 600);
                                                arrow.RotateTo(0f, 300);
                                            }
                                            return true;
                                        }

                                    case EventCardResult.TooManyPlays:
                                        title = XnaGame.Text["error_toomanyplays"];
                                        desc = XnaGame.Text["error_toomanyplays_txt"];
                                        break;

                                    case EventCardResult.AlreadyInPlay:
                                        title = XnaGame.Text["error_alreadyinplay"];
                                        desc = XnaGame.Text["error_alreadyinplay_txt"];
                                        break;

                                    case EventCardResult.WrongLocation:
                                        title = XnaGame.Text["error_wronglocation"];
                                        desc = XnaGame.Text["error_wronglocation_txt"];
                                        break;

                                    default:
                                        title = XnaGame.Text["error_outofphase"];
                                        desc = XnaGame.Text["error_outofphase_txt"];
                                        break;
                                }

                                MenuItem errorUi = cardHud.children["card_error"];
                                errorUi.children["frame"].children["title"].text = title;
                                errorUi.children["frame"].children["description"].children["text"].text = desc;
                                errorUi.measure();
                                errorUi.prepare();
                                errorUi.show(0);
                            }
                        }
                    }
                    return true;

                case "discard":
                    {
                        // Flips the discard mark on the hand card whose row was pressed. The index
                        // comes from the "large_card" suffix.
                        int which = int.Parse(item.parent.name.Substring("large_card".Length));
                        CurrentPlayer.Hand[which].Discard = !CurrentPlayer.Hand[which].Discard;
                    }
                    return true;

                case "hide_cards":
                    HideCards();
                    HideTutorial(TutorialTip.CardsDrawn);
                    return true;
            }

            return base.handleAction(item, action);
        }

        /// <summary>
        /// Stores the target on the card (the target card as its key), posts the played-card event
        /// and shows the play as a card tip or in the played-card panel, depending on the player's
        /// setting.
        /// </summary>
        private void PlayCard(Player targetPlayer, EventCard card, EventCard targetCard)
        {
            card.TargetPlayer = targetPlayer;
            card.TargetCard = targetCard != null ? targetCard.Key : null;
            game.Log.Add(CurrentPlayer, new PlayedCardEvent(CurrentPlayer, targetPlayer, card, targetCard));
            int delay = 0;

            if (CurrentPlayer.CardTipsEnabled)
            {
                ShowCardTip(CardTip.Played, card);
            }
            else if (card.IsWeaponCard)
            {
                ShowPlayCardUI("playitem-txt", card, delay);
            }
            else
            {
                ShowPlayCardUI("playcard-txt", card, delay);
            }
        }

        /// <summary>
        /// Adds exactly the bullets needed to reach the zombie's strength. Strength 5 against 3
        /// uses 2, giving a total of 5 and a "+2" modifier. diceTotal becomes non-zero again, so
        /// update's win branch runs and spends numBulletsUsed.
        /// </summary>
        private void UseBullet()
        {
            int zombieStrength = theZombie.CombatStrength - combatTotal;
            numBulletsUsed = zombieStrength;
            combatTotal += zombieStrength;
            combatResult.hide(0);
            combatHud.children["choice_txt"].hide(0);

            if (combatTotal >= theZombie.CombatStrength)
            {
                CurrentPlayer.IsResolvingCombat = true;

                combatHud.children["use_bullet"].hide(0);
                combatHud.children["use_heart"].hide(0);

                MenuItem modifier = combatHud.children["modifier"];

                diceTotal = combatTotal;
                modifier.children["image"].visible = false;
                modifier.children["value"].text = "+" + zombieStrength;
                modifier.prepare();
                modifier.show(0);
            }
        }
        /// <summary>
        /// Spends a heart and sets combat back to a fresh roll. A computer player gets the 1 ms
        /// countdown, so update rolls the green die again for it.
        /// </summary>
        private void UseHeart()
        {
            diceRollEvent = null;
            combatResult.hide(0);
            combatHud.children["choice_txt"].hide(0);

            if (CurrentPlayer is ComputerPlayer)
            {
                diceRollDelay = TimeSpan.FromMilliseconds(AI_ROLL_DELAY);
            }
            CurrentPlayer.UseHeart();
            ResetCombat();
        }

        /// <summary>
        /// Recomputes the player's combat modifier, sets the green die to unrolled, shows the
        /// zombie's strength and clears totals. combatTotal becomes -1 to mean no roll yet.
        /// </summary>
        private void ResetCombat()
        {
            CurrentPlayer.CalculateCombatModifier();
            greenDie.children["pips"].frame = DIE_COMBAT;
            greenDie.children["value"].frame = DIE_COMBAT;

            combatHud.children["use_bullet"].hide(0);
            combatHud.children["use_heart"].hide(0);
            diceTotal = 0;
            combatHud.children["total"].text = diceTotal.ToString();
            combatHud.prepare();

            combatHud.children["combat_strength"].children["value"].text = theZombie.CombatStrength.ToString();
            combatHud.children["combat_strength"].prepare();
            combatHud.children["combat_strength"].show(0);
            combatTotal = -1;

            numBulletsUsed = 0;
            activeModifiers.Clear();
        }

        /// <summary>
        /// Recomputes totals after a card changes a roll that has been made but not yet resolved,
        /// and shows or hides the bullet and heart options by the new shortfall. It does nothing
        /// before a roll, during resolution or outside combat.
        /// </summary>
        private void UpdateCombat()
        {
            if (greenDie.children["pips"].frame == DIE_COMBAT || CurrentPlayer.IsResolvingCombat || !CurrentPlayer.IsInCombat)
            {
                return;
            }

            diceTotal = diceRollResult;
            foreach (DiceModifier mod in activeModifiers)
            {
                diceTotal += mod.Modifier;
            }
            combatTotal = CurrentPlayer.GetModifiedCombatRoll(diceRollResult);
            int zombieStrength = theZombie.CombatStrength - combatTotal;
            MenuItem useBullet = combatHud.children["use_bullet"];
            MenuItem useHeart = combatHud.children["use_heart"];

            if (combatTotal >= theZombie.CombatStrength)
            {
                if (useHeart.IsShown())
                    useHeart.hide(0);

                if (useBullet.IsShown())
                    useBullet.hide(0);
            }
            else
            {
                if (zombieStrength <= CurrentPlayer.Bullets && !useBullet.IsShown())
                {
                    btnBullets.frame = (int)MathHelper.Clamp(zombieStrength - 1, 0, btnBullets.numFrames - 1);
                    btnBullets.children["text"].text = String.Format(XnaGame.Text[btnBullets.children["text"].text_key], zombieStrength);
                    useBullet.show(0);
                }
                else if (zombieStrength > CurrentPlayer.Bullets && useBullet.IsShown())
                {
                    useBullet.hide(0);
                }

                if (CurrentPlayer.Hearts > 1 && !useHeart.IsShown())
                {
                    useHeart.show(0);
                }
                else if (CurrentPlayer.Hearts <= 1 && useHeart.IsShown())
                {
                    useHeart.hide(0);
                }
            }
        }

        /// <summary>
        /// Starts a fade of the full-screen overlay toward alpha over ms milliseconds. update moves
        /// fadeAlpha there.
        /// </summary>
        public void Fade(float alpha, int ms)
        {
            _toAlpha = alpha;
            fadeDuration = ms;
            fadeTimer = TimeSpan.FromMilliseconds(ms);
        }

        /// <summary>
        /// The black overlay is drawn before the menu, so it darkens the board but not the HUD.
        /// Floating texts are drawn last, above everything.
        /// </summary>
        public override void render(SpriteBatch spriteBatch, float offset_x, float offset_y, int alpha)
        {
            if (fadeAlpha > 0)
            {
                spriteBatch.Draw(imgPixel, spriteBatch.GraphicsDevice.Viewport.Bounds, Color.Black * fadeAlpha);
            }

            base.render(spriteBatch, offset_x, offset_y, alpha);

            for (int i = 0; i < sprites.Count; i++)
            {
                MenuItem item = sprites[i];
                renderContent(spriteBatch, item, 0, 0, 255);
            }
        }

        /// <summary>
        /// A top-level "fadescreen" item darkens more as the item's own alpha drops (1 minus
        /// alpha). A nested one darkens at 70% of its alpha.
        /// </summary>
        public override void drawMenuItem(SpriteBatch spriteBatch, MenuItem item, float x, float y, float alpha, float scale, float rotation)
        {
            base.drawMenuItem(spriteBatch, item, x, y, alpha, scale, rotation);
            if (item.name.Equals("fadescreen"))
            {
                float fade_alpha = 1.0f - alpha;

                if (item.parent != null)
                {
                    fade_alpha = alpha * 0.7f;
                }

                spriteBatch.Draw(imgPixel, spriteBatch.GraphicsDevice.Viewport.Bounds, Color.Black * fade_alpha);
            }
        }
    }
}
