/*
 * Holds one participant's game state and turn logic: resources, hand and cards in play, dice
 * modifiers, movement targets and a queue of pending phases. Concrete subclasses are chosen in
 * CreatePlayer and supply the decisions left abstract here. Turn control runs through BeginTurn or
 * ResumeTurn, which run card upkeep, and later EndTurn, which discards flagged cards. Phases are
 * taken from the front of pendingPhases by GetNextPhase and closed by ExitPhase. Combat and
 * movement rebuild the one shared Modifiers list from CardsInPlay and reduce it to CombatModifier
 * or MovementModifier and MovementMultiplier. Each state change is announced through events backed
 * by private delegate fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belvefen.Zombies.Views;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Belvefen.Zombies.Game.Events;
using Belvefen.Zombies.Tutorial;

namespace Belvefen.Zombies.Game
{
    /// <summary>
    /// Subclasses supply every choice that needs input: placing tiles, moving, zombie movement,
    /// zombie placement and picking a building.
    /// </summary>
    abstract class Player
    {
        public abstract void PlaceTile(MapTile tile, List<ValidTileLocation> validLocations);
        public abstract void Move();
        public abstract void StartRollForZombieMovement();
        public abstract void MoveZombies(List<Zombie> zombies);
        public abstract void PlaceZombies(int numZombies, List<Location> validLocations);
        public abstract void PickBuilding(EventCard card, List<MapTile> validTiles, BuildingSelectedEvent buildingSelectedEvent);
        /// <summary>
        /// The four ways a combat can end for the player; UseNothing, UseBullets and UseHeart below
        /// raise the FlawlessVictory, UsedBullets and UsedHeart events.
        /// </summary>
        public enum CombatDecision { FlawlessVictory, UseBullet, UseHeart, AcceptLongPainfulDeath }

        /// <summary>
        /// Queue of phases still to run, with its front at index 0: AddPhase appends, while
        /// InsertPhase and InterjectPhase put a phase at the front. Both constructors replace this
        /// initial list.
        /// </summary>
        public List<Phase> pendingPhases = new List<Phase>();

        public bool IsWinner { get; set; }
        /// <summary>
        /// Reference comparison against the game's current player, so a copy made with the copy
        /// constructor never counts as current.
        /// </summary>
        public bool IsCurrentPlayer { get { return Game.CurrentPlayer == this; } }
        public bool TutorialTipsEnabled { set; get; }
        public bool CardTipsEnabled { set; get; }
        /// <summary>
        /// Static, so every player shares these two views.
        /// </summary>
        public static PlaceTileView PlaceTileView { get; set; }
        public static PlaceTokensView PlaceTokensView { get; set; }
        /// <summary>
        /// EndTurn resets this to 0 when it discards a hand card and adds 1 when it doesn't; a
        /// skipped turn leaves it unchanged.
        /// </summary>
        public int TurnsSinceLastDiscard { get; set; }
        public List<TutorialTip> CompletedTips = new List<TutorialTip>();

        #region Events
        /// <summary>
        /// Each event below stores its subscribers in a private delegate field, and the matching
        /// On* method invokes that field.
        /// </summary>
        private PhaseEventHandler _phaseEnteredHandler;
        public event PhaseEventHandler PhaseEntered { add { _phaseEnteredHandler += value; } remove { _phaseEnteredHandler -= value; } }
        private PhaseEventHandler _phaseExitedHandler;
        public event PhaseEventHandler PhaseExited { add { _phaseExitedHandler += value; } remove { _phaseExitedHandler -= value; } }
        private PlayerEventHandler _turnStartedHandler;
        public event PlayerEventHandler TurnStarted { add { _turnStartedHandler += value; } remove { _turnStartedHandler -= value; } }
        private PlayerEventHandler _turnEndedHandler;
        public event PlayerEventHandler TurnEnded { add { _turnEndedHandler += value; } remove { _turnEndedHandler -= value; } }
        private EventHandler _usedBulletsHandler;
        public event EventHandler UsedBullets { add { _usedBulletsHandler += value; } remove { _usedBulletsHandler -= value; } }
        private EventHandler _useHeartHandler;
        public event EventHandler UsedHeart { add { _useHeartHandler += value; } remove { _useHeartHandler -= value; } }
        private EventHandler _flawlessVictoryHandler;
        public event EventHandler FlawlessVictory { add { _flawlessVictoryHandler += value; } remove { _flawlessVictoryHandler -= value; } }
        private EventHandler _diedHandler;
        public event EventHandler Died { add { _diedHandler += value; } remove { _diedHandler -= value; } }
        private EventHandler _respawnedHandler;
        public event EventHandler Respawned { add { _respawnedHandler += value; } remove { _respawnedHandler -= value; } }
        private CombatEventHandler _combatStartedHandler;
        public event CombatEventHandler CombatStarted { add { _combatStartedHandler += value; } remove { _combatStartedHandler -= value; } }
        private CombatEventHandler _combatEndedHandler;
        public event CombatEventHandler CombatEnded { add { _combatEndedHandler += value; } remove { _combatEndedHandler -= value; } }
        private PlayedCardEventHandler _cardPlayedHandler;
        public event PlayedCardEventHandler CardPlayed { add { _cardPlayedHandler += value; } remove { _cardPlayedHandler -= value; } }
        private ActivatedCardEventHandler _cardActivatedHandler;
        public event ActivatedCardEventHandler CardActivated { add { _cardActivatedHandler += value; } remove { _cardActivatedHandler -= value; } }
        private PlayedCardEventHandler _cardPlayedOnHandler;
        public event PlayedCardEventHandler CardPlayedOn { add { _cardPlayedOnHandler += value; } remove { _cardPlayedOnHandler -= value; } }
        #endregion

        #region Initialize

        /// <summary>
        /// Brain.Human yields a HumanPlayer and any other brain a ComputerPlayer. The tip flags are
        /// then taken from playerData, replacing the constructor's default of true. TurnOrder is
        /// set only here, and GetNextPlayer and the upkeep loops depend on it.
        /// </summary>
        public static Player CreatePlayer(PlayerData playerData, ZombiesGame game, int turnOrder)
        {
            Player player;
            if (playerData.Brain == Brain.Human)
            {
                player = new HumanPlayer(game, playerData);
            }
            else
            {
                player = new ComputerPlayer(game, playerData);
            }
            player.CardTipsEnabled = playerData.CardTipsEnabled;
            player.TutorialTipsEnabled = playerData.TutorialTipsEnabled;
            player.IsSignedInGamer = playerData.IsSignedInGamer;
            player.TurnOrder = turnOrder;
            return player;
        }

        /// <summary>
        /// Hand is created with a capacity of MaxHandSize. Every collection starts empty, and the
        /// resource counters start at zero.
        /// </summary>
        protected Player(ZombiesGame game, PlayerData playerData)
        {
            Game = game;
            Map = game.Map;
            Name = playerData.Name;
            Color = playerData.Color;
            Icon = playerData.Icon;
            Token = new PlayerToken(this, playerData.PlayerTokenColor);
            Hand = new List<EventCard>(Game.RuleSet.MaxHandSize);
            CardsInPlay = new List<EventCard>();
            ReachableLocations = new List<Location>();
            SelectableLocations = new List<Location>();
            pendingPhases = new List<Phase>();
            Modifiers = new List<DiceModifier>();
            ScoreModifiers = new List<ScoreModifier>();
            IsSignedInGamer = playerData.IsSignedInGamer;
            CardTipsEnabled = true;
            TutorialTipsEnabled = true;
            NewTiles = new List<MapTile>();
        }

        /// <summary>
        /// Game and the same PlayerToken instance are shared with the source player, but hand,
        /// cards in play, modifiers and new tiles start empty. TurnOrder, the counters and
        /// TutorialTipsEnabled keep their type defaults, because nothing here copies them.
        /// </summary>
        protected Player(Player player)
        {
            Game = player.Game;
            Map = Game.Map;
            Name = player.Name;
            Color = player.Color;
            Icon = player.Icon;
            Token = player.Token;
            Hand = new List<EventCard>(Game.RuleSet.MaxHandSize);
            CardsInPlay = new List<EventCard>();
            ReachableLocations = new List<Location>();
            SelectableLocations = new List<Location>();
            pendingPhases = new List<Phase>();
            Modifiers = new List<DiceModifier>();
            ScoreModifiers = new List<ScoreModifier>();
            IsSignedInGamer = player.IsSignedInGamer;
            CardTipsEnabled = player.CardTipsEnabled;
            NewTiles = new List<MapTile>();
        }

        /// <summary>
        /// Empty hook for subclasses.
        /// </summary>
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// Called every frame. ImpendingDoom ends by itself once the token's cell no longer holds
        /// an aggressive zombie.
        /// </summary>
        public virtual void Update(GameTime gameTime)
        {
            if (CurrentPhase == Phase.ImpendingDoom && !Token.Cell.HasAggressiveZombie)
            {
                ExitPhase(Phase.ImpendingDoom);
            }

            //Update the cards in play
            for (int i = CardsInPlay.Count - 1; i >= 0; i--)
            {
                // Runs from the last index down, so a removal at or after the current index leaves
                // the entries still to visit in place.
                CardsInPlay[i].Update(gameTime);
            }
        }

        public Color Color { get; protected set; }
        public int TurnOrder { get; protected set; }
        public string Name { get; protected set; }
        public Texture2D Icon { get; protected set; }
        public PlayerToken Token { get; protected set; }
        /// <summary>
        /// Final adjustments come from ScoreModifiers.
        /// </summary>
        public int Score { get; set; }
        public List<ScoreModifier> ScoreModifiers { get; protected set; }

        /// <summary>
        /// Resource counts. UseBullets and UseHeart subtract from them without a lower bound.
        /// </summary>
        public int Bullets { get; set; }
        public int Hearts { get; set; }
        /// <summary>
        /// TallyKill raises both Trophies and TotalKills by one; ZombiesKilled counts the same
        /// kills per turn.
        /// </summary>
        public int Trophies { get; set; }
        public int TotalKills { get; set; }
        public int Deaths { get; set; }
        /// <summary>
        /// StartCombat clears this flag; this class never sets it.
        /// </summary>
        public bool WasOverkill { get; set; }
        public bool HasPlayedEventCard { get; set; }

        public ZombiesGame Game { get; protected set; }
        public Map Map { get; protected set; }
        #endregion

        #region TurnManagement

        /// <summary>
        /// Clears the per-turn counters and flags, then runs Upkeep on other players' Global cards
        /// and on every card of this player. Other players are recognised by a different TurnOrder;
        /// with orders 0, 1 and 2, turn 1 runs upkeep on the global cards of players 0 and 2.
        /// BeginTurn is exited before TurnStarted is raised, so handlers see the phase already
        /// closed.
        /// </summary>
        public virtual void BeginTurn()
        {
            ZombiesKilled = 0;
            TokensCollected = 0;
            HeartsUsed = 0;
            BulletsUsed = 0;

            MovementMultiplier = 1f;

            HasPlayedEventCard = false;

            SkipMovementPhase = false;
            SkipTurn = false;
            //Take cards off of timers
            foreach (Player player in Game.Players)
            {
                if (player.TurnOrder != TurnOrder)
                {
                    foreach(EventCard card in player.CardsInPlay)
                    {
                        if (card.Global)
                        {
                            card.Upkeep();
                        }
                    }
                }
            }

            foreach (EventCard card in CardsInPlay)
            {
                card.Upkeep();
            }
            
            ExitPhase(Phase.BeginTurn);

            OnTurnStarted(new PlayerEventArgs(this));
        }

        /// <summary>
        /// Runs the same upkeep as BeginTurn but leaves the per-turn counters, MovementMultiplier
        /// and skip flags as they were.
        /// </summary>
        public virtual void ResumeTurn()
        {
            foreach (Player player in Game.Players)
            {
                if (player.TurnOrder != TurnOrder)
                {
                    foreach (EventCard card in player.CardsInPlay)
                    {
                        if (card.Global)
                        {
                            card.Upkeep();
                        }
                    }
                }
            }

            foreach (EventCard card in CardsInPlay)
            {
                card.Upkeep();
            }

            ExitPhase(Phase.ResumeTurn);

            OnTurnStarted(new PlayerEventArgs(this));
        }

        /// <summary>
        /// Discards at most one hand card per turn: the first one flagged Discard, and only when
        /// the turn wasn't skipped. Discarded keeps that card, still readable by TurnEnded
        /// handlers, until the next EndTurn clears it.
        /// </summary>
        public virtual void EndTurn()
        {
            IsClaustrophobic = false;
            Discarded = null;
            if (!SkipTurn)
            {
                // Discard a card...if needed
                if (NextDiscard != null)
                {
                    Discarded = NextDiscard;
                    TurnsSinceLastDiscard = 0;
                    Discarded.HasBeenDiscarded();
                    Game.EventDeck.Discard(Discarded);
                    Hand.Remove(Discarded);
                }
                else
                {
                    TurnsSinceLastDiscard += 1;
                }
            }

            // Every card in play gets Cleanup first. DiscardCards then removes only those whose
            // Discard flag is set afterwards.
            for (int i = CardsInPlay.Count - 1; i >= 0; i--)
            {
                CardsInPlay[i].Cleanup();
            }
            DiscardCards(CardsInPlay);

            ExitPhase(Phase.EndTurn);

            OnTurnEnded(new PlayerEventArgs(this));
        }

        /// <summary>
        /// Looks for the player whose TurnOrder is one higher and falls back to Players[0] when
        /// there is none. With orders 0 to 3, player 3 gets Players[0], which is the first entry in
        /// the list and not necessarily order 0. If two players share the next order, the later one
        /// wins.
        /// </summary>
        public virtual Player GetNextPlayer()
        {
            Player next = Game.Players[0];

            foreach (Player player in Game.Players)
            {
                if (player.TurnOrder == TurnOrder + 1)
                {
                    next = player;
                }
            }
            return next;
        }

        #endregion

        #region Combat

        public virtual int RollDie()
        {
            // Next(6) yields 0 to 5, so the roll is 1 to 6. It is also counted on the game.
            LastDieRoll = (Game.DiceRandom.Next(6) + 1);
            Game.DiceRolled++;
            return LastDieRoll;
        }

        /// <summary>
        /// Linear search by key through whichever modifier set was built last, whether for combat
        /// or for movement.
        /// </summary>
        public bool ContainsModifier(string key)
        {
            foreach (DiceModifier modifier in Modifiers)
            {
                if (modifier.Key == key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resets the per-combat counters. Modifiers is then rebuilt from the combat modifier of
        /// each card in play, skipping zero values. Cards giving +1, -2 and 0 leave two entries and
        /// a CombatModifier of -1.
        /// </summary>
        public virtual void StartCombat(Zombie zombie)
        {
            WasOverkill = false;
            HeartsUsed = 0;
            BulletsUsed = 0;
            Modifiers.Clear();
            for (int i = CardsInPlay.Count - 1; i >= 0; i--)
            {
                EventCard card = CardsInPlay[i];
                DiceModifier modifier = card.GetCombatModifier();
                if (modifier.Modifier != 0)
                {
                    Modifiers.Add(modifier);
                }
            }
            CalculateCombatModifier();

            OnCombatStarted(new CombatEventArgs(this, zombie));
        }

        public virtual void EndCombat(Zombie zombie)
        {
            // Each call either closes the phase if it is current or drops it from the queue, so
            // both phases end whichever state they were in.
            ExitPhase(Phase.ImpendingDoom);
            ExitPhase(Phase.Combat);

            if (HeartsUsed > 0)
            {
                // The message takes a localized format string with the player's name and the count
                // for this combat.
                Game.Log.Add(this, new MessageEvent(String.Format(XnaGame.Text["use_heart"], Name, HeartsUsed), 1));
            }
            if (BulletsUsed > 0)
            {
                Game.Log.Add(this, new MessageEvent(String.Format(XnaGame.Text["use_bullet"], Name, BulletsUsed), 1));
            }

            OnCombatEnded(new CombatEventArgs(this, zombie));
            // Cleared only after the CombatEnded handlers have run, so they still see the combat
            // as resolving.
            IsResolvingCombat = false;
        }

        public virtual void TallyKill()
        {
            Trophies += 1;
            TotalKills += 1;
            ZombiesKilled += 1;
        }

        /// <summary>
        /// Adds up only the additive parts; combat ignores Multiplier.
        /// </summary>
        public void CalculateCombatModifier()
        {
            CombatModifier = 0;
            foreach (DiceModifier modifier in Modifiers)
            {
                CombatModifier += modifier.Modifier;
            }
        }

        /// <summary>
        /// Not clamped: a roll of 4 with CombatModifier -1 gives 3, and a roll of 1 with -2 gives
        /// -1.
        /// </summary>
        public int GetModifiedCombatRoll(int unmodifiedRoll)
        {
            return CombatModifier + unmodifiedRoll;
        }
        #endregion

        #region Actions
        /// <summary>
        /// Sets Hearts to zero whatever its value. Bullets and cards are not touched here.
        /// </summary>
        public virtual void Die()
        {
            Hearts = 0;
            Deaths += 1;
            OnDied(EventArgs.Empty);
        }

        /// <summary>
        /// Closes the Dying phase, whether it is current or queued, before announcing the respawn.
        /// </summary>
        public virtual void Respawn()
        {
            ExitPhase(Phase.Dying);
            OnRespawned(EventArgs.Empty);
        }

        /// <summary>
        /// BulletsUsed accumulates across calls until the next StartCombat or BeginTurn, and
        /// EndCombat logs it.
        /// </summary>
        public void UseBullets(int count)
        {
            Bullets -= count;
            BulletsUsed += count;
            OnUsedBullets(EventArgs.Empty);
        }

        /// <summary>
        /// After the heart is spent, combat modifiers are rebuilt from the cards in play and summed
        /// again, exactly as in StartCombat.
        /// </summary>
        public void UseHeart()
        {
            Hearts -= 1;
            HeartsUsed += 1;
            Modifiers.Clear();
            for (int i = CardsInPlay.Count - 1; i >= 0; i--)
            {
                EventCard card = CardsInPlay[i];
                DiceModifier modifier = card.GetCombatModifier();
                if (modifier.Modifier != 0)
                {
                    Modifiers.Add(modifier);
                }
            }
            CalculateCombatModifier();
            OnUsedHeart(EventArgs.Empty);
        }

        /// <summary>
        /// Changes no state and only raises FlawlessVictory.
        /// </summary>
        public void UseNothing()
        {
            OnFlawlessVictory(EventArgs.Empty);
        }

        /// <summary>
        /// These raisers test the field for null and invoke it directly.
        /// </summary>
        protected virtual void OnUsedBullets(EventArgs e)
        {
            if (_usedBulletsHandler != null)
            {
                _usedBulletsHandler(this, e);
            }
        }

        protected virtual void OnUsedHeart(EventArgs e)
        {
            if (_useHeartHandler != null)
            {
                _useHeartHandler(this, e);
            }
        }

        protected virtual void OnFlawlessVictory(EventArgs e)
        {
            if (_flawlessVictoryHandler != null)
            {
                _flawlessVictoryHandler(this, e);
            }
        }

        protected virtual void OnDied(EventArgs e)
        {
            if (_diedHandler != null)
            {
                _diedHandler(this, e);
            }
        }

        protected virtual void OnRespawned(EventArgs e)
        {
            if (_respawnedHandler != null)
            {
                _respawnedHandler(this, e);
            }
        }

        /// <summary>
        /// These raisers copy the delegate to a local first, so the null test and the call use the
        /// same instance.
        /// </summary>
        protected virtual void OnCombatStarted(CombatEventArgs e)
        {
            CombatEventHandler handler = _combatStartedHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnCombatEnded(CombatEventArgs e)
        {
            CombatEventHandler handler = _combatEndedHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Public, unlike the other raisers, so card code outside the Player hierarchy can raise
        /// the card events for this player.
        /// </summary>
        public virtual void OnCardPlayed(PlayedCardEventArgs e)
        {
            PlayedCardEventHandler handler = _cardPlayedHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public virtual void OnCardActivated(ActivatedCardEventArgs e)
        {
            ActivatedCardEventHandler handler = _cardActivatedHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public virtual void OnCardPlayedOn(PlayedCardEventArgs e)
        {
            PlayedCardEventHandler handler = _cardPlayedOnHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnPhaseEntered(PhaseEventArgs e)
        {
            PhaseEventHandler handler = _phaseEnteredHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnPhaseExited(PhaseEventArgs e)
        {
            PhaseEventHandler handler = _phaseExitedHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnTurnStarted(PlayerEventArgs e)
        {
            PlayerEventHandler handler = _turnStartedHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnTurnEnded(PlayerEventArgs e)
        {
            PlayerEventHandler handler = _turnEndedHandler;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        #region Movement
        /// <summary>
        /// Rebuilds Modifiers from movement modifiers and keeps any that either add something or
        /// multiply by a value other than 1.
        /// </summary>
        public virtual void StartRollForMovement()
        {
            Modifiers.Clear();
            for (int i = CardsInPlay.Count - 1; i >= 0; i--)
            {
                EventCard card = CardsInPlay[i];
                DiceModifier modifier = card.GetMovementModifier();
                if (modifier.Modifier != 0 || modifier.Multiplier != 1)
                {
                    Modifiers.Add(modifier);
                }
            }
            CalculateMovementModifier();
        }

        /// <summary>
        /// Sums the additive parts and multiplies the multipliers. Modifiers of (+1, x2) and (0,
        /// x0.5) give MovementModifier 1 and MovementMultiplier 1.
        /// </summary>
        public void CalculateMovementModifier()
        {
            MovementMultiplier = 1f;
            MovementModifier = 0;
            foreach (DiceModifier modifier in Modifiers)
            {
                MovementModifier += modifier.Modifier;
                MovementMultiplier *= modifier.Multiplier;
            }
        }

        public int GetModifiedMovementRoll(int unmodifiedRoll)
        {
            // The multiplied roll is truncated and floored at 1 before the modifier is added. A
            // roll of 5 at x0.5 with +1 gives (int)2.5 = 2, then 2 + 1 = 3. A roll of 1 at x0.5
            // gives 0, raised to 1. A negative modifier can still push the result below 1.
            return Math.Max((int)(unmodifiedRoll * MovementMultiplier), 1) + MovementModifier;
        }

        public virtual void SetMovement(int value)
        {
            MovementRemaining = value;
        }

        /// <summary>
        /// ReachableLocations holds every cell within MovementRemaining, and SelectableLocations
        /// holds the ones the player may actually choose. With zero movement both lists stay empty,
        /// and the claustrophobic branch also ends with an empty selection.
        /// </summary>
        public void CalculateReachableLocations()
        {
            ReachableLocations.Clear();
            SelectableLocations.Clear();
            if (MovementRemaining > 0)
            {
                Map.GetReachableCells(MovementRules.Human, Token.Location, MovementRemaining, ReachableLocations);
            }

            SelectableLocations.AddRange(ReachableLocations);

            // When claustrophobic, the exterior reachable cells are the only choices if there are
            // any. Otherwise the choices are the reachable cells closest to an exterior cell of
            // the token's current tile.
            if (IsClaustrophobic)
            {
                bool anyExterior = false;
                for(int i=0;i<ReachableLocations.Count;i++)
                {
                    if (!Map.GetCell(ReachableLocations[i]).IsInterior)
                    {
                        anyExterior = true;
                        break;
                    }
                }
                if (anyExterior)
                {
                    for (int i = SelectableLocations.Count - 1; i >= 0; i--)
                    {
                        if (Map.GetCell(SelectableLocations[i]).IsInterior)
                        {
                            SelectableLocations.RemoveAt(i);
                        }
                    }
                }
                else
                {
                    List<Cell> backToSafety = new List<Cell>();
                    // Scans the current tile's 3x3 grid for exterior cells.
                    for (int x = 0; x < 3; x++)
                    {
                        for (int y = 0; y < 3; y++)
                        {
                            if (Token.Tile.Cells[x][y].IsExterior)
                            {
                                backToSafety.Add(Token.Tile.Cells[x][y]);
                            }
                        }
                    }

                    List<Location> validCells = new List<Location>();
                    int minDistance = int.MaxValue;

                    // Keeps every reachable cell that ties for the shortest path. Distances 4, 2,
                    // 2, 3 keep the two cells at 2. If the tile has no exterior cell, every
                    // distance stays int.MaxValue, equals the starting minimum, and all reachable
                    // cells are kept.
                    for (int i = 0; i < ReachableLocations.Count; i++)
                    {
                        int minBasicDistance = int.MaxValue;
                        foreach (Cell cell in backToSafety)
                        {
                            minBasicDistance = Math.Min(Map.GetCellPathLength(ReachableLocations[i], cell.Location), minBasicDistance);
                        }
                        
                        if (minBasicDistance == minDistance)
                        {
                            validCells.Add(ReachableLocations[i]);
                        }
                        else if (minBasicDistance < minDistance)
                        {
                            minDistance = minBasicDistance;
                            validCells.Clear();
                            validCells.Add(ReachableLocations[i]);
                        }
                    }
                    SelectableLocations.Clear();
                    SelectableLocations.AddRange(validCells);
                }
            }
        }

        /// <summary>
        /// Both movement phases are closed before the log entry is added.
        /// </summary>
        public virtual void EndMovement()
        {
            ExitPhase(Phase.RollForMovement);
            ExitPhase(Phase.Movement);
            Game.Log.Add(this, new EndMovementEvent());
        }
        #endregion

        #region Event Cards / Tokens

        /// <summary>
        /// Pickups also count toward TokensCollected, which BeginTurn resets.
        /// </summary>
        public virtual void PickUpHeart()
        {
            Hearts += 1;
            TokensCollected += 1;
        }

        public virtual void PickUpBullet()
        {
            Bullets += 1;
            TokensCollected += 1;
        }

        /// <summary>
        /// Matches by key but ignores cards already flagged Discard.
        /// </summary>
        public bool HasCardInPlay(string name)
        {
            foreach (EventCard card in CardsInPlay)
            {
                if (!card.Discard && card.Key == name)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Matches by key and requires WasActivated; the Discard flag is not checked here.
        /// </summary>
        public bool HasCardInUse(string name)
        {
            foreach (EventCard card in CardsInPlay)
            {
                if (card.Key == name && card.WasActivated)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the owner and appends the card without checking MaxHandSize.
        /// </summary>
        public virtual void AddCardToHand(EventCard card)
        {
            card.Owner = this;
            Hand.Add(card);
        }

        public void DiscardCards(IList<EventCard> cards)
        {
            DiscardCards(cards, false);
        }

        /// <summary>
        /// Removes cards from the caller's list in place. It walks backwards because RemoveAt
        /// shifts later items down. With forceDiscard every card is discarded, whatever its flag.
        /// </summary>
        public void DiscardCards(IList<EventCard> cards, bool forceDiscard)
        {
            for (int i = cards.Count - 1; i >= 0; i--)
            {
                EventCard card = cards[i];
                if (card.Discard || forceDiscard)
                {
                    card.HasBeenDiscarded();
                    Game.EventDeck.Discard(card);
                    cards.RemoveAt(i);
                }
            }
        }
        #endregion

        #region Phases
        public void AddPhase(Phase phase)
        {
            pendingPhases.Add(phase);
        }

        public bool RemovePhase(Phase phase)
        {
            return pendingPhases.Remove(phase);
        }

        /// <summary>
        /// Puts the phase ahead of every queued phase without touching CurrentPhase.
        /// </summary>
        public void InsertPhase(Phase phase)
        {
            pendingPhases.Insert(0, phase);
        }

        /// <summary>
        /// Suspends the running phase. With Movement current and a queue of [Combat],
        /// Interject(Dying) leaves the queue as [Dying, Movement, Combat] and CurrentPhase as None.
        /// The Pending and None states are not requeued.
        /// </summary>
        public void InterjectPhase(Phase phase)
        {
            if (CurrentPhase != Phase.None && CurrentPhase != Phase.Pending)
            {
                pendingPhases.Insert(0, CurrentPhase);
                CurrentPhase = Phase.None;
            }

            pendingPhases.Insert(0, phase);
        }

        public bool HasPhasePending { get { return pendingPhases.Count > 0; } }

        /// <summary>
        /// Peeks at the front of the queue without removing it, and returns None when the queue is
        /// empty.
        /// </summary>
        public Phase PendingPhase
        {
            get
            {
                if (HasPhasePending)
                {
                    return pendingPhases[0];
                }
                else
                {
                    return Phase.None;
                }
            }
        }

        /// <summary>
        /// Takes the front phase off the queue and makes it current; an empty queue makes
        /// CurrentPhase None.
        /// </summary>
        public Phase GetNextPhase()
        {
            if (pendingPhases.Count > 0)
            {
                CurrentPhase = pendingPhases[0];
                pendingPhases.RemoveAt(0);
            }
            else
            {
                CurrentPhase = Phase.None;
            }
            return CurrentPhase;
        }

        /// <summary>
        /// Doesn't change CurrentPhase, which GetNextPhase sets. Only DrawEventCards does extra
        /// work here.
        /// </summary>
        public virtual void EnterPhase(Phase phase)
        {
            switch (phase)
            {
                case Phase.DrawEventCards:
                    // The number of cards needed to refill the hand; with MaxHandSize 5 and 3
                    // cards held it logs 2.
                    int toDraw = Game.RuleSet.MaxHandSize - Hand.Count;
                    Game.Log.Add(this, new DrawEventCardsEvent(toDraw));
                    break;

            }

            OnPhaseEntered(new PhaseEventArgs(this, phase));
        }

        /// <summary>
        /// If the phase is current, it becomes Pending when more phases are queued and None
        /// otherwise. If not, the first queued copy is removed. PhaseExited fires only when one of
        /// these changes happens, so exiting an absent phase does nothing.
        /// </summary>
        public virtual void ExitPhase(Phase phase)
        {
            if (CurrentPhase == phase)
            {
                if (HasPhasePending)
                {
                    CurrentPhase = Phase.Pending;
                }
                else
                {
                    CurrentPhase = Phase.None;
                }
                OnPhaseExited(new PhaseEventArgs(this, phase));
            }
            else
            {
                if (RemovePhase(phase))
                {
                    OnPhaseExited(new PhaseEventArgs(this, phase));
                }
            }
        }

        #endregion

        #region Info
        public int MovementRemaining { get; set; }
        public bool IsClaustrophobic { get; set; }
        public int ZombiesLeftToMove { get; set; }

        public int CombatModifier { get; protected set; }
        public int MovementModifier { get; protected set; }
        public float MovementMultiplier { get; set; }

        public bool SkipMovementPhase { get; set; }
        public bool SkipTurn { get; set; }
        /// <summary>
        /// The first card in the hand flagged Discard, or null, scanning from index 0.
        /// </summary>
        public EventCard NextDiscard
        {
            get
            {
                for (int i = 0; i < Hand.Count; i++)
                {
                    if (Hand[i].Discard)
                    {
                        return Hand[i];
                    }
                }
                return null;
            }
        }
        public EventCard Discarded { get; protected set; }

        public List<Location> SelectableLocations { get; protected set; }
        public List<Location> ReachableLocations { get; protected set; }
        public List<DiceModifier> Modifiers { get; protected set; }
        public List<MapTile> NewTiles { get; protected set; }

        public List<EventCard> Hand { get; protected set; }
        public List<EventCard> CardsInPlay { get; protected set; }
        
        public Phase CurrentPhase { get; protected set; }

        /// <summary>
        /// True only while CurrentPhase is RollForCombat or Combat; combat phases still queued
        /// don't count.
        /// </summary>
        public bool IsInCombat { get { return CurrentPhase == Phase.RollForCombat || CurrentPhase == Phase.Combat; } }
        /// <summary>
        /// Read from the token's cell at the moment of the call, the same test Update uses to leave
        /// ImpendingDoom.
        /// </summary>
        public bool HasCombatPending { get { return Token.Cell.HasAggressiveZombie; } }
        
        public bool IsSignedInGamer { get; protected set; }
        #endregion

        #region Game Stats
        /// <summary>
        /// BeginTurn resets these per-turn stats. StartCombat also resets HeartsUsed and
        /// BulletsUsed, so after a combat they hold only that combat's counts.
        /// </summary>
        public int ZombiesKilled { get; set; }
        public int TokensCollected { get; set; }
        public int HeartsUsed { get; set; }
        public int BulletsUsed { get; set; }
        public int LastDieRoll { get; protected set; }
        public bool IsResolvingCombat { get; set; }
        #endregion

        public override string ToString()
        {
            return Name;
        }
    }
}
