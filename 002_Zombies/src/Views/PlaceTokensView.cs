using System;
using System.Collections.Generic;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace Belvefen.Zombies.Views
{
    /// <summary>
    ///   Defines the behavior for interactions with a newly placed tile, including zombies, hearts, and bullets.
    /// </summary>
    internal class PlaceTokensView : View
    {
        /// <summary>
        ///   The speed that the side view camera rotates around the placed tile, in radians per second.
        /// </summary>
        private const float RotationSpeed = 0.3f;

        /// <summary>
        ///   The width of the side view region.
        /// </summary>
        private const int SideViewWidth = 380;

        /// <summary>
        ///   How far from the center of a cell a zombie token can deviate, in world units.
        /// </summary>
        private const float SpawnOffset = 0.18f;

        /// <summary>
        ///   Icon flags used when drawing the currently visible icons.
        /// </summary>
        [Flags]
        private enum TokenIcons
        {
            None = 0,
            Zombie = 1,
            Heart = 2,
            Bullet = 4
        }

        /// <summary>
        ///   The parent game screen.
        /// </summary>
        private GameScreen gameScreen;

        /// <summary>
        ///   The rendering prop for the tile shown in the side view.
        /// </summary>
        private MapTileProp tileProp;

        /// <summary>
        ///   The horizontal rotation angle of the camera, related to the user's selected placement angle.
        /// </summary>
        private float cameraHeading;

        /// <summary>
        ///   Props that represent the zombies placed on the tile.
        /// </summary>
        private Dictionary<Location, AnimatedProp> zombieProps;

        /// <summary>
        ///   Props that represent the hearts placed on the tile.
        /// </summary>
        private Dictionary<Location, AnimatedProp> heartProps;

        /// <summary>
        ///   Props that represent the bullets placed on the tile.
        /// </summary>
        private Dictionary<Location, AnimatedProp> bulletProps;

        /// <summary>
        ///   The gender of each placed zombie.
        /// </summary>
        private Gender[][] genderMap;

        /// <summary>
        ///   The name of the tile currently being placed.
        /// </summary>
        private string title;

        /// <summary>
        ///   The position to draw the title of the tile currently being placed.
        /// </summary>
        private Vector2 titlePosition;

        /// <summary>
        ///   A delay, based on cell row and column, to add to each token so they don't all spawn at the same instance.
        /// </summary>
        private static TimeSpan[][] SpawnDelay = new TimeSpan[][]
        {
            new TimeSpan[] { TimeSpan.FromSeconds(1.26f), TimeSpan.FromSeconds(0.18f), TimeSpan.FromSeconds(1.08f) },
            new TimeSpan[] { TimeSpan.FromSeconds(0.54f), TimeSpan.FromSeconds(0.00f), TimeSpan.FromSeconds(0.72f) },
            new TimeSpan[] { TimeSpan.FromSeconds(0.90f), TimeSpan.FromSeconds(0.36f), TimeSpan.FromSeconds(1.44f) }
        };

        /// <summary>
        ///   Gets the current placement state.
        /// </summary>
        public PlaceTokensState State { get; protected set; }

        /// <summary>
        ///   Gets or sets the tile to be placed.
        /// </summary>
        public MapTile Tile { get; set; }

        /// <summary>
        ///   Gets the list of token locations containing a zombie, excluding locations containing a heart or bullet.
        /// </summary>
        public List<Location> Zombies { get; protected set; }

        /// <summary>
        ///   Gets the list of token locations containing a heart, excluding locations containing a bullet.
        /// </summary>
        public List<Location> Hearts { get; protected set; }

        /// <summary>
        ///   Gets the list of token locations containing a bullet
        /// </summary>
        public List<Location> Bullets { get; protected set; }

        /// <summary>
        ///   Gets the 2D position of a location to direct the user for placing tokens.
        /// </summary>
        public override Vector2 PointOfInterest
        {
            get
            {
                for (int r = 0; r < 3; r++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        Cell cell = Tile.Cells[r][c];
                        if (!cell.IsSpawnable)
                            continue;

                        var screenPos = gameScreen.MainViewport.Project(
                            MapRenderer.GetPosition(cell),
                            gameScreen.CameraManager.ActiveCamera.Projection,
                            gameScreen.CameraManager.ActiveCamera.View,
                            Matrix.Identity);

                        switch (State)
                        {
                            case PlaceTokensState.Zombies:
                                // The first spawnable cell in row-major order that can still take
                                // the current token type is suggested. If none qualifies, the base
                                // point is used.
                                if (ZombiesRemaining && !Zombies.Contains(cell.Location))
                                {
                                    return new Vector2 { X = screenPos.X, Y = screenPos.Y };
                                }
                                break;
                            case PlaceTokensState.Hearts:
                                if (HeartsRemaining && !Hearts.Contains(cell.Location) && !Bullets.Contains(cell.Location))
                                {
                                    return new Vector2 { X = screenPos.X, Y = screenPos.Y };
                                }
                                break;
                            case PlaceTokensState.Bullets:
                                if (BulletsRemaining && !Bullets.Contains(cell.Location) && !Hearts.Contains(cell.Location))
                                {
                                    return new Vector2 { X = screenPos.X, Y = screenPos.Y };
                                }
                                break;
                        }
                    }
                }

                return base.PointOfInterest;
            }
        }

        private ZombiesGame ZombiesGame
        {
            get { return ZombiesGame.ActiveGame; }
        }

        /// <summary>
        ///   Gets the parent's child side view.
        /// </summary>
        private SideView SideView
        {
            get { return gameScreen.SideView; }
        }

        /// <summary>
        ///   Gets a value indicating whether the player can place another zombie token.
        /// </summary>
        public bool ZombiesRemaining
        {
            // A tile with zero of a token type never reports that type as remaining.
            get { return Tile.TileData.Zombies > 0 && Zombies.Count < Tile.TileData.Zombies; }
        }

        /// <summary>
        ///   Gets a value indicating whether the player can place another heart token.
        /// </summary>
        public bool HeartsRemaining
        {
            get { return Tile.TileData.Life > 0 && Hearts.Count < Tile.TileData.Life; }
        }

        /// <summary>
        ///   Gets a value indicating whether the player can place another bullet token.
        /// </summary>
        public bool BulletsRemaining
        {
            get { return Tile.TileData.Bullets > 0 && Bullets.Count < Tile.TileData.Bullets; }
        }

        public PlaceTokensView(GameScreen gameScreen)
        {
            this.gameScreen = gameScreen;

            zombieProps = new Dictionary<Location, AnimatedProp>();
            heartProps = new Dictionary<Location, AnimatedProp>();
            bulletProps = new Dictionary<Location, AnimatedProp>();

            Zombies = new List<Location>();
            Hearts = new List<Location>();
            Bullets = new List<Location>();

            // The 3x3 gender grid is allocated once and refilled on every Begin.
            genderMap = new Gender[3][];
            for (int i = 0; i < genderMap.Length; i++)
            {
                genderMap[i] = new Gender[3];
            }
        }

        public override void Begin()
        {
            base.Begin();

            // Each tile starts a fresh placement at the zombie step with empty lists.
            State = PlaceTokensState.Zombies;
            Zombies.Clear();
            Hearts.Clear();
            Bullets.Clear();

            // Randomize zombie genders.
            for (int r = 0; r < genderMap.Length; r++)
            {
                for (int c = 0; c < genderMap.Length; c++)
                {
                    // Random percentage that this zombie is male.
                    genderMap[r][c] = ZombiesGame.Random.NextDouble() < 0.7f ? Gender.Male : Gender.Female;
                }
            }

            /* Finalize placement for this tile to construct the side view prop. */
            ZombiesGame.Map.PlaceTemporaryTile(Tile, Tile.Location, Tile.Facing, false);
            // The new tile is drawn with full white diffuse and ambient light so it stands out
            // against the dimmed tiles.
            var temporaryTileProp = XnaGame.MapRenderer.GetProp(Tile);
            temporaryTileProp.DiffuseColor = Color.White.ToVector3();
            temporaryTileProp.AmbientLightColor = Color.White.ToVector3();

            /* Dim other map tiles to focus on the new tile. */
            foreach (var placedTile in ZombiesGame.Map.PlacedTiles)
            {
                XnaGame.MapRenderer.Tint(placedTile, MapTileProp.DimColor);
            }

            var placeTileView = Player.PlaceTileView;
            tileProp = placeTileView.SideViewTileProp;
            // Starting from the placement view's heading plus the prop's own heading continues the
            // side view from the angle the player chose.
            cameraHeading = placeTileView.CameraHeading + tileProp.Heading;

            // This flag is set for every player. The human-only branch below also disables
            // structures on the main map.
            if (Tile.TileData.IsNamedBuilding)
                tileProp.DisableStructureReasons |= DisableStructureReasons.PlacingTokens;

            /* Focus on the rest of the map for only human players. */
            if (ZombiesGame.CurrentPlayer is HumanPlayer)
            {
                if (Tile.TileData.IsNamedBuilding)
                {
                    // Don't disable structure animations for computer players.
                    gameScreen.MapRenderer.DisableStructures(Tile, DisableStructureReasons.PlacingTokens);
                    tileProp.DisableStructureReasons |= DisableStructureReasons.PlacingTokens;
                }

                gameScreen.FocusOnTile(Tile, ZoomLevel.PopulateTile);
            }

            /* Begin an animation to bring the side view to the right. */
            SideView.Begin(UpdateSideView, DrawSideView);

            title = XnaGame.Text[Tile.Name].ToUpper();
            var titleSize = gameScreen.FontLarge.MeasureString(title);
            // The title is centred on a point 190 plus a quarter of the border width from the
            // left. For example, a border 380 wide and a title 200 wide give x = 190 + 95 - 100 =
            // 185.
            titlePosition = new Vector2(190 + SideView.Border.Width / 4 - titleSize.X / 2, PlaceTileView.TitleOffset);

            // Point-of-interest hints are turned off while tokens are placed and are turned back
            // on in End.
            gameScreen.PoiEnabled = false;
        }

        public override void End()
        {
            gameScreen.PoiEnabled = true;
            // The camera returns to the current player's token at the placement view's initial
            // zoom.
            gameScreen.FocusOnToken(ZombiesGame.CurrentPlayer.Token, Player.PlaceTileView.InitialZoomLevel);

            /* Return dimmed tiles back to their original state. */
            foreach (var placedTile in ZombiesGame.Map.PlacedTiles)
            {
                XnaGame.MapRenderer.ClearTint(placedTile);
            }

            /* Remove place tiles info area and return control to main screen's children. */
            SideView.Ended += SideView_Ended;
            SideView.End();

            base.End();
        }

        /// <summary>
        ///   Determines if this view intercepts the current input.
        /// </summary>
        /// <param name="input">State of the game input.</param>
        /// <param name="gameTime">Time passed since the last call to Update.</param>
        /// <returns>If the view takes input control and stops default input processing, true; otherwise, false.</returns>
        public override bool HandleInput(Input input, GameTime gameTime)
        {
            // A computer player's turn still swallows all input, so taps cannot reach the map
            // underneath.
            if (!(ZombiesGame.CurrentPlayer is HumanPlayer))
                return true;

            foreach (var gesture in input[PlayerIndex.One].Gestures)
            {
                switch (gesture.GestureType)
                {
                    case GestureType.Tap:
                        var cell = GetSelectedCell(gesture.Position);
                        if (cell != null)
                        {
                            List<Location> list = null;
                            int total = 0;
                            var location = cell.Location;
                            var nextState = State;

                            switch (State)
                            {
                                case PlaceTokensState.Zombies:
                                    list = Zombies;
                                    total = Tile.TileData.Zombies;
                                    // Score carries the zombie's gender as the int value of
                                    // Gender, so each zombie entry records which model was shown.
                                    location.Score = (int)genderMap[cell.Row][cell.Column];

                                    // Once all zombies are placed, the next type is hearts, then
                                    // bullets. If neither has capacity left, the state stays on
                                    // zombies.
                                    if (HeartsRemaining)
                                        nextState = PlaceTokensState.Hearts;
                                    else if (BulletsRemaining)
                                        nextState = PlaceTokensState.Bullets;
                                    break;
                                case PlaceTokensState.Hearts:
                                    list = Hearts;
                                    total = Tile.TileData.Life;

                                    // After hearts come bullets, then zombies, so every type that
                                    // still has room is reached in turn.
                                    if (BulletsRemaining)
                                        nextState = PlaceTokensState.Bullets;
                                    else if (ZombiesRemaining)
                                        nextState = PlaceTokensState.Zombies;
                                    break;
                                case PlaceTokensState.Bullets:
                                    list = Bullets;
                                    total = Tile.TileData.Bullets;

                                    if (ZombiesRemaining)
                                        nextState = PlaceTokensState.Zombies;
                                    else if (HeartsRemaining)
                                        nextState = PlaceTokensState.Hearts;
                                    break;
                            }

                            // A tap on a location that already holds the current token type
                            // removes it. State does not step back, so only tokens of the active
                            // type can be removed.
                            if (list.Contains(location))
                            {
                                list.Remove(location);
                                RemoveTokenProp(State, location);
                            }
                            else if (CanPlaceToken(location) && total - list.Count > 0)
                            {
                                list.Add(location);
                                AddTokenProp(State, location, false);

                                if (list.Count == total)
                                    State = nextState;
                            }
                            else
                            {
                                // A rejected tap stops processing of any further gestures in this
                                // frame.
                                return true;
                            }
                        }
                        break;
                }
            }

            var touch = input[PlayerIndex.One].CurrentTouchState;
            if (touch.Count == 1)
            {
                if (touch[0].State == TouchLocationState.Released)
                {
                    return true;
                }
            }

            // Every path returns true, so this view always takes input control while it is active.
            return true;
        }

        /// <summary>
        ///   Draws the current placement/deployment view.
        /// </summary>
        /// <param name="gameTime">Time passed since the last call to Draw.</param>
        public override void Draw2D(GameTime gameTime)
        {
            // Placement icons are drawn only for human players.
            if (ZombiesGame.CurrentPlayer is HumanPlayer)
            {
                DrawTokenIcons();
            }
        }

        /// <summary>
        ///   Moves deployment to zombie placement.
        /// </summary>
        public void PlaceZombies()
        {
            // No capacity check is made here. CanPlaceToken still refuses taps once this type is
            // full.
            State = PlaceTokensState.Zombies;
        }

        /// <summary>
        ///   Moves deployment to heart placement.
        /// </summary>
        public void PlaceHearts()
        {
            State = PlaceTokensState.Hearts;
        }

        /// <summary>
        ///   Moves deployment to bullet placement.
        /// </summary>
        public void PlaceBullets()
        {
            State = PlaceTokensState.Bullets;
        }

        public void Automate()
        {
            ZombiesGame.AutoPopulateTile(Tile, Zombies, Hearts, Bullets);

            // AutoPopulateTile fills the three lists. Props are created only for locations without
            // one, so tokens already placed by taps keep their props. Automated props also use the
            // staggered spawn delay.
            foreach (var zombie in Zombies)
            {
                if (!zombieProps.ContainsKey(zombie))
                {
                    var cell = ZombiesGame.Map.GetCell(zombie);
                    var zombieLocation = zombie;
                    // Gender comes from genderMap by the cell's row and column, the same source
                    // HandleInput uses.
                    zombieLocation.Score = (int)genderMap[cell.Row][cell.Column];

                    AddTokenProp(PlaceTokensState.Zombies, zombieLocation, true);
                }
            }

            foreach (var heart in Hearts)
            {
                if (!heartProps.ContainsKey(heart))
                {
                    AddTokenProp(PlaceTokensState.Hearts, heart, true);
                }
            }

            foreach (var bullet in Bullets)
            {
                if (!bulletProps.ContainsKey(bullet))
                {
                    AddTokenProp(PlaceTokensState.Bullets, bullet, true);
                }
            }
        }

        /// <summary>
        ///   Adds a prop to represent a recently placed token in the side view.
        /// </summary>
        /// <param name="state">The state to add the token for.</param>
        /// <param name="location">The location of the token to add.</param>
        /// <param name="delayAnimation">If true, the prop's animation will have a small random delay.</param>
        private void AddTokenProp(PlaceTokensState state, Location location, bool delayAnimation)
        {
            // Row and Column index genderMap and SpawnDelay, so they must stay within 0 to 2.
            var cell = ZombiesGame.Map.GetCell(location);

            AnimatedProp prop;
            switch (state)
            {
                case PlaceTokensState.Zombies:
                    var gender = genderMap[cell.Row][cell.Column];
                    var zombieProp = gameScreen.MapRenderer.CreateZombieProp(gender);
                    // SpawnDelay holds nine distinct multiples of 0.18 s, from 0.00 s for the
                    // centre cell up to 1.44 s for the bottom-right cell. Automated tokens
                    // therefore appear one after another instead of all at once.
                    if (delayAnimation)
                        zombieProp.Delay = SpawnDelay[cell.Row][cell.Column];
                    // The spawn clip plays once and stops, then the callback switches the prop to
                    // its idle animation.
                    zombieProp.SetAnimation("spawn", SkinnedModel.AnimationStyle.Stop, zombieProp.IdleDelegate);

                    prop = zombieProp;
                    break;
                case PlaceTokensState.Hearts:
                    var heartProp = gameScreen.MapRenderer.CreateHeartProp();
                    if (delayAnimation)
                        heartProp.Delay = SpawnDelay[cell.Row][cell.Column];
                    heartProp.SetAnimation("spawn", SkinnedModel.AnimationStyle.Stop, heartProp.Idle);

                    prop = heartProp;
                    break;
                case PlaceTokensState.Bullets:
                    var bulletProp = gameScreen.MapRenderer.CreateBulletProp();
                    if (delayAnimation)
                        bulletProp.Delay = SpawnDelay[cell.Row][cell.Column];
                    bulletProp.SetAnimation("spawn", SkinnedModel.AnimationStyle.Stop, bulletProp.Idle);
                    
                    prop = bulletProp;
                    break;
                default:
                    // The enum has only these three placement states.
                    throw new ArgumentOutOfRangeException("state");
            }

            var propsList = GetPropsList(state);
            // (Column - 1) and (Row - 1) centre the 3x3 grid on the origin, where DrawSideView
            // places the tile. Column 0 gives -CellSize, column 1 gives 0 and column 2 gives
            // +CellSize, so the middle cell's token sits at the tile's centre.
            prop.Position = new Vector3((cell.Column - 1) * MapRenderer.CellSize, 0, (cell.Row - 1) * MapRenderer.CellSize);
            // Dictionary.Add throws on a duplicate key. Callers add only locations that have no
            // prop yet: HandleInput checks its token list, and Automate checks the dictionary.
            propsList.Add(location, prop);
        }

        /// <summary>
        ///   Removes a prop to represent a removed token from the side view.
        /// </summary>
        /// <param name="state">The state to remove the token from.</param>
        /// <param name="location">The location of the token to remove.</param>
        private void RemoveTokenProp(PlaceTokensState state, Location location)
        {
            var propsList = GetPropsList(state);

            // The indexer throws if the location has no prop. The token lists and the prop
            // dictionaries must therefore always be changed together.
            var prop = propsList[location];
            prop.Dispose();

            propsList.Remove(location);
        }

        /// <summary>
        ///   Gets a dictionary of <see cref="AnimatedProp"/>s relating to the inpuut state.
        /// </summary>
        /// <param name="state">The state to retrieve a dictionary for.</param>
        /// <returns>The dictionary to retrieve.</returns>
        private Dictionary<Location, AnimatedProp> GetPropsList(PlaceTokensState state)
        {
            switch (state)
            {
                case PlaceTokensState.Zombies:
                    return zombieProps;
                case PlaceTokensState.Hearts:
                    return heartProps;
                case PlaceTokensState.Bullets:
                    return bulletProps;
                default:
                    throw new ArgumentOutOfRangeException("state");
            }
        }

        /// <summary>
        ///   Updates the side view as it is being displayed.
        /// </summary>
        /// <param name="gameTime">Time passed since the last call to Update.</param>
        private void UpdateSideView(GameTime gameTime)
        {
            // At 0.3 radians per second, the camera completes a full turn in about 21 seconds (2π
            // / 0.3).
            cameraHeading += (float)(RotationSpeed * gameTime.ElapsedGameTime.TotalSeconds);
            var camera = gameScreen.CameraSettings[(int)ZoomLevel.TileSideView];

            var rotation = Matrix.CreateRotationY(cameraHeading);
            var position = Vector3.Transform(camera.Offset, rotation);
            var up = Vector3.Transform(camera.Up, rotation);

            // The offset is scaled by 1.5 and aimed at the origin, where the tile prop is drawn.
            SideView.SetCamera(position * 1.5f, Vector3.Zero, up);
            tileProp.Update(gameTime);

            foreach (var zombie in zombieProps)
            {
                zombie.Value.Update(gameTime);
            }

            foreach (var heart in heartProps)
            {
                heart.Value.Update(gameTime);
            }

            foreach (var bullet in bulletProps)
            {
                bullet.Value.Update(gameTime);
            }
        }

        /// <summary>
        ///   Draws the side view as it is being displayed.
        /// </summary>
        /// <param name="gameTime">Time passed since the last call to Draw.</param>
        private void DrawSideView(GameTime gameTime)
        {
            float fogStart = MapRenderer.GetFogStart(SideView.Camera);
            // The tile is kept at the origin so the token props, which are placed relative to the
            // origin, line up with its cells.
            tileProp.Position = Vector3.Zero;
            tileProp.SetFog(MapRenderer.FogColor, fogStart, fogStart + MapRenderer.FogRange);
            tileProp.Draw(SideView.Camera);

            foreach (var zombie in zombieProps)
            {
                zombie.Value.Draw(SideView.Camera);
            }

            foreach (var heart in heartProps)
            {
                heart.Value.Draw(SideView.Camera);
            }

            foreach (var bullet in bulletProps)
            {
                bullet.Value.Draw(SideView.Camera);
            }

            gameScreen.SpriteBatch.Begin();
            gameScreen.SpriteBatch.DrawStrokedString(gameScreen.FontLarge, title, titlePosition, Color.White, Color.Black, 1);
            gameScreen.SpriteBatch.End();
        }

        /// <summary>
        ///   Draws buttons on the map for token placement.
        /// </summary>
        private void DrawTokenIcons()
        {
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    var cell = Tile.Cells[r][c];
                    if (!cell.IsSpawnable)
                        continue;

                    var screenPos = gameScreen.MainViewport.Project(
                        MapRenderer.GetPosition(cell),
                        gameScreen.CameraManager.ActiveCamera.Projection,
                        gameScreen.CameraManager.ActiveCamera.View,
                        Matrix.Identity);

                    // Rounding keeps the icons on whole pixels.
                    var drawPos = new Vector2((float)Math.Round(screenPos.X), (float)Math.Round(screenPos.Y));
                    var icons = GetTokenIcons(cell);

                    if ((icons & TokenIcons.Zombie) != 0)
                    {
                        var background = GetZombieIcon(cell);
                        // Using the texture's centre as the origin centres the icon on the cell's
                        // projected point. All icons for a cell share that point.
                        gameScreen.SpriteBatch.Draw(background, drawPos, null, Color.White, 0, background.Bounds.Center.ToVector2(), 1f, SpriteEffects.None, 1f);
                    }

                    if ((icons & TokenIcons.Heart) != 0)
                    {
                        var background = GetHeartIcon(cell);
                        gameScreen.SpriteBatch.Draw(background, drawPos, null, Color.White, 0, background.Bounds.Center.ToVector2(), 1f, SpriteEffects.None, 1f);
                    }

                    if ((icons & TokenIcons.Bullet) != 0)
                    {
                        var background = GetBulletIcon(cell);
                        gameScreen.SpriteBatch.Draw(background, drawPos, null, Color.White, 0, background.Bounds.Center.ToVector2(), 1f, SpriteEffects.None, 1f);
                    }
                }
            }
        }

        /// <summary>
        ///   Gets the cell where the user tapped within the 3x3 tile map.
        /// </summary>
        /// <param name="screenCoordinate">The position the user tapped.</param>
        /// <returns>If applicable, the cell that was selected; otherwise, null.</returns>
        private Cell GetSelectedCell(Vector2 screenCoordinate)
        {
            var ray = gameScreen.GetRay(screenCoordinate);

            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    var cell = Tile.Cells[r][c];
                    if (!cell.IsSpawnable)
                        continue;

                    var cellBox = MapRenderer.GetCellBoundingBox(cell);
                    // Intersects returns null when the ray misses. The first hit in row-major
                    // order wins, not the nearest one.
                    if (cellBox.Intersects(ray) != null)
                    {
                        return cell;
                    }
                }
            }

            return null;
        }

        /// <summary>
        ///   Determines if a token can currently be placed at a location.
        /// </summary>
        /// <param name="location">The location to check.</param>
        /// <returns>If the token can be placed, true; otherwise, false.</returns>
        private bool CanPlaceToken(Location location)
        {
            switch (State)
            {
                case PlaceTokensState.Zombies:
                    if (Zombies.Contains(location))
                        return false;

                    // A zombie may share a cell with a heart or a bullet. Hearts and bullets
                    // exclude each other and themselves.
                    if (Tile.TileData.Zombies - Zombies.Count == 0)
                        return false;
                    break;
                case PlaceTokensState.Hearts:
                    // A cell holds at most one of heart or bullet. PointOfInterest applies the
                    // same rule.
                    if (Hearts.Contains(location) || Bullets.Contains(location))
                        return false;

                    if (Tile.TileData.Life - Hearts.Count == 0)
                        return false;
                    break;
                case PlaceTokensState.Bullets:
                    if (Hearts.Contains(location) || Bullets.Contains(location))
                        return false;

                    if (Tile.TileData.Bullets - Bullets.Count == 0)
                        return false;
                    break;
            }

            return true;
        }

        /// <summary>
        ///   Determines if which token icons to draw for a particular cell.
        /// </summary>
        /// <param name="cell">The cell the user is tapping on.</param>
        /// <returns>The type of token icon to draw.</returns>
        private TokenIcons GetTokenIcons(Cell cell)
        {
            var icons = TokenIcons.None;

            if (!cell.IsSpawnable)
                return TokenIcons.None;

            // && binds tighter than ||, so the icon shows when the cell already has the token or
            // can take it in the current state.
            if (Zombies.Contains(cell.Location) || State == PlaceTokensState.Zombies && CanPlaceToken(cell.Location))
                icons |= TokenIcons.Zombie;

            if (Hearts.Contains(cell.Location) || State == PlaceTokensState.Hearts && CanPlaceToken(cell.Location))
                icons |= TokenIcons.Heart;

            if (Bullets.Contains(cell.Location) || State == PlaceTokensState.Bullets && CanPlaceToken(cell.Location))
                icons |= TokenIcons.Bullet;

            return icons;
        }

        /// <summary>
        ///   Gets the large background for a zombie token icon to draw.
        /// </summary>
        /// <param name="cell">The map cell being drawn.</param>
        /// <returns>The background.</returns>
        private Texture2D GetZombieIcon(Cell cell)
        {
            if (Zombies.Contains(cell.Location)) return gameScreen.MaleZombieIcon.LargeOn;
            return gameScreen.MaleZombieIcon.LargeOff;
        }

        /// <summary>
        ///   Gets the large background for a heart token icon to draw.
        /// </summary>
        /// <param name="cell">The map cell being drawn.</param>
        /// <returns>The background.</returns>
        private Texture2D GetHeartIcon(Cell cell)
        {
            if (Hearts.Contains(cell.Location)) return gameScreen.HeartIcon.LargeOn;
            return gameScreen.HeartIcon.LargeOff;
        }

        /// <summary>
        ///   Gets the large background for a bullet token icon to draw.
        /// </summary>
        /// <param name="cell">The map cell being drawn.</param>
        /// <returns>The background.</returns>
        private Texture2D GetBulletIcon(Cell cell)
        {
            if (Bullets.Contains(cell.Location)) return gameScreen.BulletIcon.LargeOn;
            return gameScreen.BulletIcon.LargeOff;
        }

        /// <summary>
        ///   Applies the current tile placement for the next player.
        /// </summary>
        private void SideView_Ended(object sender, EventArgs e)
        {
            SideView.Ended -= SideView_Ended;

            /* Confirm tile placement and go to the next player. */
            ZombiesGame.Log.Add(ZombiesGame.CurrentPlayer, new PlacePopulatedTileEvent(Tile.Location, Tile.Facing, Zombies, Hearts, Bullets));
            ZombiesGame.Map.RemoveTemporaryTile(Tile, false);

            foreach (var zombie in zombieProps)
            {
                zombie.Value.Dispose();
            }

            foreach (var heart in heartProps)
            {
                heart.Value.Dispose();
            }

            foreach (var bullet in bulletProps)
            {
                bullet.Value.Dispose();
            }

            // Begin clears the token lists but not these dictionaries. Without this clear, stale
            // props would carry over to the next tile, and Automate would skip locations it thinks
            // already have a prop.
            zombieProps.Clear();
            heartProps.Clear();
            bulletProps.Clear();
        }
    }
}
