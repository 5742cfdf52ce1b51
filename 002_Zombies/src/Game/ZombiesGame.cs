/*
 * Runs one match of a tile-laying zombie board game. It holds the map, the map and event decks,
 * the players and the zombies, and drives them all from a per-frame Update. Each turn is a queue
 * of phases on the current player: BeginTurn fills the queue and UpdateGameState works through it.
 * Player and computer actions arrive as events in the game log, and HandleGameEvent sends each one
 * to a handler chosen by its runtime type. LoadContent must run before StartGame unpauses play; it
 * either builds a fresh match from the rule set or rebuilds one from an XML save, which is
 * refreshed at several phase boundaries. Sounds, automatic zombie moves and end-of-game scoring
 * hang off the same loop, and the running instance is exposed through the static ActiveGame.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.MenuSystem;
using Belvefen.Zombies.Game.Events;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Tutorial;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using SharpNeatLib.Maths;
using Microsoft.Xna.Framework.GamerServices;

namespace Belvefen.Zombies.Game
{
    class ZombiesGame
    {
        #region Constants
        public const int MaxPlayers = 5;
        public const int MaxPlayerColors = 6;

        /// <summary>
        /// Share of tile-spawned zombies that get Score 0. AutoPopulateTile gives a zombie location
        /// Score 0 when a uniform draw falls below this value and Score 1 otherwise, and that score
        /// is later cast to Gender, so about 70 in 100 such zombies get Score 0.
        /// </summary>
        public const float MaleZombiePercentage = 0.7f;

        /// <summary>
        /// Has three uses: the number of zombie moves the survival horde makes each turn, the
        /// multiplier in the death and time scores, and the path penalty AutoMoveZombie adds when a
        /// zombie would close in on the current player.
        /// </summary>
        public const int AdvancingHordeCount = 10;
        public static CardinalDirection[] AllCardinalDirections = { CardinalDirection.North, CardinalDirection.East, CardinalDirection.South, CardinalDirection.West };
        /// <summary>
        /// OnGameOver computes score modifiers for each player in this order. The order only
        /// decides the order of entries in ScoreModifiers, because the total is a plain sum.
        /// </summary>
        public static ScoreModifier.ScoreReason[] ScoreReasons =
            { ScoreModifier.ScoreReason.Kills, ScoreModifier.ScoreReason.DistanceToHelipad, ScoreModifier.ScoreReason.Death,
              ScoreModifier.ScoreReason.Victory, ScoreModifier.ScoreReason.Time };
        #endregion

        #region Member Variables
        /// <summary>
        /// Shared generator for everything except dice rolls: sound alternates, tile and token
        /// placement, and the per-turn seed given to DiceRandom.
        /// </summary>
        public static readonly Random Random = new Random();
        /// <summary>
        /// AutoMoveZombie uses this to sort candidate zombies by Score, lowest first.
        /// </summary>
        private static readonly ZombieScoreComparer zombieScoreComparer = new ZombieScoreComparer();

        /// <summary>
        /// Maps an exact GameEvent subclass to the handler that applies it. The constructor fills
        /// it and only HandleGameEvent reads it.
        /// </summary>
        private Dictionary<Type, Action<GameEvent>> gameEventHandlers;

        private TileSet tileset;
        /// <summary>
        /// Tile name to number of copies in the rule set's tile deck; InitializeMapDeck expands it
        /// into one entry per copy.
        /// </summary>
        private Dictionary<string, int> tiledeck;

        /// <summary>
        /// Seed of the current DiceRandom. It is saved with the game, restored by LoadGame and
        /// replaced with a fresh value on each EndTurn.
        /// </summary>
        public int RandomSeed;

        public int DiceRolled;
        public FastRandom DiceRandom;

        /// <summary>
        /// Living zombies with at least one reachable location. FindMoveableZombies rebuilds it
        /// whenever zombies move, spawn or are removed during zombie movement.
        /// </summary>
        private List<Zombie> moveableZombies;
        /// <summary>
        /// Set when zombie movement starts, so that only the first zombie AutoMoveZombie picks gets
        /// the camera's focus.
        /// </summary>
        private bool focusOnAutoMovedZombie;

        /// <summary>
        /// Becomes true the first time Update sees the game screen active, so auto map generation
        /// and the LoadCompleted event happen only once.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Pool of one-shot timers that delay sound cues; GetTimer treats a paused timer as free to
        /// reuse.
        /// </summary>
        private List<Timer2> audioTimers;
        /// <summary>
        /// Calls AutoMoveZombie 150 ms after each reset, which spaces out the survival horde's
        /// moves so each can be watched.
        /// </summary>
        private Timer autoMoveZombieTimer;

        /// <summary>
        /// Save snapshot. UpdateSaveGame refreshes it at phase boundaries, SaveGame writes it out,
        /// and ResumeTurn reads the phases stored in it.
        /// </summary>
        private SaveGameData SaveData;

        /// <summary>
        /// Sound key to its list of cue definitions, built in LoadContent from the soundcues asset.
        /// PlaySoundEvent processes every entry under a key.
        /// </summary>
        private Dictionary<string, List<SoundEvent>> soundEvents;

        #endregion

        #region Singleton Implementation
        /// <summary>
        /// Gets the currently active game, if one exists.
        /// </summary>
        public static ZombiesGame ActiveGame { get; protected set; }

        /// <summary>
        /// Creates a and launches the specified game.  Only necessary when starting
        /// a brand new game - if the app has crashed and we're resuming a game, you'll
        /// want to call the constructor directly.
        /// </summary>
        /// <param name="gameParams">The parameters that define the game in question.</param>
        /// <returns>The newly-created game instance.</returns>
        public static ZombiesGame CreateGame(GameParams gameParams)
        {
            // Replaces any previous active game; nothing here stops or clears the old instance.
            ActiveGame = new ZombiesGame(gameParams);
            return ActiveGame;
        }

        /// <summary>
        /// (Internal) Constructs a brand new game.
        /// </summary>
        /// <param name="gameParams">The parameters that define the game in question.</param>
        protected ZombiesGame(GameParams gameParams)
        {
            // The game stays paused until StartGame, so before then Update does nothing but the
            // one-time load step.
            IsPaused = true;

            SaveFileName = gameParams.SaveFile;
            // No save file means a fresh match. LoadContent uses the same null test to choose
            // between loading a save and setting up a new game.
            IsNewGame = SaveFileName == null;

            RuleSet = gameParams.RuleSet;
            GameType = gameParams.GameType;
            Log = new GameLog();

            // Dispatch is by exact type. An event class not listed here, including a subclass of a
            // listed one, runs only its own Callback.
            gameEventHandlers = new Dictionary<Type, Action<GameEvent>>
            {
                { typeof(PlacedTileEvent), PlacedTileEventHandler },
                { typeof(PlacePopulatedTileEvent), PlacePopulatedTileEventHandler },
                { typeof(DiscardTileEvent), DiscardTileEventHandler },
                { typeof(DrawEventCardsEvent), DrawEventCardsEventHandler },
                { typeof(EndDrawCardEvent), EndDrawCardEventHandler },
                { typeof(MovementRollEvent), MovementRollEventHandler },
                { typeof(ZombieMovementRollEvent), ZombieMovementRollEventHandler },
                { typeof(PlayerMovementEvent), PlayerMovementEventHandler },
                { typeof(EndMovementEvent), EndMovementEventHandler },
                { typeof(ZombieMovementEvent), ZombieMovementEventHandler },
                { typeof(CombatResolvedEvent), CombatResolvedEventHandler },
                { typeof(RespawnEvent), RespawnEventHandler },
                { typeof(EndTurnEvent), EndTurnEventHandler },
                { typeof(SpawnZombieEvent), SpawnZombieEventHandler },
                { typeof(MoveZombieEvent), MoveZombieEventHandler },
                { typeof(MessageEvent), MessageEventHandler },
                { typeof(PlayedCardEvent), PlayedCardEventHandler },
                { typeof(ActivatedCardEvent), ActivatedCardEventHandler },
            };

            MapDeck = new MapDeck();
            EventDeck = new EventDeck(this);
            Map = new Map();

            // Hidden and disabled until StartGame shows it. It is created now so LoadContent can
            // add it to the screen manager.
            GameScreen = new GameScreen(this) { IsEnabled = false, IsVisible = false };

            // Builds the players in parameter order and makes the first one CurrentPlayer.
            CreatePlayers(gameParams);

            Zombies = new List<Zombie>();
            moveableZombies = new List<Zombie>();

            audioTimers = new List<Timer2>();
            // Created paused, so it fires only after QueueAutoMoveZombie or
            // ZombieMovementEventHandler resets it. It does not repeat, so each reset gives
            // exactly one AutoMoveZombie call.
            autoMoveZombieTimer = new Timer(TimeSpan.FromMilliseconds(150))
            {
                Paused = true,
                Repeats = false,
                Callback = () => AutoMoveZombie()
            };
        }
        #endregion
        #region Member Properties
        /// <summary>
        /// Gets the event card database.
        /// </summary>
        public Dictionary<string, EventCardData> EventCards { get; protected set; }

        /// <summary>
        /// Gets the configuration of event cards to use.
        /// </summary>
        public Dictionary<string, int> DeckConfiguration { get; protected set; }

        /// <summary>
        /// Gets whether or not the game has started.
        /// </summary>
        public bool Started { get; protected set; }

        /// <summary>
        /// Gets whether or not we're loading from a saved game.
        /// </summary>
        public bool IsLoadingSavedGame { get; protected set; }
        
        /// <summary>
        /// Gets whether or not we're loading a brand new game.
        /// </summary>
        public bool IsNewGame { get; protected set; }

        /// <summary>
        /// Gets the filename for the game's save file.
        /// </summary>
        public string SaveFileName { get; protected set; }

        /// <summary>
        /// Gets the <see cref="GameScreen"/> that this game renders to.
        /// </summary>
        public GameScreen GameScreen { get; protected set; }

        /// <summary>
        /// Gets the <see cref="Game.RuleSet"/> being used for this match.
        /// </summary>
        public RuleSet RuleSet { get; protected set; }

        /// <summary>
        /// Gets the <see cref="Game.GameType"/> for this match.
        /// </summary>
        public GameType GameType { get; protected set; }

        /// <summary>
        /// Gets the match's event log.
        /// </summary>
        public GameLog Log { get; protected set; }

        /// <summary>
        /// Gets all the players in the game.
        /// </summary>
        public List<Player> Players { get; protected set; }

        /// <summary>
        /// Gets all the active zombies in the game.
        /// </summary>
        public List<Zombie> Zombies { get; protected set; }

        /// <summary>
        /// Gets the player whose turn it is.
        /// </summary>
        public Player CurrentPlayer { get; protected set; }

        /// <summary>
        /// Gets the in-game map.
        /// </summary>
        public Map Map { get; protected set; }

        /// <summary>
        /// Gets the map deck.
        /// </summary>
        public MapDeck MapDeck { get; protected set; }

        /// <summary>
        /// Gets the event deck.
        /// </summary>
        public EventDeck EventDeck { get; protected set; }

        /// <summary>
        /// Gets or sets whether or not the game is paused.
        /// </summary>
        public bool IsPaused { get; set; }

        /// <summary>
        /// Gets or sets whether or not to ignore user input at the moment.
        /// </summary>
        public bool IgnoreInput { get; set; }

        /// <summary>
        /// Gets whether or not the game is over.
        /// </summary>
        public bool IsGameOver { get; protected set; }

        /// <summary>
        /// Gets or sets whether or not the player should take damage from the zombies.
        /// </summary>
        public bool AlternateFoodSource { get; set; }

        /// <summary>
        /// Gets or sets whether or not Zombies are allowed to move.
        /// </summary>
        public bool NoZombiesMove { get; set; }

        /// <summary>
        /// Gets the number of turns that have passed.
        /// </summary>
        public int TurnCount { get; protected set; }

        /// <summary>
        /// Gets the number of turns that have passed over the lifetime of this game session.
        /// </summary>
        public int SessionTurnCount { get; protected set; }

        /// <summary>
        /// Gets the current round number.
        /// </summary>
        public int RoundNum
        {
            // A round is one turn per player. With 3 players and TurnCount 7 this gives 7 / 3 + 1
            // = 3, the third round. An empty player list would divide by zero.
            get { return TurnCount / Players.Count + 1; }
        }

        /// <summary>
        /// The first player flagged as the signed-in gamer, set by LoadContent; it stays null if no
        /// player is flagged.
        /// </summary>
        public Player SignedInPlayer { get; protected set; }
        #endregion
        #region Events

        /// <summary>
        /// Raised when a tile has been placed on the map.
        /// </summary>
        public event TileEventHandler TilePlaced;

        /// <summary>
        /// Raised after a tile has been populated with tokens after being placed on the board.
        /// </summary>
        public event TileEventHandler TokensPlaced;

        /// <summary>
        /// Raised when event cards have been drawn.
        /// </summary>
        public event EventHandler EventCardsDrawn;

        /// <summary>
        /// Raised when the player is asked to roll for movement.
        /// </summary>
        public event EventHandler MovementRollStarted;

        /// <summary>
        /// Raised when the player has rolled his movement dice.
        /// </summary>
        public event MovementRollEndedEventHandler MovementRollEnded;

        /// <summary>
        /// Raised when movement has officially started.
        /// </summary>
        public event EventHandler MovementStarted;

        /// <summary>
        /// Raised when movement has officially ended.
        /// </summary>
        public event EventHandler MovementEnded;

        /// <summary>
        /// Raised when the zombies are roaming about.
        /// </summary>
        public event EventHandler ZombieMovementStarted;

        /// <summary>
        /// Raised after zombies have been given the opportunity to move.
        /// </summary>
        public event EventHandler ZombieMovementEnded;

        /// <summary>
        /// Raised when a player has been assigned a new turn.
        /// </summary>
        public event PlayerEventHandler PlayerTurnStarted;

        /// <summary>
        /// Raised when a player has finished his turn.
        /// </summary>
        public event PlayerEventHandler PlayerTurnEnded;

        /// <summary>
        /// Raised when a player is ending his turn.
        /// </summary>
        public event PlayerEventHandler PlayerEndTurnStarted;

        /// <summary>
        /// Raised when a player has moved to a new cell.
        /// </summary>
        public event PlayerEventHandler PlayerMoved;

        /// <summary>
        /// Raised when a player has died.
        /// </summary>
        public event PlayerEventHandler PlayerDied;

        /// <summary>
        /// Raised when an in-game message has been raised by a player.
        /// </summary>
        public event MessageEventHandler MessageReceived;

        /// <summary>
        /// Raised when a card has been played.
        /// </summary>
        public event PlayedCardEventHandler CardPlayed;

        /// <summary>
        /// Raised after a card has been activated.
        /// </summary>
        public event ActivatedCardEventHandler CardActivated;

        /// <summary>
        /// Raised when either the helipad has been reached or all zombies have been vanquished.
        /// </summary>
        public event GameOverEventHandler GameOver;

        /// <summary>
        /// Raised after the game has been loaded.
        /// </summary>
        public event EventHandler LoadCompleted;
        #endregion
        #region Methods
        #region Sound Event Methods
        /// <summary>
        /// Plays the specified cue immediately.
        /// </summary>
        /// <param name="key">The key of the sound cue to play.</param>
        public void PlaySoundEvent(string key)
        {
            // Plays the cue without an emitter, so there is no positional audio, and with no
            // delay.
            PlaySoundEvent(key, null, TimeSpan.Zero);
        }

        /// <summary>
        /// Plays the specified cue, optionally in 3-space, and with a delay.
        /// </summary>
        /// <param name="key">The key of the sound cue to play.</param>
        /// <param name="emitter">The <see cref="AudioEmitter"/> that is the origin of this sound.</param>
        /// <param name="delay">How long to wait before playing the cue.</param>
        public void PlaySoundEvent(string key, AudioEmitter emitter, TimeSpan delay)
        {
            // An unknown key plays nothing.
            List<SoundEvent> cues;
            if (soundEvents.TryGetValue(key, out cues))
            {
                foreach (var cue in cues)
                {
                    processSoundEvent(cue, emitter, delay);
                }
            }
        }

        /// <summary>
        /// (Internal) Processes a sound event by either queueing it up for playback or recursing down a branch of the cue definitions tree.
        /// </summary>
        /// <param name="soundEvent">The <see cref="SoundEvent"/> to play.</param>
        /// <param name="emitter">The <see cref="AudioEmitter"/> that's the origin of this cue.</param>
        /// <param name="delay">How long to wait before playing the cue.</param>
        private void processSoundEvent(SoundEvent soundEvent, AudioEmitter emitter, TimeSpan delay)
        {
            // Alternates form a weighted choice. Each child's Probability is a weight, one roll
            // picks at most one weighted child, and children with BaseProbability 0 always play. A
            // node without alternates but with a Sound is a leaf and gets queued for playback.
            if (soundEvent.Alternates != null && soundEvent.Alternates.Count > 0)
            {
                int maxProb = 0;
                foreach (var snd in soundEvent.Alternates)
                {
                    maxProb += snd.Probability;
                }
                // roll runs from 1 to maxProb. With weights 30 and 70, maxProb is 100. A roll of
                // 45 fails the first child (45 > 30) and drops to 15, then hits the second child
                // (15 <= 70). After a hit, roll is at most 0, so no later weighted child can
                // match.
                var roll = Random.Next(maxProb) + 1;
                var startIndex = Random.Next(soundEvent.Alternates.Count);
                var idx = startIndex;
                for (var i = 0; i < soundEvent.Alternates.Count; ++i)
                {
                    var alt = soundEvent.Alternates[i];
                    bool succeeded = alt.BaseProbability == 0;
                    if (alt.BaseProbability > 0 && roll > 0 && roll <= alt.Probability)
                        succeeded = true;
                    roll -= alt.Probability;
                    if (succeeded)
                    {
                        // A child that plays has its Bias reset to 0, and each weighted child that
                        // misses gains 25 Bias. Bias is stored on the SoundEvent objects kept in
                        // soundEvents, so it carries over from one call to the next.
                        alt.Bias = 0;
                        // Delays add up down the tree. A parent's Seconds plus the incoming delay
                        // becomes the child's delay, and the leaf then adds its own Seconds: a 0.5
                        // s parent under a 1 s delay, over a 0.2 s leaf, plays after 1.7 s.
                        processSoundEvent(alt, emitter, TimeSpan.FromSeconds(soundEvent.Seconds + delay.TotalSeconds));
                    }
                    else if (alt.BaseProbability > 0)
                    {
                        alt.Bias += 25;
                    }

                    if (++idx >= soundEvent.Alternates.Count)
                        idx = 0;
                }
            }
            else if (soundEvent.Sound != null)
            {
                var cue = AudioManager.LookupCue(soundEvent.Sound);
                // Without an emitter the cue plays flat. With an emitter it is wrapped in a 3D
                // cue, and PlayCue attaches the active camera's listener to it.
                if (emitter == null)
                {
                    PlayCue(cue, TimeSpan.FromSeconds(soundEvent.Seconds).Add(delay));
                }
                else
                {
                    var cue3d = new AudioManager.SoundCue3D()
                    {
                        Sound = cue,
                        Emitter = emitter
                    };
                    PlayCue(cue3d, TimeSpan.FromSeconds(soundEvent.Seconds).Add(delay));
                }
            }
        }
        #endregion
        /// <summary>
        /// Callback for the pooled audio timers. The object is whatever PlayCue stored in the
        /// timer's Tag, so it is either a 3D cue or a plain cue.
        /// </summary>
        private void PlaySound(object cue)
        {
            if (cue is AudioManager.SoundCue3D)
                AudioManager.PlayCue((AudioManager.SoundCue3D)cue);
            else
                AudioManager.PlayCue((AudioManager.SoundCue)cue);
        }

        /// <summary>
        /// Loads the game's content.
        /// </summary>
        /// <param name="content">The <see cref="ContentManager"/> to load from.</param>
        public void LoadContent(ContentManager content)
        {
            // Adding the screen here lets Update wait for it to become active before running the
            // one-time load step.
            XnaGame.ScreenManager.AddScreen(GameScreen);

            var sc = content.Load<Dictionary<string, List<SoundEventData>>>("data/soundcues");
            soundEvents = new Dictionary<string,List<SoundEvent>>();
            foreach (var key in sc.Keys)
            {
                var cues = new List<SoundEvent>();
                foreach (var data in sc[key])
                {
                    cues.Add(new SoundEvent(data));
                }
                soundEvents.Add(key, cues);
            }

            tileset = content.Load<TileSet>("data/z1_tiles");
            // RuleSet must already be set, because the tile deck and event deck asset names come
            // from it.
            tiledeck = content.Load<Dictionary<string, int>>(String.Format("data/{0}", RuleSet.TileDeck));

            var events = content.Load<List<EventCardData>>("data/eventcards");
            EventCards = new Dictionary<string, EventCardData>();
            for (int i = 0; i < events.Count; ++i)
            {
                // If two cards share a key, the first one in the asset wins and later ones are
                // ignored.
                if (!EventCards.ContainsKey(events[i].Key))
                {
                    EventCards.Add(events[i].Key, events[i]);
                }
            }

            DeckConfiguration = content.Load<Dictionary<string, int>>(String.Format("data/{0}", RuleSet.EventDeck));

            EventDeck.cardAssets.Add("cardback", content.Load<Texture2D>("eventcards/cardback"));
            // Every key in the deck configuration must exist in EventCards, because the dictionary
            // indexer throws for a missing key. InitializeEventDeck, by contrast, skips unknown
            // keys.
            foreach (var key in DeckConfiguration.Keys)
            {
                var card = EventCards[key];
                var assetName = card.AssetName;
                EventDeck.cardAssets.Add(assetName, content.Load<Texture2D>("eventcards/" + assetName));
            }

            SessionTurnCount = 0;
            // The two branches are exclusive. A loaded game takes its seed, turn count, map, decks
            // and starting phase from the save; a new game builds them in the else branch.
            if (SaveFileName != null)
            {
                // loading saved game
                LoadGame();
            }
            else
            {
                // new game
                TurnCount = 0;
                // The dice generator gets its own recorded seed, and that seed goes into the save
                // snapshot.
                RandomSeed = Random.Next();
                DiceRandom = new FastRandom(RandomSeed);
                DiceRolled = 0;
                // Order matters here. InitializeMapDeck places the town square tile,
                // InitializePlayers then puts every player token on that location, and the save
                // snapshot is created only after both have run.
                InitializeMapDeck();
                InitializeEventDeck();
                InitializePlayers();
                SaveFileName = XnaGame.Prefs.ReserveSaveSlot();
                SaveData = ZombiesSaveGame.CreateSaveGame(this);
                // Queues BeginTurn as the first phase of the first player; it runs once the game
                // is started and unpaused.
                CurrentPlayer.AddPhase(Phase.BeginTurn);
            }

            // Only the first signed-in player receives the tips from preferences, and that
            // player's list is replaced rather than merged.
            foreach (var player in Players)
            {
                if (player.IsSignedInGamer)
                {
                    SignedInPlayer = player;
                    player.CompletedTips.Clear();
                    player.CompletedTips.AddRange(XnaGame.Prefs.CompletedTips);
                    break;
                }
            }
        }

        /// <summary>
        /// Shows the gameplay screen and begins the game's loop.
        /// </summary>
        public void StartGame()
        {
            // Update does work only once Started is true and IsPaused is false. The renderer
            // receives the map and the active camera before the screen is shown.
            Started = true;
            IsPaused = false;
            XnaGame.MapRenderer.Map = Map;
            XnaGame.MapRenderer.Camera = GameScreen.CameraManager.ActiveCamera;
            GameScreen.IsEnabled = true;
            GameScreen.IsVisible = true;
        }

        /// <summary>
        /// Loads the current game from the active save file.
        /// </summary>
        public void LoadGame()
        {
            try
            {
                // The save must match the loaded content and player list: tiles are looked up by
                // name, cards by key and players by index, and a failed lookup ends up in the
                // catch below.
                using (var s = XnaGame.GetFileStream(SaveFileName, FileMode.Open))
                {
                    var ser = new XmlSerializer(typeof(SaveGameData));
                    SaveData = (SaveGameData)ser.Deserialize(s);
                    RandomSeed = SaveData.RandomSeed;
                    DiceRolled = SaveData.DiceRolled;
                    // The dice generator is rebuilt from the stored seed, and DiceRolled is
                    // restored as a plain number alongside it.
                    DiceRandom = new FastRandom(RandomSeed);
                    TurnCount = SaveData.TurnCount;

                    for (var i = 0; i < SaveData.Map.Count; ++i)
                    {
                        var ts = SaveData.Map[i];
                        var tile = new MapTile(tileset.Tiles[ts.Name]);
                        // PlacedBy of -1 marks a tile that no player placed. Any other value is an
                        // index into Players.
                        if (ts.PlacedBy != -1)
                        {
                            tile.PlacedBy = Players[ts.PlacedBy];
                            tile.TurnPlaced = ts.TurnPlaced;
                        }
                        Map.PlaceTile(tile, ts.Location, ts.Facing);
                        foreach (var heart in ts.Hearts)
                        {
                            Map.PlaceToken(new HeartToken(Map), heart);
                        }
                        foreach (var bullet in ts.Bullets)
                        {
                            Map.PlaceToken(new BulletToken(Map), bullet);
                        }
                    }

                    foreach (var zs in SaveData.Zombies)
                    {
                        var zombie = new Zombie(this, zs);
                        // Dead zombies are recreated but flagged for removal, so the first
                        // RemoveZombies call takes them off the map.
                        zombie.Remove = zs.IsDead;
                        Zombies.Add(zombie);
                        Map.PlaceToken(zombie.Token, zs.Location);
                    }

                    for (var i = 0; i < SaveData.MapDeck.Count; ++i)
                    {
                        MapDeck.AddCard(tileset.Tiles[SaveData.MapDeck[i]]);
                    }

                    for (var i = 0; i < SaveData.EventDeck.Count; ++i)
                    {
                        var key = SaveData.EventDeck[i];
                        EventDeck.AddCard(EventCards[key], 1);
                    }
                    foreach (var key in SaveData.EventDiscard)
                    {
                        EventDeck.Discard(EventCards[key]);
                    }

                    // Saved players are matched by position, so the save must list the same number
                    // of players in the same order as Players.
                    for (var i = 0; i < Players.Count; ++i)
                    {
                        ZombiesSaveGame.LoadPlayerFromSave(Players[i], SaveData.Players[i], this);
                    }
                    CurrentPlayer = Players[SaveData.CurrentPlayer];
                    // A save with recorded phases was written mid-turn, so the ResumeTurn phase is
                    // queued and ResumeTurn later re-adds those phases. Otherwise the current
                    // player starts a normal turn.
                    IsLoadingSavedGame = SaveData.Phases.Count > 0;
                    if (IsLoadingSavedGame)
                        CurrentPlayer.AddPhase(Phase.ResumeTurn);
                    else
                        CurrentPlayer.AddPhase(Phase.BeginTurn);
                }
            }
            catch (Exception e)
            {
                // a game half loaded can't be played: the failure goes to whoever asked for the game
                throw new InvalidDataException("The saved game " + SaveFileName + " could not be loaded.", e);
            }
        }

        /// <summary>
        /// Saves the game to the active save file.
        /// </summary>
        public void SaveGame()
        {
            // Nothing is written before a save slot has been reserved or while the snapshot is
            // marked invalid.
            if (SaveFileName == null || !SaveData.IsValid)
                return;

            ZombiesSaveGame.SaveHeader(this);

            using (var s = XnaGame.GetFileStream(SaveFileName, FileMode.Create))
            {
                SaveData.Name = SaveFileName;
                var ser = new XmlSerializer(typeof(SaveGameData));
                ser.Serialize(s, SaveData);
            }

            // The thumbnail shares the save's path with a .png extension, so a save named
            // game1.xml gets game1.png next to it. The texture is disposed once it has been
            // written.
            var thumbnailFile = Path.ChangeExtension(SaveFileName, ".png");
            using (var s = XnaGame.GetFileStream(thumbnailFile, FileMode.Create))
            {
                var thumbnail = GameScreen.CreateGameThumbnail();
                thumbnail.SaveAsPng(s, thumbnail.Width, thumbnail.Height);
                thumbnail.Dispose();
            }
        }

        /// <summary>
        /// Cleans up and exits the game.
        /// </summary>
        public void QuitGame()
        {
            // Clears ActiveGame and the remembered active game in preferences. The save slot
            // itself is not deleted here.
            XnaGame.ScreenManager.RemoveScreen(GameScreen);
            ActiveGame = null;
            XnaGame.Prefs.ActiveGame = "";
        }

        /// <summary>
        /// Performs a game update and advances the state of the game.
        /// </summary>
        /// <param name="gameTime">Timing information for the game engine.</param>
        public void Update(GameTime gameTime)
        {
            // Runs once, on the first update where the game screen is active. A rule set with
            // AutoGenerateMap lays out the whole map at this point, and then LoadCompleted fires.
            if (GameScreen.ScreenState == ScreenState.Active && !loaded)
            {
                if (RuleSet.AutoGenerateMap)
                {
                    AutoGenerateMap();
                }
                loaded = true;
                OnLoadCompleted(EventArgs.Empty);
            }

            if (Started && !(IsPaused || IsGameOver))
            {
                // The HUD is locked while any zombie is dead but not yet removed.
                GameHud.IsEnabled = !ZombiesAreBusy();

                // Order within a frame: timers fire queued sounds and auto-moves, then logged
                // events and queued phases run, then players update. Removed zombies leave the
                // list before the game-over check, so a survival match sees its last zombie gone
                // in the same frame.
                UpdateTimers(gameTime);
                UpdateGameState();
                UpdatePlayers(gameTime);
                RemoveZombies();

                CheckForGameOver();
            }
            else
            {
                // While the game is paused, over or not yet started, the HUD stays usable.
                GameHud.IsEnabled = true;
            }
        }

        private void CheckForGameOver()
        {
            // Prevents GameOver from being raised twice, since each call to OnGameOver records
            // stats, posts scores and deletes the save slot.
            if (IsGameOver)
                return;

            // Survival is won once the zombie list is empty. That counts only zombies
            // RemoveZombies has already taken out, not those merely dead.
            if (GameType == GameType.SurvivalHorror && Zombies.Count == 0)
            {
                if (CurrentPlayer.IsSignedInGamer)
                    XnaGame.AwardAchievement("omega_man");
                OnGameOver(new GameOverEventArgs(CurrentPlayer, GameOverCondition.ZombieGenocide));
            }

            // Outside survival, the current player wins on reaching the trophy count while still
            // having hearts, but only once no zombie is waiting to finish a delayed death.
            if (CurrentPlayer.Trophies >= RuleSet.TrophyWinCount && CurrentPlayer.Hearts > 0 && !ZombiesAreBusy() && GameType != GameType.SurvivalHorror)
            {
                OnGameOver(new GameOverEventArgs(CurrentPlayer, GameOverCondition.ZombieKills));
            }
        }

        /// <summary>
        /// Resumes the current turn from the specific point at which the save game had been written.
        /// </summary>
        public void ResumeTurn()
        {
            // The saved phases are added after the player's own ResumeTurn. The PacifistZombies
            // rule switches on AlternateFoodSource here, the same way BeginTurn does.
            IsLoadingSavedGame = false;
            FocusOnToken(CurrentPlayer.Token, ZoomLevel.CloseUp);
            CurrentPlayer.ResumeTurn();
            foreach (var phase in SaveData.Phases)
            {
                CurrentPlayer.AddPhase(phase);
            }
            if (RuleSet.PacifistZombies)
            {
                AlternateFoodSource = true;
            }

            OnPlayerTurnStarted(new PlayerEventArgs(CurrentPlayer));
        }

        /// <summary>
        /// Builds the turn as a queue of phases. A skipped turn goes straight to EndTurn. Otherwise
        /// the order is: place a tile if the deck has one, draw cards if the hand is below the
        /// maximum, check combat, roll for movement, and finally zombie movement. Zombie movement
        /// comes before EndTurn in classic play but after it in survival, where the horde moves at
        /// the end of each player's turn.
        /// </summary>
        public void BeginTurn()
        {
            GameScreen.FocusOnToken(CurrentPlayer.Token, ZoomMode.Default);
            CurrentPlayer.BeginTurn();

            if (RuleSet.PacifistZombies)
                AlternateFoodSource = true;

            if (CurrentPlayer.SkipTurn)
            {
                CurrentPlayer.AddPhase(Phase.EndTurn);
                // The skip is logged as an EndTurnEvent, so EndTurnEventHandler still advances to
                // the next player. PlayerTurnStarted is not raised for the skipped player.
                Log.Add(CurrentPlayer, new EndTurnEvent());
                return;
            }

            OnPlayerTurnStarted(new PlayerEventArgs(CurrentPlayer));

            if (MapDeck.Count > 0)
            {
                CurrentPlayer.AddPhase(Phase.PlaceTile);
            }

            if (CurrentPlayer.Hand.Count < RuleSet.MaxHandSize)
            {
                CurrentPlayer.AddPhase(Phase.DrawEventCards);
            }

            CurrentPlayer.AddPhase(Phase.CheckCombat);
            CurrentPlayer.AddPhase(Phase.RollForMovement);
            if (GameType != GameType.SurvivalHorror)
            {
                CurrentPlayer.AddPhase(Phase.RollForZombieMovement);
            }
            CurrentPlayer.AddPhase(Phase.EndTurn);
            if (GameType == GameType.SurvivalHorror)
            {
                CurrentPlayer.AddPhase(Phase.RollForZombieMovement);
            }
        }

        /// <summary>
        /// Counts the turn for the match and for the session, then reseeds the dice so each turn's
        /// rolls come from a new seed. In classic play the end of turn is announced right away.
        /// </summary>
        public void EndTurn()
        {
            TurnCount++;
            SessionTurnCount++;
            CurrentPlayer.EndTurn();

            RandomSeed = Random.Next();
            DiceRandom.Reinitialise(RandomSeed);

            if (GameType != GameType.SurvivalHorror)
            {
                // in survival mode, this is done only after move phase is over
                // because of combat that occurs during zombie movement
                OnPlayerTurnEnded(new PlayerEventArgs(CurrentPlayer));
            }

            // In trial mode the match ends once the map deck is empty.
            if (XnaGame.IsTrialMode() && MapDeck.Count == 0)
            {
                OnGameOver(new GameOverEventArgs(CurrentPlayer, GameOverCondition.TrialEnded));
            }
        }

        public void FocusOnToken(Token token)
        {
            GameScreen.FocusOnToken(token);
        }

        public void FocusOnToken(Token token, ZoomLevel zoomLevel)
        {
            GameScreen.FocusOnToken(token, zoomLevel);
        }

        /// <summary>
        /// Returns the first paused timer in the pool, or adds a new one, so the pool grows only to
        /// the largest number of cues waiting at once.
        /// </summary>
        public Timer2 GetTimer()
        {
            for (int i = 0; i < audioTimers.Count; i++)
            {
                if (audioTimers[i].Paused)
                {
                    return audioTimers[i];
                }
            }

            var timer = new Timer2(TimeSpan.Zero)
            {
                Paused = true,
                Repeats = false,
                Callback2 = PlaySound
            };
            audioTimers.Add(timer);
            return timer;
        }

        /// <summary>
        /// Plays the specified sound cue (or cue object) after the specified delay.
        /// </summary>
        /// <param name="cue">The name of a sound cue or an <see cref="AudioManager.SoundCue"/> object.</param>
        /// <param name="delay">The amount of time to wait before queuing up the sound effect.</param>
        public void PlayCue(AudioManager.SoundCue cue, TimeSpan delay)
        {
            var timer = GetTimer();
            timer.Tag = cue;
            // A zero delay is raised to one millisecond, so every cue goes through the timer and
            // is played from UpdateTimers.
            if (delay.TotalMilliseconds == 0)
            {
                timer.Reset(TimeSpan.FromMilliseconds(1));
            }
            else
            {
                timer.Reset(delay);
            }
        }

        public void PlayCue(AudioManager.SoundCue3D cue, TimeSpan delay)
        {
            // The listener is taken when the cue is queued, from whichever camera is active at
            // that moment.
            cue.Listener = GameScreen.CameraManager.ActiveCamera.AudioListener;
            var timer = GetTimer();
            timer.Tag = cue;
            if (delay.TotalMilliseconds == 0)
            {
                timer.Reset(TimeSpan.FromMilliseconds(1));
            }
            else
            {
                timer.Reset(delay);
            }
        }

        #region Event Raising Methods
        protected virtual void OnLoadCompleted(EventArgs e)
        {
            var handler = LoadCompleted;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnTilePlaced(TileEventArgs e)
        {
            var handler = TilePlaced;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnTokensPlaced(TileEventArgs e)
        {
            var handler = TokensPlaced;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnEventCardsDrawn(EventArgs e)
        {
            var handler = EventCardsDrawn;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnMovementRollStarted(EventArgs e)
        {
            var handler = MovementRollStarted;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnMovementRollEnded(MovementRollEndedEventArgs e)
        {
            var handler = MovementRollEnded;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnMovementStarted(EventArgs e)
        {
            var handler = MovementStarted;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnMovementEnded(EventArgs e)
        {
            var handler = MovementEnded;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnZombieMovementStarted(EventArgs e)
        {
            var handler = ZombieMovementStarted;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Clears the zombie move count and every zombie's WasMoved flag before notifying
        /// listeners. In survival this is also where PlayerTurnEnded is raised, because EndTurn
        /// skips it in that mode.
        /// </summary>
        protected virtual void OnZombieMovementEnded(EventArgs e)
        {
            CurrentPlayer.ZombiesLeftToMove = 0;
            foreach (Zombie zombie in Zombies)
            {
                zombie.WasMoved = false;
            }

            var handler = ZombieMovementEnded;
            if (handler != null)
                handler(this, e);

            if (GameType == GameType.SurvivalHorror)
            {
                OnPlayerTurnEnded(new PlayerEventArgs(CurrentPlayer));
            }
        }

        protected virtual void OnPlayerTurnStarted(PlayerEventArgs e)
        {
            var handler = PlayerTurnStarted;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnPlayerTurnEnded(PlayerEventArgs e)
        {
            var handler = PlayerTurnEnded;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnPlayerEndTurnStarted(PlayerEventArgs e)
        {
            var handler = PlayerEndTurnStarted;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnPlayerMoved(PlayerEventArgs e)
        {
            var handler = PlayerMoved;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnPlayerDied(PlayerEventArgs e)
        {
            var handler = PlayerDied;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnCardPlayed(PlayedCardEventArgs e)
        {
            var handler = CardPlayed;
            if (handler != null)
                handler(this, e);
        }

        protected virtual void OnCardActivated(ActivatedCardEventArgs e)
        {
            var handler = CardActivated;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Sets IsGameOver first, so CheckForGameOver and the update loop stop. It then records
        /// stats, achievements and scores, posts a leaderboard entry in full single-human games and
        /// deletes the save slot. Only after all of that is GameOver raised.
        /// </summary>
        protected virtual void OnGameOver(GameOverEventArgs e)
        {
            IsGameOver = true;
            Log.Save(e);

            var handler = GameOver;
            e.Player.IsWinner = e.GameOverCondition != GameOverCondition.Defeat;   // a defeat has no winner
            XnaGame.Prefs.IncrementStat("games_played");
            // Win stats and achievements are recorded only when the player named in the event is
            // the signed-in gamer. Defeat matches none of the cases, so it adds no win stat.
            if (e.Player.IsSignedInGamer)
            {
                switch (e.GameOverCondition)
                {
                    case GameOverCondition.Helipad:
                        XnaGame.Prefs.IncrementStat("stat_helipad_win");
                        XnaGame.AwardAchievement("dont_be_a_hero");
                        break;

                    case GameOverCondition.ZombieGenocide:
                    case GameOverCondition.ZombieKills:
                        XnaGame.Prefs.IncrementStat("stat_zombiekills_win");
                        XnaGame.AwardAchievement("zombie_hunter");
                        break;
                }

                if (GameType == GameType.SurvivalHorror && e.GameOverCondition != GameOverCondition.Defeat)
                    XnaGame.AwardAchievement("survivalist_of_the_dead");
            }

            // Each player gets one modifier per score reason. Zero values are skipped, except the
            // helipad distance entry on a defeat. The player's score is then set to the sum of
            // every modifier in their list.
            for (int i = 0; i < Players.Count; i++)
            {
                var player = Players[i];

                foreach (var reason in ScoreReasons)
                {
                    int value = 0;
                    switch (reason)
                    {
                        case ScoreModifier.ScoreReason.Death:
                            // In classic play each death costs AdvancingHordeCount, so 2 deaths
                            // give -20. In survival, a player who has died at all loses half their
                            // kill points as 25 per kill: 7 kills give -(7 * 25) / 2 = -87 with
                            // integer division, set against +350 from kills.
                            if (GameType == GameType.SurvivalHorror)
                            {
                                if (player.Deaths > 0)
                                    value = -((player.TotalKills * 25) / 2);
                            }
                            else
                            {
                                value = -(player.Deaths * AdvancingHordeCount);
                            }
                            break;

                        case ScoreModifier.ScoreReason.Kills:
                            // Survival scores 50 per kill, so 7 kills give 350. Classic scores 25
                            // per trophy, so 4 trophies give 100.
                            if (GameType == GameType.SurvivalHorror)
                            {
                                value = (player.TotalKills * 50);
                            }
                            else
                            {
                                value = (player.Trophies * 25);
                            }
                            break;

                        case ScoreModifier.ScoreReason.Time:
                            // Only the player named in the event earns this, only when the
                            // condition is not a defeat and only before turn 50. At TurnCount 30
                            // the bonus is (100 - 30) * 10 = 700.
                            if (TurnCount < 50 && e.Player.TurnOrder == player.TurnOrder 
                                && e.GameOverCondition != GameOverCondition.Defeat)
                            {
                                value = (100 - TurnCount) * AdvancingHordeCount;
                            }
                            break;

                        case ScoreModifier.ScoreReason.Victory:
                            // Each of the three winning conditions pays the player named in the
                            // event 1000. Defeat, TrialEnded and any other condition pay nothing.
                            if (e.Player.TurnOrder == player.TurnOrder)
                            {
                                switch (e.GameOverCondition)
                                {
                                    case GameOverCondition.Helipad:
                                        value = 1000;
                                        break;
                                    case GameOverCondition.ZombieKills:
                                        value = 1000;
                                        break;
                                    case GameOverCondition.ZombieGenocide:
                                        value = 1000;
                                        break;
                                }
                            }
                            break;

                        case ScoreModifier.ScoreReason.DistanceToHelipad:
                            // Scored only once the civilian helipad is on the map. Points are 5
                            // per cell closer than maxDist, and only for a distance above 1 and
                            // below maxDist. In classic play maxDist is 12, so a player 5 cells
                            // away gets (12 - 5) * 5 = 35. In survival maxDist is the town
                            // square's path length to the helipad plus 12 on a defeat and 0
                            // otherwise, so a survival win gives no distance points.
                            var helipad = Map.GetTile("helipad_civilian");
                            if (helipad != null)
                            {
                                int dist = Map.GetCellPathLength(player.Token.Location, helipad.Center.Location);
                                int maxDist;

                                switch (GameType)
                                {
                                    case GameType.SurvivalHorror:
                                        maxDist = Map.GetCellPathLength(Location.TownSquare, helipad.Center.Location) + 12;
                                        if (e.GameOverCondition != GameOverCondition.Defeat)
                                            maxDist = 0;
                                        break;

                                    default:
                                        maxDist = 12;
                                        break;
                                }
                                if (dist > 1 && dist < maxDist)
                                {
                                    value = ((maxDist - dist) * 5);
                                }
                            }
                            break;
                    }

                    // On a defeat the distance entry is added even when its value is zero, so it
                    // appears in every player's list.
                    if (value != 0 || (reason == ScoreModifier.ScoreReason.DistanceToHelipad && e.GameOverCondition == GameOverCondition.Defeat))
                        player.ScoreModifiers.Add(new ScoreModifier { Reason = reason, Value = value });
                }

                player.Score = 0;
                foreach (var mod in player.ScoreModifiers)
                {
                    player.Score += mod.Value;
                }
            }

            // Only full versions post to a leaderboard, and only when exactly one player is a
            // HumanPlayer. The entry is built from the signed-in player. Rounds counts completed
            // rounds: 10 turns with 3 players gives 3.
            if (!XnaGame.IsTrialMode())
            {
                int numPlayers = 0;
                Player signedinPlayer = null;
                foreach (var player in Players)
                {
                    if (player.IsSignedInGamer)
                    {
                        signedinPlayer = player;
                    }

                    if (player is HumanPlayer)
                    {
                        numPlayers++;
                    }
                }
                
                if (numPlayers == 1)
                {
                    var entry = new ZombiesLeaderboardEntry(signedinPlayer.Score);
                    entry.Score = signedinPlayer.Score;
                    entry.Kills = signedinPlayer.TotalKills;
                    entry.Deaths = signedinPlayer.Deaths;
                    entry.Rounds = TurnCount / Players.Count;
                    entry.Gamertag = signedinPlayer.Name;
                    entry.GamerIcon = signedinPlayer.Icon;

                    // The entry counts as a win only if that player is the one named by the
                    // game-over event and the condition is not Defeat.
                    if ((e.Player == signedinPlayer) && (e.GameOverCondition != GameOverCondition.Defeat))
                    {
                        entry.Outcome = LeaderboardOutcome.Win;
                    }
                    else
                    {
                        entry.Outcome = LeaderboardOutcome.Loss;
                    }

                    switch (GameType)
                    {
                        case GameType.SurvivalHorror:
                            XnaGame.SendToLeaderboard("leaderboard_survival", entry);
                            break;

                        default:
                            XnaGame.SendToLeaderboard("leaderboard_classic", entry);
                            break;
                    }
                }
            }

            // The save slot is freed before listeners hear about the game over.
            XnaGame.Prefs.DeleteSaveSlot(SaveFileName);

            if (handler != null)
                handler(this, e);
        }

        #endregion
        #region Private Methods
        /// <summary>
        /// A zombie killed with a delayed death stays in the list, dead but not flagged for
        /// removal. While any such zombie exists, the HUD is locked and a trophy win waits.
        /// </summary>
        private bool ZombiesAreBusy()
        {
            foreach (var zombie in Zombies)
            {
                if (zombie.IsDead && !zombie.Remove)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Logged events run first, but not while the current phase is Pending. Any event may pause
        /// the game, which stops the batch, and the log is cleared once it is empty. Then queued
        /// phases keep starting while the player is idle with phases waiting, or sits in Pending,
        /// stopping on pause or game over. Events queued by those phases wait for the next frame.
        /// </summary>
        private void UpdateGameState()
        {
            var player = CurrentPlayer;
            if (player.CurrentPhase != Phase.Pending && Log.HasEventPending)
            {
                do
                {
                    HandleGameEvent(Log.GetNextEvent());
                } while (Log.HasEventPending && !IsPaused);

                if (!Log.HasEventPending)
                    Log.Clear();
            }

            while (!IsGameOver && !IsPaused
                && ((player.CurrentPhase == Phase.None && player.HasPhasePending) || (player.CurrentPhase == Phase.Pending)))
            {
                HandlePlayerPhase(player.GetNextPhase());
            }
        }

        private void UpdateTimers(GameTime gameTime)
        {
            autoMoveZombieTimer.Update(gameTime);

            foreach (var timer in audioTimers)
            {
                timer.Update(gameTime);
            }
        }

        private void UpdatePlayers(GameTime gameTime)
        {
            foreach (var player in Players)
            {
                player.Update(gameTime);
            }
        }

        /// <summary>
        /// Walks the list backwards so removing an entry does not skip the next one. A removal
        /// during zombie movement recomputes the moveable zombies, which can end that movement.
        /// </summary>
        private void RemoveZombies()
        {
            for (int i = Zombies.Count - 1; i >= 0; --i)
            {
                var zombie = Zombies[i];
                if (zombie.Remove)
                {
                    Map.RemoveToken(zombie.Token);
                    Zombies.Remove(zombie);
                    if (CurrentPlayer.CurrentPhase == Phase.RollForZombieMovement
                        || CurrentPlayer.CurrentPhase == Phase.ZombieMovement)
                    {
                        RecalculateMoveableZombies();
                    }
                }
            }
        }

        /// <summary>
        /// Turn order follows parameter order, starting at 0, and the first player goes first. An
        /// empty player list makes the Players[0] lookup throw.
        /// </summary>
        private void CreatePlayers(GameParams gameParams)
        {
            // create the players
            Players = new List<Player>(gameParams.Players.Count);
            int order = 0;
            foreach (var gp in gameParams.Players)
            {
                var player = Player.CreatePlayer(gp, this, order++);
                Players.Add(player);
            }
            CurrentPlayer = Players[0];
        }

        /// <summary>
        /// Expands the tile counts into one list, takes one town square and one civilian helipad
        /// out of it, and shuffles the rest until ValidateMapDeck accepts the order. Then it adds
        /// the helipad back and places the town square at the town square location facing north.
        /// </summary>
        private void InitializeMapDeck()
        {
            List<TileData> allTiles = new List<TileData>();
            foreach (var key in tiledeck.Keys)
            {
                int num = tiledeck[key];
                for (int i = 0; i < num; ++i)
                {
                    allTiles.Add(tileset.Tiles[key]);
                }
            }

            TileData ts = null;
            TileData helipad = null;
            foreach (var tile in allTiles)
            {
                switch (tile.Name)
                {
                    case "town_square":
                        ts = tile;
                        break;
                    case "helipad_civilian":
                        helipad = tile;
                        break;
                }
                // Stops at the first copy of each tile. Only those first copies are removed, so
                // any extra copies stay in the deck.
                if (ts != null && helipad != null)
                    break;
            }

            allTiles.Remove(ts);
            if (helipad != null)
                allTiles.Remove(helipad);

            foreach (var tile in allTiles)
            {
                MapDeck.AddCard(tile);
            }

            MapDeck.Shuffle();
            // The loop ends only when a shuffle passes, so the tile mix must allow at least one
            // passing order.
            while (!ValidateMapDeck(MapDeck))
            {
                MapDeck.Shuffle();
            }
            if (helipad != null)
            {
                // With EarlyHelipad, RandomInsert is given the range from half the deck count up
                // to the count. Otherwise the helipad is added with AddCard after the shuffle.
                if (RuleSet.EarlyHelipad)
                {
                    MapDeck.RandomInsert(helipad, MapDeck.Count / 2, MapDeck.Count);
                }
                else
                {
                    MapDeck.AddCard(helipad);
                }
            }

            // place the town center
            Map.PlaceTile(new MapTile(ts), Location.TownSquare, CardinalDirection.North);
        }

        /// <summary>
        /// Simulates the open exits of the growing map, starting from the town square's 4. A 1-exit
        /// tile closes one, a 2-exit tile passes through, and any other count adds exits minus one
        /// (3 adds 2, 4 adds 3, 0 removes 1). The order fails as soon as the count reaches 0,
        /// including on the last tile: four 1-exit tiles in a row go 3, 2, 1, 0 and fail.
        /// </summary>
        private bool ValidateMapDeck(MapDeck deck)
        {
            int openExits = 4;
            for (int i = 0; i < deck.Count; ++i)
            {
                int exits = deck[i].ValidExits;

                switch (exits)
                {
                    case 1:
                        openExits--;
                        break;
                    case 2:
                        break;
                    default:
                        openExits += exits - 1;
                        break;
                }

                if (openExits <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds each configured card the stated number of times; keys missing from EventCards are
        /// skipped, and the deck is shuffled once at the end.
        /// </summary>
        private void InitializeEventDeck()
        {
            foreach (var key in DeckConfiguration.Keys)
            {
                if (EventCards.ContainsKey(key))
                {
                    EventDeck.AddCard(EventCards[key], DeckConfiguration[key]);
                }
            }
            EventDeck.Shuffle();
        }

        /// <summary>
        /// Resets deaths, gives each player the rule set's starting hearts and bullets, and stands
        /// every token on the town square.
        /// </summary>
        private void InitializePlayers()
        {
            foreach (var player in Players)
            {
                player.Initialize();
                player.Deaths = 0;
                player.Hearts = RuleSet.StartingHeartTokens;
                player.Bullets = RuleSet.StartingBulletTokens;
                Map.PlaceToken(player.Token, Location.TownSquare);
            }
        }

        #region Movement

        /// <summary>
        /// Notifies the game that the player is starting combat with a hostile individual.
        /// </summary>
        public void EnterCombat()
        {
            // Combat is inserted ahead of the other queued phases, and the ImpendingDoom phase
            // that led here is left.
            CurrentPlayer.InsertPhase(Phase.Combat);
            CurrentPlayer.ExitPhase(Phase.ImpendingDoom);
        }

        private void StartCombat(Player player, Zombie zombie)
        {
            player.StartCombat(zombie);
            zombie.StartCombat(player);
        }

        private void EndCombat(Player player, Zombie zombie)
        {
            player.EndCombat(zombie);
            zombie.EndCombat(player);
        }

        private void StartMovement()
        {
            OnMovementRollStarted(EventArgs.Empty);
            CurrentPlayer.StartRollForMovement();
        }

        /// <summary>
        /// When no zombie can move, zombie movement ends at once and there is no roll.
        /// </summary>
        private void StartZombieMovementRoll()
        {
            FindMoveableZombies();
            if (moveableZombies.Count == 0)
            {
                OnZombieMovementEnded(EventArgs.Empty);
                return;
            }
            CurrentPlayer.StartRollForZombieMovement();
            CurrentPlayer.InsertPhase(Phase.ZombieMovement);
        }

        private void StartZombieMovement()
        {
            // Only the first zombie moved automatically in this movement draws the camera.
            focusOnAutoMovedZombie = true;
            OnZombieMovementStarted(EventArgs.Empty);
        }

        #endregion
        #region Map Generation

        /// <summary>
        /// Empties the map deck onto the board. Each drawn tile is put at its best-scoring place
        /// and stocked with zombies, hearts and bullets that take the tile's facing. A tile with no
        /// legal place is drawn and dropped.
        /// </summary>
        private void AutoGenerateMap()
        {
            var zombieLocations = new List<Location>();
            var heartLocations = new List<Location>();
            var bulletLocations = new List<Location>();

            while (MapDeck.Count > 0)
            {
                zombieLocations.Clear();
                heartLocations.Clear();
                bulletLocations.Clear();

                var tile = MapDeck.Draw();
                var locations = Map.GetValidTileLocations(tile);
                if (locations.Count == 0)
                    continue;

                AutoPlaceTile(Map, tile, locations, MapDeck);
                AutoPopulateTile(tile, zombieLocations, heartLocations, bulletLocations);

                Map.PlaceTile(tile, tile.Location, tile.Facing);

                foreach (var l in zombieLocations)
                {
                    // The location's Score, 0 or 1 from AutoPopulateTile, is cast to the zombie's
                    // Gender.
                    var zombie = new Zombie(this, (Gender)l.Score, ZombieOrigin.Tile);
                    Zombies.Add(zombie);
                    zombie.Token.Facing = tile.Facing;
                    Map.PlaceToken(zombie.Token, l);
                }

                foreach (var l in heartLocations)
                {
                    Token token = new HeartToken(Map);
                    token.Facing = tile.Facing;
                    Map.PlaceToken(token, l);
                }

                foreach (var l in bulletLocations)
                {
                    Token token = new BulletToken(Map);
                    token.Facing = tile.Facing;
                    Map.PlaceToken(token, l);
                }
            }
        }

        /// <summary>
        /// Places a tile according to locations/orientations in validLocations.
        /// </summary>
        /// <param name="tile">Tile to place.</param>
        /// <param name="validLocations">Locations/orientations in which tile can be placed.</param>
        public static void AutoPlaceTile(Map map, MapTile tile, IList<ValidTileLocation> validLocations, MapDeck deck)
        {
            // An empty list leaves the tile's location and facing unchanged. Otherwise the tile's
            // Location and Facing are set here, and the caller places it.
            if (validLocations.Count == 0)
            {
                return;
            }
            // The helipad goes to the candidate farthest from the town square by tile path,
            // measured with the helipad placed temporarily. Ties keep the first candidate found,
            // and its rotation is chosen at random.
            if (tile.IsHelipad)
            {
                map.PlaceTemporaryTile(tile, Location.TownSquare, CardinalDirection.North, false);
                ValidTileLocation bestLoc = null;
                int maxDist = 0;
                foreach (var loc in validLocations)
                {
                    tile.Location = loc.TileLocation;
                    var dist = map.GetTilePathLength(Location.TownSquare, tile.Location);
                    if (dist > maxDist)
                    {
                        bestLoc = loc;
                        maxDist = dist;
                    }
                }
                tile.Location = bestLoc.TileLocation;
                tile.Facing = bestLoc.Rotations[Random.Next(bestLoc.Rotations.Count)];
                map.RemoveTemporaryTile(tile, false);
            }
            else
            {
                // Other tiles are scored per rotation with GetScoreForTilePlacement. Each
                // candidate's Score and Rotations in the caller's list are overwritten with its
                // best score and the rotations that reach it. The tile then takes a random
                // candidate, and a random rotation, from those tied for the best score.
                List<ValidTileLocation> bestLocs = new List<ValidTileLocation>();
                List<CardinalDirection> bestRotations = new List<CardinalDirection>();
                int bestScore = int.MinValue;
                foreach (var loc in validLocations)
                {
                    tile.Location = loc.TileLocation;
                    int locationScore = int.MinValue;
                    bestRotations.Clear();
                    foreach (var rot in loc.Rotations)
                    {
                        tile.Facing = rot;
                        int rotScore = GetScoreForTilePlacement(map, deck, tile);
                        if (rotScore == locationScore)
                        {
                            bestRotations.Add(rot);
                        }
                        else if (rotScore > locationScore)
                        {
                            locationScore = rotScore;
                            bestRotations.Clear();
                            bestRotations.Add(rot);
                        }
                    }
                    loc.Score = locationScore;
                    loc.Rotations.Clear();
                    loc.Rotations.AddRange(bestRotations);

                    if (locationScore == bestScore)
                    {
                        bestLocs.Add(loc);
                    }
                    else if (locationScore > bestScore)
                    {
                        bestScore = locationScore;
                        bestLocs.Clear();
                        bestLocs.Add(loc);
                    }
                }
                var tileLoc = bestLocs[Random.Next(bestLocs.Count)];
                tile.Location = tileLoc.TileLocation;
                tile.Facing = tileLoc.Rotations[Random.Next(tileLoc.Rotations.Count)];
            }
        }

        private int CompareTileScore(ValidTileLocation l1, ValidTileLocation l2)
        {
            return Math.Sign(l1.Score - l2.Score);
        }

        private static int GetScoreForTilePlacement(Map map, MapDeck deck, MapTile placedTile)
        {
            // The score rewards being near the town square and leaving room for the next tile. At
            // distance 3, with the next deck tile fitting 5 places, the score is -3 + 5 = 2. The
            // next tile is drawn from a clone of the deck, and the scored tile is placed only
            // temporarily.
            int score = -Location.Distance(placedTile.Location, Location.TownSquare);
            var deckClone = deck.Clone();
            map.PlaceTemporaryTile(placedTile, placedTile.Location, placedTile.Facing, true);
            if (deckClone.Peek() != null)
            {
                score += map.GetValidTileLocations(deckClone.Draw()).Count;
            }
            map.RemoveTemporaryTile(placedTile, true);
            return score;
        }

        /// <summary>
        /// Chooses distinct spawnable cells for the tile's zombies, hearts and bullets. Each count
        /// loop starts at its list's current length, so entries already in a list count toward the
        /// tile's quota. Each pick starts at a random cell and steps forward, wrapping at the end,
        /// until it finds a free one. If every cell is taken, that item is not placed.
        /// </summary>
        public static void AutoPopulateTile(MapTile tile, IList<Location> zombies, IList<Location> hearts, IList<Location> bullets)
        {
            var validCells = new List<Cell>(MapTile.CellCount);
            for (int i = 0; i < tile.Cells.Length; ++i)
            {
                for (int j = 0; j < tile.Cells[i].Length; ++j)
                {
                    if (tile.Cells[j][i].IsSpawnable)
                    {
                        validCells.Add(tile.Cells[j][i]);
                    }
                }
            }
            for (int i = zombies.Count; i < tile.TileData.Zombies; ++i)
            {
                int idx = Random.Next(validCells.Count);
                for (int j = 0; j < validCells.Count; ++j)
                {
                    var cell = validCells[idx];
                    Location test = cell.Location;
                    // Zombies avoid only other zombies, so a zombie may share a cell with a heart
                    // or bullet. With 4 cells and a start at index 2 that is already used, the
                    // search tries index 3 next, then index 0.
                    if (!zombies.Contains(test))
                    {
                        // Score is 0 with the MaleZombiePercentage chance and 1 otherwise.
                        // AutoGenerateMap and PlacePopulatedTileEventHandler cast it to Gender.
                        test.Score = Random.NextDouble() < MaleZombiePercentage ? 0 : 1;
                        zombies.Add(test);
                        break;
                    }

                    if (++idx >= validCells.Count)
                        idx = 0;
                }
            }
            for (int i = hearts.Count; i < tile.TileData.Life; ++i)
            {
                int idx = Random.Next(validCells.Count);
                for (int j = 0; j < validCells.Count; ++j)
                {
                    var test = validCells[idx];
                    // Hearts and bullets avoid every cell already holding either kind, so no cell
                    // gets two supply tokens.
                    if (!hearts.Contains(test.Location) && !bullets.Contains(test.Location))
                    {
                        hearts.Add(test.Location);
                        break;
                    }

                    if (++idx >= validCells.Count)
                        idx = 0;
                }
            }
            for (int i = bullets.Count; i < tile.TileData.Bullets; ++i)
            {
                int idx = Random.Next(validCells.Count);
                for (int j = 0; j < validCells.Count; ++j)
                {
                    var test = validCells[idx];
                    if (!hearts.Contains(test.Location) && !bullets.Contains(test.Location))
                    {
                        bullets.Add(test.Location);
                        break;
                    }

                    if (++idx >= validCells.Count)
                        idx = 0;
                }
            }
        }

        #endregion

        /// <summary>
        /// Starts autonomous movement of the nearest zombie toward the player.
        /// </summary>
        public void QueueAutoMoveZombie()
        {
            // Arms the timer only when zombie moves remain and some zombie can move; the move
            // itself happens 150 ms later.
            if (CurrentPlayer.ZombiesLeftToMove > 0 && moveableZombies.Count > 0)
            {
                autoMoveZombieTimer.Reset();
            }
        }

        /// <summary>
        /// Picks and logs one zombie move per call, and the zombie with the lowest Score moves. In
        /// survival there is no focus player, so zombies head for any player. Otherwise the current
        /// player is the focus: zombies jump onto other players' cells, and heading toward the
        /// focus player costs a penalty.
        /// </summary>
        public bool AutoMoveZombie()
        {
            FindMoveableZombies();
            if (CurrentPlayer.ZombiesLeftToMove > 0 && moveableZombies.Count > 0)
            {
                Player focus = null;
                if (GameType != GameType.SurvivalHorror)
                {
                    focus = CurrentPlayer;
                }
                
                foreach (var zombie in moveableZombies)
                {
                    zombie.Score = 0;
                }

                foreach (var zombie in moveableZombies)
                {
                    Location newLoc = zombie.Token.Location;
                    int minDist = int.MaxValue;
                    var cell = zombie.Token.Cell;

                    // A zombie already on a cell with a player other than the focus keeps all its
                    // reachable locations and Score int.MaxValue, so it sorts last.
                    if (!cell.HasPlayer || (focus != null && cell.ContainsPlayer(focus)))
                    {
                        // A reachable cell holding a player other than the focus wins outright
                        // with score 0.
                        foreach (var loc in zombie.ReachableLocations)
                        {
                            var testCell = Map.GetCell(loc);
                            if (testCell.HasPlayer && (focus == null || !testCell.ContainsPlayer(focus)))
                            {
                                newLoc = loc;
                                minDist = 0;
                                break;
                            }
                        }

                        if (newLoc == zombie.Token.Location)
                        {
                            // Otherwise the zombie targets the player with the shortest path from
                            // it.
                            Player closest = null;
                            int closestDist = int.MaxValue;
                            foreach (var player in Players)
                            {
                                var dist = Map.GetShortestPath(zombie.Token.Location, player.Token.Location);
                                if (dist < closestDist)
                                {
                                    closest = player;
                                    closestDist = dist;
                                }
                            }

                            // min keeps the smallest path length seen so far across locations, and
                            // penalties add to it. It gains 10 when the target is the focus player
                            // and the location is no farther than the zombie's present distance,
                            // and 100 when the location is farther. A location is chosen whenever
                            // it brings min below the best so far.
                            var min = int.MaxValue;
                            foreach (var loc in zombie.ReachableLocations)
                            {
                                var testCell = Map.GetCell(loc);
                                var dist = Map.GetShortestPath(loc, closest.Token.Location);
                                min = Math.Min(dist, min);
                                // the zombie's preferred player is the one who's closest to it
                                if (focus != null && closest == focus && dist <= closestDist)
                                {
                                    min += AdvancingHordeCount;
                                }
                                else if (dist > closestDist)
                                {
                                    // if the zombie can't get to the closest player, discourage it from moving away
                                    // as long as the path goes in the correct direction
                                    min += 100;
                                }
                                if (min < minDist)
                                {
                                    minDist = min;
                                    newLoc = loc;
                                }
                            }
                        }

                        // The zombie's reachable list is cut down to its chosen location, which
                        // the logged ZombieMovementEvent uses.
                        zombie.ReachableLocations.Clear();
                        zombie.ReachableLocations.Add(newLoc);
                    }
                    zombie.Score = minDist;
                }

                moveableZombies.Sort(zombieScoreComparer);
                var moveZombie = moveableZombies[0];
                Log.Add(CurrentPlayer, new ZombieMovementEvent(moveZombie, moveZombie.ReachableLocations[0]));
                if (focusOnAutoMovedZombie)
                {
                    GameScreen.FocusOnToken(moveZombie.Token, ZoomMode.Default);
                    focusOnAutoMovedZombie = false;
                }
                return true;
            }
            else
            {
                // no zombie (left) to move, the survival horde's as well: the zombie movement ends
                OnZombieMovementEnded(EventArgs.Empty);
                CurrentPlayer.ExitPhase(Phase.ZombieMovement);
            }
            return false;
        }

        /// <summary>
        /// A skipped roll ends movement right away. Either way, listeners learn whether movement
        /// was skipped.
        /// </summary>
        public void EndMovementRoll(bool movementSkipped)
        {
            CurrentPlayer.ExitPhase(Phase.RollForMovement);
            if (movementSkipped)
                CurrentPlayer.EndMovement();
            OnMovementRollEnded(new MovementRollEndedEventArgs(movementSkipped));
        }

        /// <summary>
        /// Kills the specified player, taking stipulations of the current ruleset into account.
        /// </summary>
        /// <param name="player">The player to kill.</param>
        /// <remarks>
        /// This method will cancel all move phases for the player in question, 
        /// discard any cards they have in play, and move them to the Dying phase.
        /// </remarks>
        public void KillPlayer(Player player)
        {
            if (CurrentPlayer.IsSignedInGamer)
                XnaGame.Prefs.IncrementStat("player_deaths");
            // Movement is zeroed and the movement phase skipped before cards in play are discarded
            // and PlayerDied is raised.
            player.MovementRemaining = 0;
            player.SkipMovementPhase = true;
            player.EndMovement();
            player.DiscardCards(player.CardsInPlay, true);
            OnPlayerDied(new PlayerEventArgs(player));
            // In survival any player's death ends the match as a defeat for the current player.
            // Otherwise the player enters Dying, and a RespawnEvent is logged to follow.
            if (GameType == GameType.SurvivalHorror)
            {
                OnGameOver(new GameOverEventArgs(CurrentPlayer, GameOverCondition.Defeat));
            }
            else
            {
                player.InterjectPhase(Phase.Dying);
                Log.Add(player, new RespawnEvent(player));
            }
        }

        /// <summary>
        /// Kills the specified zombie (generally in combat, though that's not strictly required).
        /// </summary>
        /// <param name="zombie">The zombie to kill.</param>
        /// <param name="killer">The player that did the killing.</param>
        public void KillZombie(Zombie zombie, Player killer, bool delayedDeath)
        {
            // With delayedDeath the zombie stays on the map, dead, until something sets Remove,
            // which keeps ZombiesAreBusy true. Without it, the next RemoveZombies takes the zombie
            // off.
            zombie.Die(killer);
            zombie.Remove = !delayedDeath;
            if (CurrentPlayer is ComputerPlayer)
                AudioManager.PlayCue(AudioManager.SoundCue.UsePistol);
            killer.TallyKill();
        }

        /// <summary>
        /// Recomputes reachable locations for every living zombie and keeps only those with
        /// somewhere to go.
        /// </summary>
        private void FindMoveableZombies()
        {
            moveableZombies.Clear();
            foreach (var zombie in Zombies)
            {
                if (!zombie.IsDead)
                {
                    zombie.CalculateReachableLocations();
                    if (zombie.ReachableLocations.Count > 0)
                    {
                        moveableZombies.Add(zombie);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after zombies spawn or leave during zombie movement. If none can move, movement
        /// ends and both zombie phases are exited; otherwise the player gets the new list.
        /// </summary>
        private void RecalculateMoveableZombies()
        {
            FindMoveableZombies();
            if (moveableZombies.Count == 0)
            {
                OnZombieMovementEnded(EventArgs.Empty);
                CurrentPlayer.ExitPhase(Phase.RollForZombieMovement);
                CurrentPlayer.ExitPhase(Phase.ZombieMovement);
            }
            else
            {
                CurrentPlayer.MoveZombies(moveableZombies);
            }
        }

        private void PickUpTokens(Player player)
        {
            var cell = player.Token.Cell;
            bool collecting = false;

            // can only hold RuleSet.MaxLifeTokens life tokens so don't pick up life
            // tokens from the cell if we would lose all of the ones we're holding
            if (player.Hearts < RuleSet.MaxLifeTokens)
            {
                var heart = cell.GetToken<HeartToken>();
                if (heart != null)
                {
                    Map.RemoveToken(heart);
                    player.PickUpHeart();
                    if (player.IsSignedInGamer) XnaGame.Prefs.IncrementStat("collect_hearts");
                    collecting = true;
                    PlaySoundEvent("collect_heart", XnaGame.MapRenderer.GetProp(player).AudioEmitter, TimeSpan.Zero);
                }
            }

            // Bullets are picked up without any limit.
            var bullet = cell.GetToken<BulletToken>();
            if (bullet != null)
            {
                Map.RemoveToken(bullet);
                player.PickUpBullet();
                if (player.IsSignedInGamer) XnaGame.Prefs.IncrementStat("collect_bullets");
                collecting = true;
                PlaySoundEvent("collect_bullet", XnaGame.MapRenderer.GetProp(player).AudioEmitter, TimeSpan.Zero);
            }
            if (player.IsSignedInGamer)
            {
                if (collecting)
                {
                    // The hoarder achievement counts all hearts and bullets collected across games
                    // and is awarded from 50 onward.
                    if ((XnaGame.Prefs.GetStat("collect_hearts") + XnaGame.Prefs.GetStat("collect_bullets")) >= 50) 
                    {
                        XnaGame.AwardAchievement("night_of_the_hoarder");
                    }
                }
            }
        }
        #endregion
        #region Event Handling Methods
        /// <summary>
        /// Enters the phase, then starts its work; phases not listed here only become current. The
        /// save snapshot is refreshed on entering DrawEventCards, RollForMovement,
        /// RollForZombieMovement and EndTurn, and again after each turn change.
        /// </summary>
        private void HandlePlayerPhase(Phase phase)
        {
            CurrentPlayer.EnterPhase(phase);
            switch (phase)
            {
                default:
                    break;

                case Phase.DrawEventCards:
                    ZombiesSaveGame.UpdateSaveGame(ref SaveData, this);
                    break;

                case Phase.PlaceTile:
                    // The player chooses among the map's valid places for the top tile. The tile
                    // stays on the deck until a place or discard event draws it.
                    var tile = MapDeck.Peek();
                    if (tile == null)
                    {
                        CurrentPlayer.ExitPhase(Phase.PlaceTile);
                        break;
                    }

                    List<ValidTileLocation> locs = Map.GetValidTileLocations(tile);
                    CurrentPlayer.PlaceTile(tile, locs);
                    break;

                case Phase.CheckCombat:
                    var cell = CurrentPlayer.Token.Cell;
                    // An aggressive zombie on the player's cell queues ImpendingDoom ahead of the
                    // other phases, and CheckCombat always exits at once.
                    if (cell.HasAggressiveZombie)
                    {
                        CurrentPlayer.InsertPhase(Phase.ImpendingDoom);
                    }
                    CurrentPlayer.ExitPhase(Phase.CheckCombat);
                    break;

                case Phase.Combat:
                    var zombie = CurrentPlayer.Token.Cell.GetToken<ZombieToken>().Owner;
                    StartCombat(CurrentPlayer, zombie);
                    break;

                case Phase.RollForMovement:
                    ZombiesSaveGame.UpdateSaveGame(ref SaveData, this);
                    if (!CurrentPlayer.SkipMovementPhase)
                    {
                        StartMovement();
                    }
                    else
                    {
                        EndMovementRoll(true);
                    }
                    break;

                case Phase.RollForZombieMovement:
                    ZombiesSaveGame.UpdateSaveGame(ref SaveData, this);

                    // NoZombiesMove ends zombie movement at once. Survival moves a fixed horde of
                    // AdvancingHordeCount zombies with no roll, logging that count as the roll
                    // value. Classic play rolls through the player. RollForZombieMovement is
                    // exited in every case, leaving any inserted ZombieMovement phase to run next.
                    if (NoZombiesMove)
                    {
                        OnZombieMovementEnded(EventArgs.Empty);
                    }
                    else if (GameType == GameType.SurvivalHorror)
                    {
                        FindMoveableZombies();
                        Log.Add(CurrentPlayer, new ZombieMovementRollEvent(AdvancingHordeCount));
                        CurrentPlayer.InsertPhase(Phase.ZombieMovement);
                    }
                    else
                    {
                        StartZombieMovementRoll();
                    }
                    CurrentPlayer.ExitPhase(Phase.RollForZombieMovement);
                    break;

                case Phase.ZombieMovement:
                    // In survival, ZombieMovement needs no start step, because the horde is driven
                    // from the logged roll event.
                    if (GameType != GameType.SurvivalHorror)
                        StartZombieMovement();
                    break;

                case Phase.EndTurn:
                    ZombiesSaveGame.UpdateSaveGame(ref SaveData, this);
                    OnPlayerEndTurnStarted(new PlayerEventArgs(CurrentPlayer));
                    break;
            }
        }

        /// <summary>
        /// Runs the type's handler if one is registered, then the event's own Callback whether or
        /// not a handler was found.
        /// </summary>
        private void HandleGameEvent(GameEvent gameEvent)
        {
            Action<GameEvent> gameHandler;
            if (gameEventHandlers.TryGetValue(gameEvent.GetType(), out gameHandler))
            {
                gameHandler(gameEvent);
            }

            if (gameEvent.Callback != null)
                gameEvent.Callback();
        }

        private void PlacedTileEventHandler(GameEvent e)
        {
            var pte = e as PlacedTileEvent;
            OnTilePlaced(new TileEventArgs(pte.Tile));
        }

        private void PlacePopulatedTileEventHandler(GameEvent e)
        {
            var pte = e as PlacePopulatedTileEvent;

            // Draws the top tile, which is the one offered to the player in the PlaceTile phase.
            // The town square is never credited to a player.
            var tile = MapDeck.Draw();
            if (tile.Name != "town_square")
                tile.PlacedBy = CurrentPlayer;
            tile.TurnPlaced = TurnCount;

            Map.PlaceTile(tile, pte.Location, pte.Facing);
            foreach (var z in pte.Zombies)
            {
                var zombie = new Zombie(this, (Gender)z.Score, ZombieOrigin.Tile);
                Zombies.Add(zombie);
                Map.PlaceToken(zombie.Token, z);
            }
            foreach (var h in pte.Hearts)
            {
                Map.PlaceToken(new HeartToken(Map), h);
            }
            foreach (var b in pte.Bullets)
            {
                Map.PlaceToken(new BulletToken(Map), b);
            }

            OnTokensPlaced(new TileEventArgs(tile));

            CurrentPlayer.ExitPhase(Phase.PlaceTile);
        }

        private void DiscardTileEventHandler(GameEvent e)
        {
            var tile = MapDeck.Draw();
            // A discarded helipad is not lost: it is put back with RandomInsert over the range
            // from 1 to the deck count, as long as other tiles remain.
            if (tile.IsHelipad && MapDeck.Count > 0)
            {
                MapDeck.RandomInsert(tile.TileData, 1, MapDeck.Count);
            }
            CurrentPlayer.ExitPhase(Phase.PlaceTile);
        }

        private void DrawEventCardsEventHandler(GameEvent e)
        {
            var de = e as DrawEventCardsEvent;
            // Draws CardsNeeded cards. DrawEventCards stays current until an EndDrawCardEvent
            // exits it.
            for (int i = 0; i < de.CardsNeeded; ++i)
            {
                CurrentPlayer.AddCardToHand(EventDeck.Draw());
            }
            OnEventCardsDrawn(EventArgs.Empty);
        }

        private void EndDrawCardEventHandler(GameEvent e)
        {
            CurrentPlayer.ExitPhase(Phase.DrawEventCards);
        }

        private void MovementRollEventHandler(GameEvent e)
        {
            var mre = e as MovementRollEvent;
            // The movement modifier is applied while the roll phase is still current. Then
            // Movement is inserted and the player gets the points and starts moving.
            int movement = CurrentPlayer.GetModifiedMovementRoll(mre.Value);
            EndMovementRoll(false);
            OnMovementStarted(EventArgs.Empty);
            CurrentPlayer.InsertPhase(Phase.Movement);
            CurrentPlayer.SetMovement(movement);
            CurrentPlayer.Move();
        }

        private void PlayerMovementEventHandler(GameEvent e)
        {
            var pme = e as PlayerMovementEvent;
            var player = pme.Player;
            var newLoc = pme.Location;
            // Only the player's own steps cost movement; a respawn move to the town square costs
            // nothing.
            if (pme.Reason == PlayerMovementReason.Self)
                player.MovementRemaining--;
            player.Token.Location = newLoc;
            OnPlayerMoved(new PlayerEventArgs(player));
            GameScreen.FocusOnToken(player.Token, pme.Reason == PlayerMovementReason.Death);
            // On a cell with an aggressive zombie, only the current player reacts: a respawn lands
            // in ImpendingDoom and a normal step goes straight to Combat. Tokens are collected
            // only on cells without such a zombie.
            if (player.Token.Cell.HasAggressiveZombie)
            {
                if (player.IsCurrentPlayer)
                {
                    if (pme.Reason == PlayerMovementReason.Death)
                        player.InterjectPhase(Phase.ImpendingDoom);
                    else
                        player.InterjectPhase(Phase.Combat);
                }
            }
            else
            {
                PickUpTokens(player);
            }
            // Movement continues step by step while points remain, and a self move that reaches
            // zero ends movement.
            if (player.MovementRemaining > 0)
            {
                player.CalculateReachableLocations();
                player.Move();    
            }
            else
            {
                if (pme.Reason == PlayerMovementReason.Self)
                    player.EndMovement();
            }
        }

        private void EndMovementEventHandler(GameEvent e)
        {
            // Both movement phases are exited, since either may still be queued.
            CurrentPlayer.ExitPhase(Phase.RollForMovement);
            CurrentPlayer.ExitPhase(Phase.Movement);
            CurrentPlayer.MovementRemaining = 0;
            OnMovementEnded(EventArgs.Empty);

            if (!IsGameOver)
            {
                var cell = CurrentPlayer.Token.Cell;
                // Ending movement on the helipad's center cell with no aggressive zombie there
                // wins the match.
                if (cell.Tile.IsHelipad && cell.IsCenterCell && !cell.HasAggressiveZombie)
                {
                    OnGameOver(new GameOverEventArgs(CurrentPlayer, GameOverCondition.Helipad));
                }
            }
        }

        private void ZombieMovementRollEventHandler(GameEvent e)
        {
            var zmre = e as ZombieMovementRollEvent;
            // Sets how many zombie moves remain. Survival starts the automatic moves at once, and
            // classic play hands the moveable zombies to the player.
            CurrentPlayer.ZombiesLeftToMove = zmre.Value;

            if (GameType == GameType.SurvivalHorror)
            {
                AutoMoveZombie();
            }
            else
            {
                CurrentPlayer.MoveZombies(moveableZombies);
            }
        }

        private void ZombieMovementEventHandler(GameEvent e)
        {
            var zme = e as ZombieMovementEvent;
            var zombie = zme.Zombie;

            // Each logged move uses up one zombie move, and movement ends when none are left or no
            // zombie can move. Otherwise survival waits 150 ms for the next automatic move, and
            // classic play asks the player again.
            zombie.WasMoved = true;
            zombie.Token.Location = zme.Location;
            CurrentPlayer.ZombiesLeftToMove--;

            FindMoveableZombies();
            if (CurrentPlayer.ZombiesLeftToMove <= 0 || moveableZombies.Count <= 0)
            {
                OnZombieMovementEnded(EventArgs.Empty);
                CurrentPlayer.ExitPhase(Phase.ZombieMovement);
            }
            else
            {
                if (GameType == GameType.SurvivalHorror)
                {
                    autoMoveZombieTimer.Reset();
                }
                else
                {
                    CurrentPlayer.MoveZombies(moveableZombies);
                }
            }
        }

        private void CombatResolvedEventHandler(GameEvent e)
        {
            var cre = e as CombatResolvedEvent;
            var player = cre.Player;
            var zombie = cre.Zombie;

            // After combat, a player with no hearts dies, and a player who has left the zombie's
            // cell stops here. Otherwise tokens on the cell are collected. A zombie still alive is
            // then killed at once, unless AlternateFoodSource is on, and standing on the helipad
            // center with no zombie left wins.
            EndCombat(player, zombie);

            if (player.Hearts <= 0)
            {
                KillPlayer(player);
                return;
            }

            if (player.Token.Location != zombie.Token.Location)
            {
                return;
            }

            PickUpTokens(player);

            if (zombie.IsDead)
                return;

            if (AlternateFoodSource)
                return;

            KillZombie(zombie, player, false);

            // check for helipad too
            var cell = player.Token.Cell;
            if (cell.Tile.IsHelipad && cell.IsCenterCell && !cell.HasZombie)
            {
                OnGameOver(new GameOverEventArgs(player, GameOverCondition.Helipad));
            }
        }

        private void RespawnEventHandler(GameEvent e)
        {
            var re = e as RespawnEvent;
            var player = re.Player;
            // A respawn restores starting hearts and bullets and halves trophies with integer
            // division, so 5 becomes 2, before logging a Death move to the town square.
            player.Hearts = RuleSet.StartingHeartTokens;
            player.Bullets = RuleSet.StartingBulletTokens;
            player.Trophies /= 2;
            player.Respawn();
            
            Log.Add(player, new PlayerMovementEvent(player, Location.TownSquare, PlayerMovementReason.Death));
        }

        private void EndTurnEventHandler(GameEvent e)
        {
            // Counts the turn, passes play to the next player, refreshes the save for that player
            // and queues their BeginTurn. A full garbage collection runs once per turn.
            EndTurn();
            CurrentPlayer = CurrentPlayer.GetNextPlayer();
            ZombiesSaveGame.UpdateSaveGame(ref SaveData, this);
            CurrentPlayer.AddPhase(Phase.BeginTurn);
            GC.Collect();
        }

        private void SpawnZombieEventHandler(GameEvent e)
        {
            var sze = e as SpawnZombieEvent;
            // Zombies from event cards are always male. If one appears during zombie movement, it
            // can be moved in that same movement.
            var zombie = new Zombie(this, Gender.Male, ZombieOrigin.EventCard);
            Zombies.Add(zombie);
            Map.PlaceToken(zombie.Token, sze.Location);

            if (CurrentPlayer.CurrentPhase == Phase.RollForZombieMovement
                || CurrentPlayer.CurrentPhase == Phase.ZombieMovement)
            {
                RecalculateMoveableZombies();
            }
        }

        private void MoveZombieEventHandler(GameEvent e)
        {
            var mze = e as MoveZombieEvent;
            mze.Zombie.Token.Location = mze.Location;
        }

        private void MessageEventHandler(GameEvent e)
        {
            // Messages are only built and sent when a listener is subscribed.
            var handler = MessageReceived;
            if (handler != null)
            {
                var me = e as MessageEvent;
                handler(this, new MessageEventArgs(me.Text, me.Importance));
            }
        }

        private void PlayedCardEventHandler(GameEvent e)
        {
            var pce = e as PlayedCardEvent;
            var card = pce.Card;
            var player = pce.Player;
            var target = pce.Target;
            // The card's effect runs first, then the log message, then the game, the player and
            // the target are notified, in that order.
            card.PlayFromHand(player, target, pce.TargetCard);
            if (target != null)
            {
                Log.Add(player, new MessageEvent(
                    String.Format(XnaGame.Text["played_card_target"], player.Name, card.Title, target.Name, card.Description)));
            }
            else
            {
                Log.Add(player, new MessageEvent(
                    String.Format(XnaGame.Text["played_card"], player.Name, card.Title, card.Description)));
            }
            AudioManager.PlayCue(AudioManager.SoundCue.PlayCard);
            var pcea = new PlayedCardEventArgs(player, target, card);
            OnCardPlayed(pcea);
            player.OnCardPlayed(pcea);
            if (target != null)
                target.OnCardPlayedOn(pcea);
        }

        private void ActivatedCardEventHandler(GameEvent e)
        {
            var ace = e as ActivatedCardEvent;
            var aceEventArgs = new ActivatedCardEventArgs(ace.Player, ace.Target, ace.Card);
            // The player's hook runs before the card's table effect here, the reverse of the order
            // for played cards.
            ace.Player.OnCardActivated(aceEventArgs);
            ace.Card.PlayFromTable(ace.Player, ace.Target);
            Log.Add(ace.Player, new MessageEvent(string.Format(XnaGame.Text["activated_card"], ace.Player.Name, ace.Card.Title, ace.Card.Description)));
            AudioManager.PlayCue(AudioManager.SoundCue.UseCard);
            OnCardActivated(aceEventArgs);

            // The all_the_marbles card ends zombie movement outright when activated during a
            // zombie phase.
            if (ace.Card.Key == "all_the_marbles")
            {
                if (CurrentPlayer.CurrentPhase == Phase.RollForZombieMovement
                    || CurrentPlayer.CurrentPhase == Phase.ZombieMovement)
                {
                    OnZombieMovementEnded(EventArgs.Empty);
                    CurrentPlayer.ExitPhase(Phase.RollForZombieMovement);
                    CurrentPlayer.ExitPhase(Phase.ZombieMovement);
                }
            }
        }
        #endregion
        #endregion
        #region Internal Classes
        private class ZombieScoreComparer : IComparer<Zombie>
        {
            /// <summary>
            /// Sorts ascending by Score, so the zombie with the lowest score comes first.
            /// </summary>
            public int Compare(Zombie x, Zombie y)
            {
                return Math.Sign(x.Score - y.Score);
            }
        }
        #endregion
    }
}
