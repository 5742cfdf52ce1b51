/*
 * Makes every choice of a turn on screen: each request from the game fills in one of the player's
 * views and queues or adds it to the game screen, where the view takes over. The constructor
 * builds four views once and subscribes to two game events. Every HumanPlayer subscribes, so the
 * handlers act only for the current player. Movement runs through MovementView's state: EnterPhase
 * calls Move when the movement phase starts, and EndMovement closes the view.
 */
using System.Collections.Generic;
using Belvefen.Zombies.Views;
using Belvefen.Zombies.Game.Events;

namespace Belvefen.Zombies.Game
{
    /// <summary>
    /// A player at the device: every choice of the turn is made through the game screen's views.
    /// </summary>
    internal class HumanPlayer : Player
    {
        /// <summary>
        /// Each view is built once per player against the game screen and reused on every turn; the
        /// methods below set its inputs before showing it again.
        /// </summary>
        public MovementView MovementView { get; protected set; }
        public ZombieMovementView ZombieMovementView { get; protected set; }
        public SpawnZombiesView SpawnZombiesView { get; protected set; }
        public PickBuildingView PickBuildingView { get; protected set; }

        public HumanPlayer(ZombiesGame game, PlayerData playerData)
            : base(game, playerData)
        {
            MovementView = new MovementView(game.GameScreen);
            ZombieMovementView = new ZombieMovementView(game.GameScreen);
            SpawnZombiesView = new SpawnZombiesView(game.GameScreen);
            PickBuildingView = new PickBuildingView(game.GameScreen);

            // Every human player subscribes to the same game events, so both handlers check
            // IsCurrentPlayer before touching their views.
            game.TilePlaced += ZombiesGame_TilePlaced;
            game.ZombieMovementEnded += ZombiesGame_ZombieMovementEnded;
        }

        /// <summary>
        /// Names of the tiles where the cards in hand can be played.
        /// </summary>
        public List<string> GetPointsOfInterest()
        {
            // Collects the union of RequiredLocations over the hand in first-seen order, without
            // duplicates: cards needing [X, Y] and [Y, Z] give [X, Y, Z].
            var names = new List<string>();
            foreach (EventCard card in Hand)
            {
                foreach (string name in card.RequiredLocations)
                {
                    if (!names.Contains(name))
                    {
                        names.Add(name);
                    }
                }
            }
            return names;
        }

        public override void PlaceTile(MapTile tile, List<ValidTileLocation> validLocations)
        {
            PlaceTileView.Tile = tile;
            PlaceTileView.ValidLocations = validLocations;
            Game.GameScreen.QueueView(PlaceTileView);
        }

        public override void EnterPhase(Phase phase)
        {
            base.EnterPhase(phase);
            // The base call runs first; only the movement phase starts Move at once.
            if (phase == Phase.Movement)
            {
                Move();
            }
        }

        public override void StartCombat(Zombie zombie)
        {
            base.StartCombat(zombie);

            // Combat uses the screen's shared CombatView and begins it at once instead of queuing
            // it.
            var combatView = Game.GameScreen.CombatView;
            combatView.Player = this;
            combatView.Zombie = zombie;
            combatView.Begin();
        }

        public override void StartRollForMovement()
        {
            base.StartRollForMovement();
            Game.GameScreen.QueueView(MovementView);
        }

        public override void SetMovement(int value)
        {
            base.SetMovement(value);
            // Reachable locations are recomputed after the base call has handled the new value.
            CalculateReachableLocations();
        }

        public override void Move()
        {
            // Move is also reached from EnterPhase; outside the movement phase it does nothing.
            if (CurrentPhase != Phase.Movement)
            {
                return;
            }

            // A chosen destination while waiting starts the walk, and any state other than Moving
            // falls back to choosing a destination, so a view already Moving is left alone.
            // Example: WaitingForMovement with no destination becomes SelectingDestination.
            if (MovementView.State == MovementViewState.WaitingForMovement && MovementView.HasDestination)
            {
                MovementView.State = MovementViewState.Moving;
            }
            else if (MovementView.State != MovementViewState.Moving)
            {
                MovementView.State = MovementViewState.SelectingDestination;
            }
        }

        public override void EndMovement()
        {
            base.EndMovement();
            if (MovementView.IsActive)
            {
                MovementView.End();
            }
        }

        public override void StartRollForZombieMovement()
        {
            // Unlike StartRollForMovement, no base method is called here.
            Game.GameScreen.QueueView(ZombieMovementView);
        }

        public override void MoveZombies(List<Zombie> zombies)
        {
            ZombieMovementView.Zombies = zombies;
        }

        public override void PlaceZombies(int numZombies, List<Location> validLocations)
        {
            // The spawn and building views are added with AddView, while the other views go
            // through QueueView.
            SpawnZombiesView.ZombieSpawnsRemaining = numZombies;
            SpawnZombiesView.ValidLocations = validLocations;
            Game.GameScreen.AddView(SpawnZombiesView);
        }

        public override void PickBuilding(EventCard card, List<MapTile> validTiles, BuildingSelectedEvent buildingSelectedEvent)
        {
            PickBuildingView.ValidTiles = validTiles;
            PickBuildingView.BuildingSelectedEvent = buildingSelectedEvent;
            Game.GameScreen.AddView(PickBuildingView);
        }

        void ZombiesGame_TilePlaced(object sender, TileEventArgs e)
        {
            if (IsCurrentPlayer)
            {
                PlaceTokensView.Tile = e.Tile;
                Game.GameScreen.QueueView(PlaceTokensView);
            }
        }

        void ZombiesGame_ZombieMovementEnded(object sender, System.EventArgs e)
        {
            // Closes the zombie movement view, if it is still open, once the game reports that
            // zombie movement is over.
            if (IsCurrentPlayer && ZombieMovementView.IsActive)
            {
                ZombieMovementView.End();
            }
        }
    }
}
