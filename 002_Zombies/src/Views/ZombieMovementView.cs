/*
 * Lets the current player move zombies on the map by tapping, run as a state machine whose changes
 * all go through the State setter: EndState for the old state, then BeginState for the new one.
 * Begin starts in RollingForZombieMovement, and leaving that state hides named-building
 * structures. Assigning Zombies moves to SelectingZombie while moves remain. A tapped zombie is
 * selected (MovingZombie), a tapped reachable cell is logged as a ZombieMovementEvent, and tapping
 * the zombie's own cell deselects it. Automate hands moves to the game's queue, and two repeating
 * timers drive the pulsing highlights drawn in DrawAlpha3D.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Rendering;

namespace Belvefen.Zombies.Views
{
    // -------------------------------------------------------------------------
    internal class ZombieMovementView : View
    {
        // ---------------------------------------------------------------------
        private GameScreen gameScreen;
        /// <summary>
        /// Set by SelectZombie and cleared when its own cell is tapped. Within this class,
        /// MovingZombie is entered only through SelectZombie, which sets this first; the movement
        /// highlight and pulse callback dereference it in that state.
        /// </summary>
        private Zombie selectedZombie;
        /// <summary>
        /// Latch: once Automate runs, each later entry to SelectingZombie switches straight to
        /// Automating and queues another automatic move. Begin and End reset it.
        /// </summary>
        private bool isAutomating;
        /// <summary>
        /// One-second repeating timer whose Progress drives the pulsing alpha of zombie highlights
        /// while the player is choosing a zombie.
        /// </summary>
        private Timer selectPulseTimer;
        private Timer movementPulseTimer;
        /// <summary>
        /// Advanced every 100 ms by movementPulseTimer while moving; compared with each reachable
        /// cell's Score to make a wave of brightness.
        /// </summary>
        private int movementPulseIndex;

        // ---------------------------------------------------------------------
        public override Vector2 PointOfInterest
        {
            get
            {
                // Before any zombie list is assigned, fall back to the base point.
                if(Zombies == null)
                {
                    return base.PointOfInterest;
                }

                // Find the zombie closest to the focal point.
                float minDistance = float.MaxValue;
                Zombie closestZombie = null;

                foreach(Zombie zombie in Zombies)
                {
                    // The selected zombie is skipped, so with only that zombie in the list the
                    // base point is used.
                    if(zombie == selectedZombie)
                    {
                        continue;
                    }

                    Vector3 position = MapRenderer.GetPosition( zombie.Token );
                    float distance = Vector3.Distance( gameScreen.FocalPoint, position );

                    if(distance < minDistance)
                    {
                        minDistance = distance;
                        closestZombie = zombie;
                    }
                }

                if(closestZombie != null)
                {
                    Vector3 cellPosition = MapRenderer.GetCellPosition( closestZombie.Token.Location );

                    // The cell centre is already in world space, so the identity world matrix is
                    // passed and only view and projection map it to screen pixels.
                    Vector3 projectedPosition = 
                        gameScreen.MainViewport.Project(
                            cellPosition,
                            gameScreen.CameraManager.ActiveCamera.Projection,
                            gameScreen.CameraManager.ActiveCamera.View,
                            Matrix.Identity );

                    // The projected depth (Z) is dropped; only screen X and Y are returned.
                    return new Vector2
                        {
                            X = projectedPosition.X,
                            Y = projectedPosition.Y
                        };
                }
                else
                {
                    return base.PointOfInterest;
                }
            }
        }

        // ---------------------------------------------------------------------
        private ZombieMovementState _state;
        public ZombieMovementState State
        {
            get
            {
                return _state;
            }

            set
            {
                // Setting the current state again does nothing, so EndState and BeginState never
                // rerun for the same state. For example, repeated Automate calls do not re-enter
                // Automating.
                if(_state == value)
                {
                    return;
                }

                // The old state is ended before the new one is stored. BeginState may set State
                // again (SelectingZombie to Automating), and that nested change then ends
                // SelectingZombie in the normal way.
                EndState( _state );

                _state = value;

                BeginState( _state );
            }
        }
        
        // ---------------------------------------------------------------------
        private ZombiesGame ZombiesGame
        {
            get
            {
                // Reads the active game on every access, so the view always works against
                // whichever game is current.
                return ZombiesGame.ActiveGame;
            }
        }

        // ---------------------------------------------------------------------
        private List<Zombie> _zombies;
        public List<Zombie> Zombies
        {
            get
            {
                return _zombies;
            }

            set
            {
                _zombies = value;

                // Ignored while the view is idle (None) or when the current player has no zombie
                // moves left. If already SelectingZombie, the setter's equality check means no
                // refocus happens.
                if(State != ZombieMovementState.None
                && ZombiesGame.CurrentPlayer.ZombiesLeftToMove > 0)
                {
                    State = ZombieMovementState.SelectingZombie;
                }
            }
        }

        // ---------------------------------------------------------------------
        public ZombieMovementView( GameScreen gameScreen )
        {
            this.gameScreen = gameScreen;

            selectPulseTimer = new Timer( TimeSpan.FromSeconds( 1.0 ) );
            selectPulseTimer.Repeats = true;

            // Repeats every 100 ms. Its callback wraps the index at Movement + 10: with Movement 3
            // it cycles 0..12, one step per tick, so a full wave takes 1.3 s and the extra steps
            // past the highest score fade the trail.
            movementPulseTimer = new Timer( TimeSpan.FromMilliseconds( 100.0 ) );
            movementPulseTimer.Repeats = true;
            movementPulseTimer.Callback =
                () => {
                    if(State == ZombieMovementState.MovingZombie)
                    {
                        movementPulseIndex = (movementPulseIndex + 1) % (selectedZombie.Movement + 10);
                    }
                };
        }

        // ---------------------------------------------------------------------
        public override void Begin()
        {
            base.Begin();

            // Every activation starts a fresh roll phase under manual control.
            State = ZombieMovementState.RollingForZombieMovement;
            isAutomating = false;
        }

        // ---------------------------------------------------------------------
        public override void Resume()
        {
            base.Resume();

            // While rolling, the plain Medium or CloseUp zoom is used; otherwise the
            // cell-selection variant. Either medium level keeps a medium zoom, and anything else
            // goes to the close level.
            if(State == ZombieMovementState.RollingForZombieMovement)
            {
                if(gameScreen.CurrentZoomLevel == ZoomLevel.Medium
                || gameScreen.CurrentZoomLevel == ZoomLevel.CellSelectionMedium)
                {
                    gameScreen.SetZoom( ZoomLevel.Medium );
                }
                else
                {
                    gameScreen.SetZoom( ZoomLevel.CloseUp );
                }
            }
            else
            {
                if(gameScreen.CurrentZoomLevel == ZoomLevel.Medium
                || gameScreen.CurrentZoomLevel == ZoomLevel.CellSelectionMedium)
                {
                    gameScreen.SetZoom( ZoomLevel.CellSelectionMedium );
                }
                else
                {
                    gameScreen.SetZoom( ZoomLevel.CellSelectionClose );
                }
            }
        }

        // ---------------------------------------------------------------------
        public override void End()
        {
            // Lifts the structure hiding that DisableStructures applied under the
            // MoveableZombieInside reason.
            EnableStructures();
            State = ZombieMovementState.None;
            isAutomating = false;

            base.End();
        }

        // ---------------------------------------------------------------------
        public override bool HandleInput( Input input, GameTime gameTime )
        {
            // At far zoom levels taps are not handled, and returning false reports the input as
            // unhandled.
            if(GameScreen.IsFarZoom( gameScreen.CurrentZoomLevel ))
            {
                return false;
            }

            GestureType type;
            Vector2 position;

            // Only player one's tap gestures are considered. The first tap that selects or moves
            // returns true; taps that hit nothing fall through to the next gesture.
            foreach(GestureSample gesture in input[PlayerIndex.One].Gestures)
            {
                type = gesture.GestureType;
                position = gesture.Position;
            
                if(type == GestureType.Tap)
                {
                    switch(State)
                    {
                    case ZombieMovementState.SelectingZombie:
                        Zombie zombie = GetSelectedZombie( position );
                        if(zombie != null)
                        {
                            ZombiesGame.ActiveGame.PlaySoundEvent("select_zombie");
                            SelectZombie( zombie );
                            return true;
                        }
                        break;

                    case ZombieMovementState.MovingZombie:
                        Cell cell = GetSelectedCell( position );
                        if(cell != null)
                        {
                            ZombiesGame.ActiveGame.PlayCue(AudioManager.SoundCue.SelectCell, TimeSpan.Zero);

                            // Tapping the zombie's own cell deselects it and returns to choosing.
                            // GetSelectedCell checks reachable cells first, so a reachable cell
                            // wins if both are hit.
                            if(cell.Location == selectedZombie.Token.Location)
                            {
                                selectedZombie = null;
                                State = ZombieMovementState.SelectingZombie;
                            }
                            else
                            {
                                // Only logs the move; the state stays MovingZombie here and is
                                // changed by later events such as a new Zombies assignment.
                                MoveZombie( cell.Location );
                            }

                            return true;
                        }

                        // A tap that missed every candidate cell may still pick a different
                        // zombie.
                        zombie = GetSelectedZombie( position );
                        if(zombie != null)
                        {
                            ZombiesGame.ActiveGame.PlaySoundEvent("select_zombie");
                            SelectZombie( zombie );
                            return true;
                        }
                        break;
                    }
                }
            }
            
            return false;
        }

        // ---------------------------------------------------------------------
        public override void Update( GameTime gameTime )
        {
            base.Update( gameTime );

            // The pulse timers advance only through this Update, so the highlights freeze if it is
            // not called.
            selectPulseTimer.Update( gameTime );
            movementPulseTimer.Update(gameTime);
        }

        // ---------------------------------------------------------------------
        public override void DrawAlpha3D( GameTime gameTime )
        {
            // No highlights at far zoom, matching the input check in HandleInput.
            if(GameScreen.IsFarZoom( gameScreen.CurrentZoomLevel ))
            {
                return;
            }

            switch(State)
            {
            case ZombieMovementState.SelectingZombie:
                HighlightZombies(gameTime);
            break;

            case ZombieMovementState.MovingZombie:
                HighlightZombies(gameTime);
                HighlightZombieMovement(gameTime);
            break;
            }
        }
        
        // ---------------------------------------------------------------------
        public void Automate()
        {
            State = ZombieMovementState.Automating;

            // The guard makes repeated Automate calls queue only one move. After that, further
            // moves are queued from BeginState each time SelectingZombie is entered.
            if(!isAutomating)
            {
                isAutomating = true;
                ZombiesGame.QueueAutoMoveZombie();
            }
        }

        // ---------------------------------------------------------------------
        private void BeginState( ZombieMovementState state )
        {
            switch(state)
            {
            case ZombieMovementState.SelectingZombie:
                // Under automation the selection step is skipped: the state switches on to
                // Automating and the next automatic move is queued.
                if(isAutomating)
                {
                    State = ZombieMovementState.Automating;
                    ZombiesGame.QueueAutoMoveZombie();
                }
                else
                {
                    FocusOnClosestZombie();
                }
                break;
            }
        }

        // ---------------------------------------------------------------------
        private void EndState( ZombieMovementState state )
        {
            switch(state)
            {
            // Leaving the roll phase hides named-building structures, tagged with
            // MoveableZombieInside so EnableStructures can lift the same reason later.
            case ZombieMovementState.RollingForZombieMovement:
                DisableStructures();
                break;
            }
        }

        // ---------------------------------------------------------------------
        private void DisableStructures()
        {
            foreach(MapTile tile in ZombiesGame.Map.PlacedTiles)
            {
                // Only named buildings are affected; every other placed tile keeps its structures.
                if(tile.TileData.IsNamedBuilding)
                {
                    gameScreen.MapRenderer.DisableStructures( 
                        tile,
                        DisableStructureReasons.MoveableZombieInside );
                }
            }
        }

        // ---------------------------------------------------------------------
        private void EnableStructures()
        {
            foreach(MapTile tile in ZombiesGame.Map.PlacedTiles)
            {
                if(tile.TileData.IsNamedBuilding)
                {
                    gameScreen.MapRenderer.EnableStructures(
                        tile,
                        DisableStructureReasons.MoveableZombieInside );
                }
            }
        }

        // ---------------------------------------------------------------------
        private void SelectZombie( Zombie zombie )
        {
            selectedZombie = zombie;

            // Frames the chosen zombie for cell selection; the MovingZombie state then draws its
            // reachable cells.
            gameScreen.FocusOnToken( selectedZombie.Token, ZoomMode.CellSelection );

            State = ZombieMovementState.MovingZombie;
        }

        // ---------------------------------------------------------------------
        private void MoveZombie( Location location )
        {
            // The move is recorded as an event attributed to the current player; this method
            // changes no position itself.
            ZombiesGame.Log.Add(
                ZombiesGame.CurrentPlayer,
                new ZombieMovementEvent( selectedZombie, location ) );

            // The stat is only counted for a signed-in gamer.
            if(ZombiesGame.CurrentPlayer.IsSignedInGamer)
            {
                XnaGame.Prefs.IncrementStat("zombies_moved");
            }
        }
        
        // ---------------------------------------------------------------------
        private void FocusOnClosestZombie()
        {
            // Find the zombie closest to the focal point.
            float minDistance = float.MaxValue;
            Zombie closestZombie = null;

            // Same nearest-zombie search as PointOfInterest, but this one moves the camera instead
            // of returning a screen point.
            foreach(Zombie zombie in Zombies)
            {
                if(zombie == selectedZombie)
                {
                    continue;
                }

                Vector3 position = MapRenderer.GetPosition( zombie.Token );
                float distance = Vector3.Distance( gameScreen.FocalPoint, position );

                if(distance < minDistance)
                {
                    minDistance = distance;
                    closestZombie = zombie;
                }
            }

            // If the list is empty or holds only the selected zombie, the camera stays where it
            // is.
            if(closestZombie != null)
            {
                gameScreen.FocusOnToken( closestZombie.Token, ZoomMode.CellSelection );
            }
        }

        // ---------------------------------------------------------------------
        private void HighlightZombies( GameTime gameTime )
        {
            float alpha;

            foreach(Zombie zombie in Zombies)
            {
                if(State == ZombieMovementState.MovingZombie)
                {
                    // While moving, all zombie cells use a steady 0.5 alpha.
                    alpha = 0.5f;
                }
                else
                {
                    // Sin ranges from -1 to 1, so Lerp extrapolates below its start. Progress 0
                    // gives 0.35, progress 0.25 gives 0.5, and progress 0.75 gives 0.35 - 0.15 =
                    // 0.2.
                    alpha = MathHelper.Lerp( 0.35f, 0.5f, (float) Math.Sin( MathHelper.TwoPi * selectPulseTimer.Progress ) );
                }

                gameScreen.MapRenderer.HighlightCellLocation(
                    zombie.Token.Location, Color.Red, alpha, false );
            }
        }

        // ---------------------------------------------------------------------
        private void HighlightZombieMovement( GameTime gameTime )
        {
            // The selected zombie's own cell is yellow; its destinations are drawn white.
            gameScreen.MapRenderer.HighlightCellLocation(
                selectedZombie.Token.Location, Color.Yellow, 0.5f, false );

            Color color;
            float alpha;

            foreach(Location destination in selectedZombie.ReachableLocations)
            {
                color = Color.White;

                // A cell whose score equals the pulse index is brightest. Cells behind it fade by
                // 0.05 per step, floored at 0.35: with index 5, score 4 gives 0.45, score 3 gives
                // 0.4, and score 0 clamps to 0.35. Cells ahead stay at 0.35.
                if(destination.Score == movementPulseIndex)
                {
                    alpha = 0.5f;
                }
                else if(movementPulseIndex > destination.Score)
                {
                    alpha = Math.Max(0.35f, 0.5f - (0.05f * (movementPulseIndex - destination.Score)));
                }
                else
                {
                    alpha = 0.35f;
                }

                gameScreen.MapRenderer.HighlightCellLocation(
                    destination, color, alpha, false );
            }
        }

        // ---------------------------------------------------------------------
        private Zombie GetSelectedZombie( Vector2 screenCoordinate )
        {
            // Picks by casting the screen ray against each zombie's cell box. The first zombie in
            // list order whose box is hit wins, not the nearest one along the ray.
            Ray ray = gameScreen.GetRay( screenCoordinate );

            foreach(Zombie zombie in Zombies)
            {
                BoundingBox boundingBox = MapRenderer.GetCellBoundingBox( zombie.Token.Location );
                if(boundingBox.Intersects( ray ) != null)
                {
                    return zombie;
                }
            }

            return null;
        }

        // ---------------------------------------------------------------------
        private Cell GetSelectedCell( Vector2 screenCoordinate )
        {
            Ray ray = gameScreen.GetRay( screenCoordinate );

            // Only reachable cells are hit-tested first, then the zombie's own cell as the
            // deselect target. The result is null when the ray hits neither.
            foreach(Location destination in selectedZombie.ReachableLocations)
            {
                Cell cell = ZombiesGame.Map.GetCell( destination );
                BoundingBox boundingBox = MapRenderer.GetCellBoundingBox( cell );
                if(boundingBox.Intersects( ray ) != null)
                {
                    return cell;
                }
            }

            Cell tokenCell = ZombiesGame.Map.GetCell( selectedZombie.Token.Location );
            BoundingBox tokenBoundingBox = MapRenderer.GetCellBoundingBox( tokenCell );
            if(tokenBoundingBox.Intersects( ray ) != null)
            {
                return tokenCell;
            }

            return null;
        }
    }
}
