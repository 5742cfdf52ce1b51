/*
 * Runs the in-game screen of the zombie board game: it owns the 3D camera, routes input, runs a
 * stack of modal views and layers the map, views, point-of-interest markers and a sliding side
 * panel into each frame. Input passes from HandleInput to the front active view, then to POI
 * marker taps, then to drags, arrow keys and pinches, and every camera change ends in
 * UpdateCamera, which builds a look-at view from FocalPoint, CurrentZoomLevel and rotationLevel
 * and hands it to CameraManager. Update starts queued views one at a time when none is active,
 * while AddView pushes a view in front and suspends the previous one, and playerView_Ended removes
 * a finished view and resumes the new front. Draw renders opaque 3D, alpha 3D and 2D passes inside
 * MainViewport, then composites the side panel through a stencil mask. Initialize must run before
 * LoadContent, because LoadContent uses the SideView that Initialize creates.
 */
using System;
using System.Collections.Generic;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Game.Events;
using Belvefen.Zombies.Rendering;
using Belvefen.Zombies.Views;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using MapTile = Belvefen.Zombies.Game.MapTile;

namespace Belvefen.Zombies
{
    /// <summary>
    /// Contains the main game.
    /// </summary>
    class GameScreen : Screen
    {
        #region Constants

        /// <summary>
        /// Defines the distance a pinch must travel for it to be handled.
        /// </summary>
        const float PinchDistanceThreshold = 30;

        /// <summary>
        /// Defines the rotation a pinch must travel for it to be handled.
        /// </summary>
        readonly float PinchRotationThreshold = MathHelper.ToRadians(PinchDistanceThreshold);

        /// <summary>
        /// Bounds in pixels on how far a single touch may move between its previous and current
        /// sample for the move to pan the camera; a move of 5 pixels or less, or of 100 or more,
        /// pans nothing.
        /// </summary>
        const int MinDragDistance = 5;
        const int MaxDragDistance = 100;
        /// <summary>
        /// Pixel distances above the projected head position at which the thought bubble's text or
        /// image is centred; the bubble texture itself sits with its bottom centre on the head.
        /// </summary>
        const int ThoughtTextOffset = 37;
        const int ThoughtImageOffset = 38;

        /// <summary>
        /// World units by which a dragged focal point may pass beyond the map edges that
        /// MapRenderer reports, on both X and Z.
        /// </summary>
        const int ExtraMapBounds = 15;

        /// <summary>
        /// Strongest alpha of the black full-screen overlay drawn while combat is active and the
        /// side panel is visible; it is lerped by SideView.TransitionAmount, so a transition of 0.5
        /// gives alpha 0.25.
        /// </summary>
        const float CombatFadeScreenAlpha = 0.5f;

        #endregion

        #region Public Variables

        /// <summary>
        /// Eye offset from the focal point and up vector for each zoom level, read with
        /// (int)CurrentZoomLevel, so the entry order has to follow the ZoomLevel values. Entries
        /// whose offset points straight up use Vector3.Forward as up, because Vector3.Up would be
        /// parallel to the view direction and could not define a look-at matrix.
        /// </summary>
        public CameraSetting[] CameraSettings = new CameraSetting[]   // indexed by ZoomLevel
        {
            // None (Unused)
            new CameraSetting { },

            // TopDown
            new CameraSetting
            {
                Offset = new Vector3(0, 225f, 0),
                Up = Vector3.Forward
            },

            // Medium
            new CameraSetting 
            { 
                Offset = new Vector3(-10.246f, 115.024f, 31.899f), 
                Up = Vector3.Up
            },

            // Close
            new CameraSetting
            {
                Offset = new Vector3(-18f, 60f, 25.392f),
                Up = Vector3.Up
            },

            // PopulateTile
            new CameraSetting
            {
                Offset = new Vector3(0, 70, 0),
                Up = Vector3.Forward
            },

            // CellSelectionClose
            new CameraSetting
            {
                Offset = new Vector3(0, 60, 25.392f),
                Up = Vector3.Forward
            },

            // CellSelectionMedium
            new CameraSetting
            {
                Offset = new Vector3(0, 115.024f, 31.899f),
                Up = Vector3.Forward
            },

            // CellSelectionFar
            new CameraSetting
            {
                Offset = new Vector3(0, 225, 0),
                Up = Vector3.Forward
            },

            // TileSideView (WinScreen)
            new CameraSetting
            {
                Offset = new Vector3(-25.2f, 54f, 49.5f),
                Up = Vector3.Up
            },          
        };

        /// <summary>
        /// Consumed by Initialize and UpdateCamera: Offset is added to FocalPoint to give the eye
        /// position and Up is the camera's up vector, both before the quarter-turn rotation is
        /// applied.
        /// </summary>
        public struct CameraSetting
        {
            public Vector3 Offset;

            public Vector3 Up;
        }

        /// <summary>
        /// Picks the CameraSettings entry; SetZoom, FocusOn and the zoom in/out helpers change it
        /// and then reapply the camera.
        /// </summary>
        public ZoomLevel CurrentZoomLevel { get; protected set; }

        /// <summary>
        /// Area that the map and 2D overlays are drawn into and that picking and projection use; it
        /// starts as the full device viewport and UpdateViewport rebuilds it from the side panel's
        /// position.
        /// </summary>
        public Viewport MainViewport { get; protected set; }

        /// <summary>
        /// The shared renderer taken from XnaGame in Initialize; this screen sets and clears its
        /// Game, GameScreen and Map links.
        /// </summary>
        public MapRenderer MapRenderer { get; protected set; }

        public CameraManager CameraManager { get; protected set; }

        public SpriteBatch SpriteBatch { get; protected set; }

        public SpriteFont Font { get; protected set; }

        public SpriteFont FontLarge { get; protected set; }

        /// <summary>
        /// Token icons are built in LoadTokenIcons during LoadContent and stay null before that
        /// call.
        /// </summary>
        public TokenIcon BulletIcon { get; protected set; }

        public TokenIcon HeartIcon { get; protected set; }

        public TokenIcon PlayerBlackIcon { get; protected set; }

        public TokenIcon PlayerBlueIcon { get; protected set; }

        public TokenIcon PlayerGreenIcon { get; protected set; }

        public TokenIcon PlayerOrangeIcon { get; protected set; }

        public TokenIcon PlayerRedIcon { get; protected set; }

        public TokenIcon PlayerYellowIcon { get; protected set; }

        public TokenIcon MaleZombieIcon { get; protected set; }

        public TokenIcon FemaleZombieIcon { get; protected set; }

        /// <summary>
        /// Hint textures are loaded in LoadContent and exposed for other code to draw.
        /// </summary>
        public Texture2D HintRotate { get; protected set; }

        public Texture2D HintDrag { get; protected set; }

        /// <summary>
        /// Screen rectangles that DrawPoiMarker nudges POI markers out of; this class only reads
        /// the list.
        /// </summary>
        public List<Rectangle> PoiNoFlyZones { get; protected set; }

        /// <summary>
        /// Quarter turns about the Y axis, indexed by rotationLevel; UpdateCamera transforms both
        /// the eye offset and the up vector by the chosen matrix, so the camera orbits the focal
        /// point in 90-degree steps.
        /// </summary>
        private Matrix[] cameraRotations = new Matrix[] 
        {
            Matrix.Identity,
            Matrix.CreateRotationY(MathHelper.PiOver2),
            Matrix.CreateRotationY(MathHelper.Pi),
            Matrix.CreateRotationY(-MathHelper.PiOver2)
        };

        /// <summary>
        /// One marker per point-of-interest tile name, filled by LoadPoiMarkers. DrawPoiMarkers
        /// looks entries up by MapTile.Name, and HandlePoiInput indexes it directly with the
        /// player's point-of-interest names, so every such name needs an entry here.
        /// </summary>
        public Dictionary<string, PoiMarker> PoiMarkers { get; protected set; }

        /// <summary>
        /// Raised from DrawThoughtBubble on each draw that shows the playable-card image, carrying
        /// the top centre of that image in screen pixels.
        /// </summary>
        public event HintEventHandler DisplayingCardHint;

        #endregion

        #region Private Variables

        /// <summary>
        /// One delegate instance used for both += and -= on each view's Ended event.
        /// </summary>
        readonly EventHandler PlayerView_EndedDelegate;

        /// <summary>
        /// Used to step through the supported camera rotation/angle matrix
        /// levels.
        /// [0] - 0 degrees.
        /// [1] - 90 degrees counter-clockwise.
        /// [2] - 180 degrees.
        /// [3] - 270 degrees counter-clockwise.
        /// </summary>
        int rotationLevel;

        /// <summary>
        /// Backdrops drawn under a POI icon: the off-screen one is rotated to point from the
        /// clamped icon toward the tile's projected position, and the on-screen one is drawn
        /// unrotated.
        /// </summary>
        Texture2D offScreenPoiMarker;

        Texture2D onScreenPoiMarker;

        /// <summary>
        /// Bubble drawn above the current player's head and the image shown in it when a card can
        /// be played.
        /// </summary>
        Texture2D thoughtBubble;
        Texture2D thoughtPlayableCard;

        /// <summary>
        /// Per-tile images for CreateGameThumbnail; the size of genericTileThumbnail sets the grid
        /// cell for every tile, so the four images are laid out as if they share that size.
        /// </summary>
        Texture2D genericTileThumbnail;
        Texture2D namedBuildingThumbnail;
        Texture2D townSquareThumbnail;
        Texture2D helipadThumbnail;

        /// <summary>
        /// Pinch state: the first Pinch gesture records the start positions and angle and sets
        /// isPinching, later Pinch samples overwrite the current positions and deltas, and
        /// PinchComplete compares current with start and clears the flag.
        /// </summary>
        bool isPinching;
        Vector2 pinchStartPosition1;
        Vector2 touchPosition1;
        Vector2 touchDelta1;
        Vector2 pinchStartPosition2;
        Vector2 touchPosition2;
        Vector2 touchDelta2;
        float pinchStartAngle;
        float pinchEndAngle;

        /// <summary>
        /// Starts at -1 so the first positive movement value never matches and the string is always
        /// built on first use.
        /// </summary>
        int lastMovementRemainingValue = -1;
        string movementRemainingString;

        /// <summary>
        /// Used with SpriteBatch in the side panel passes; set up in LoadContent to discard fully
        /// transparent pixels so they neither draw nor write the stencil.
        /// </summary>
        AlphaTestEffect alphaTestEffect;

        /// <summary>
        /// Writes 1 into the stencil buffer wherever a sprite pixel survives the alpha test; used
        /// to draw the side panel background as a mask.
        /// </summary>
        DepthStencilState stencilAlwaysDepthStencilState = new DepthStencilState()
        {
            StencilEnable = true,
            StencilFunction = CompareFunction.Always,
            StencilPass = StencilOperation.Replace,
            ReferenceStencil = 1,
        };

        /// <summary>
        /// Lets a pixel through only where the stencil already holds 1, so the side panel's content
        /// appears only inside the background's opaque shape.
        /// </summary>
        DepthStencilState stencilEqualsDepthStencilState = new DepthStencilState()
        {
            StencilEnable = true,
            StencilFunction = CompareFunction.Equal,
            StencilPass = StencilOperation.Keep,
            ReferenceStencil = 1,
        };

        #endregion

        #region Interface

        /// <summary>
        /// Resolves to the static ZombiesGame.ActiveGame each time it is read.
        /// </summary>
        private ZombiesGame ZombiesGame 
        {
            get 
            { 
                return ZombiesGame.ActiveGame;
            }
        }

        #endregion

        #region POI Variables

        bool _poiEnabled = false;

        /// <summary>
        /// Turning markers on sets every marker's Alpha to 1 at once, so they show at full strength
        /// immediately; turning them off changes nothing here, and Update then sets Alpha to 0 each
        /// frame and calls UpdateAlpha.
        /// </summary>
        public bool PoiEnabled
        {
            get
            {
                return this._poiEnabled;
            }
            set
            {
                // if we're turning on the poi's in this step,
                // immediately show them.
                if (value)
                {
                    foreach (KeyValuePair<string, PoiMarker> kvp in PoiMarkers)
                    {
                        kvp.Value.Alpha = 1;
                    }
                }

                this._poiEnabled = value;
            }
        }

        #endregion

        #region Views

        /// <summary>
        /// Running views with the front one at index 0; only the front view gets input, Update and
        /// draw calls. AddView inserts at the front and suspends the old front, and
        /// playerView_Ended removes a view and resumes the new front.
        /// </summary>
        private List<View> activeViews;

        /// <summary>
        /// Views waiting to start; Update moves the next one into activeViews only when activeViews
        /// is empty, so queued views run one after another.
        /// </summary>
        private Queue<View> playerViewQueue;

        public SideView SideView { get; protected set; }

        public CombatView CombatView { get; protected set; }

        /// <summary>
        /// World point the camera looks at; FocusOn and FocusOnToken(token, bool) set it, drag
        /// panning changes it through FocusOn, and UpdateCamera reads it.
        /// </summary>
        public Vector3 FocalPoint;

        #endregion

        #region Constructor & Initializers

        /// <summary>
        /// Initializes a new instance of the <see cref="GameScreen"/> class.
        /// </summary>
        public GameScreen(ZombiesGame game)
        {
            this.DrawOrder = -1;

            this.activeViews = new List<View>();

            this.playerViewQueue = new Queue<View>();

            this.PoiMarkers = new Dictionary<string, PoiMarker>();
            this.PoiNoFlyZones = new List<Rectangle>();

            this.PlayerView_EndedDelegate = new EventHandler(playerView_Ended);
        }

        public override void Initialize()
        {
            // Captures the full device viewport; UpdateViewport later replaces it with a narrower
            // one.
            this.MainViewport = this.Game.GraphicsDevice.Viewport;

            // create our various views.
            this.SideView = new SideView(this);

            this.CombatView = new CombatView(this);

            this.CameraManager = new CameraManager();
            // A 45-degree field of view with near and far planes at 10 and 1000 world units; the
            // largest zoom offset, 225 units up, stays well inside that range.
            this.CameraManager.ActiveCamera = new Camera(
                MathHelper.PiOver4,
                this.MainViewport.AspectRatio,
                10f, 1000f);

            // previousZoomLevel also starts at CloseUp, so the first UpdateCamera call does not
            // toggle named-building structures.
            this.CurrentZoomLevel = ZoomLevel.CloseUp;

            FocalPoint = Vector3.Zero;

            // set the default camera offset and direction.
            CameraSetting settings = this.CameraSettings[(int)this.CurrentZoomLevel];
            // Places the camera at the CloseUp offset looking at the origin, which is where
            // FocalPoint starts, with no rotation applied, matching rotationLevel 0.
            this.CameraManager.ActiveCamera.LookAt(settings.Offset, Vector3.Zero, settings.Up);

            // UnloadContent clears these links again.
            this.MapRenderer = XnaGame.MapRenderer;
            this.MapRenderer.Game = this.ZombiesGame;
            this.MapRenderer.GameScreen = this;

            // Only taps and pinches are reported as gestures; one-finger drags are read from the
            // raw touch state in HandleCameraInput.
            TouchPanel.EnabledGestures = GestureType.Tap | GestureType.Pinch | GestureType.PinchComplete;
        }

        #endregion

        #region Content Loading

        public override void LoadContent()
        {
            this.SpriteBatch = new SpriteBatch(this.Game.GraphicsDevice);

            this.alphaTestEffect = new AlphaTestEffect(this.Game.GraphicsDevice);

            // Setup up our alpha test effect

            this.alphaTestEffect.AlphaFunction = CompareFunction.Greater;
            // With CompareFunction.Greater against 0, only pixels whose alpha is exactly 0 are
            // discarded.
            this.alphaTestEffect.ReferenceAlpha = 0;

            // A pixel-space orthographic projection with y pointing down, matching SpriteBatch's
            // screen coordinates, so this effect can replace SpriteBatch's own during the side
            // panel passes.
            var projection = Matrix.CreateOrthographicOffCenter(
                0,
                this.Game.GraphicsDevice.Viewport.Width,
                this.Game.GraphicsDevice.Viewport.Height,
                0,
                0,
                1);
            var halfPixelOffset = Matrix.CreateTranslation(-0.5f, -0.5f, 0);

            this.alphaTestEffect.World = Matrix.Identity;
            this.alphaTestEffect.View = Matrix.Identity;
            // With XNA's row-vector matrices the half-pixel translation is applied before the
            // projection, shifting every sprite by half a pixel up and to the left.
            this.alphaTestEffect.Projection = halfPixelOffset * projection;

            // the views load their content.
            this.SideView.LoadContent(this.Content);

            // fonts
            this.Font = this.Content.Load<SpriteFont>("menus/font");
            this.FontLarge = this.Content.Load<SpriteFont>("menus/font_large");
            this.offScreenPoiMarker = this.Content.Load<Texture2D>("poi/poi_marker");
            this.onScreenPoiMarker = this.Content.Load<Texture2D>("poi/poi_onscreen");
            this.thoughtBubble = this.Content.Load<Texture2D>("textures/ui-thought");
            this.thoughtPlayableCard = this.Content.Load<Texture2D>("thoughts/playacard");

            this.genericTileThumbnail = this.Content.Load<Texture2D>("icons/thumbnail-generic_tile");
            this.namedBuildingThumbnail = this.Content.Load<Texture2D>("icons/thumbnail-named_building");
            this.townSquareThumbnail = this.Content.Load<Texture2D>("icons/thumbnail-townsquare");
            this.helipadThumbnail = this.Content.Load<Texture2D>("icons/thumbnail-helipad");

            // Token icons must be loaded before any view draws them.
            LoadTokenIcons();

            // Markers are added to PoiMarkers, which the constructor created.
            LoadPoiMarkers();

            this.HintRotate = this.Content.Load<Texture2D>("textures/hint-tilerotate");
            this.HintDrag = this.Content.Load<Texture2D>("textures/hint-movemap");

            // zombies game
            this.ZombiesGame.MovementRollStarted +=
                new EventHandler(ZombiesGame_MovementRollStarted);

            // UnloadContent removes both subscriptions.
            this.ZombiesGame.PlayerTurnEnded +=
                new PlayerEventHandler(ZombiesGame_PlayerTurnEnded);

            // player
            Player.PlaceTileView = new PlaceTileView(this);
            // Player holds these views statically; UnloadContent sets both back to null.
            Player.PlaceTokensView = new PlaceTokensView(this);

            AudioManager.LoadGameSounds(this.Content);

			MapRenderer.LoadGameContent();
        }

        public override void UnloadContent()
        {
            // Each resource is set to null after it is disposed, so a repeated UnloadContent skips
            // it.
            if (this.SpriteBatch != null)
            {
                this.SpriteBatch.Dispose();
                this.SpriteBatch = null;
            }
            if (this.alphaTestEffect != null)
            {
                this.alphaTestEffect.Dispose();
                this.alphaTestEffect = null;
            }

            // The renderer comes from XnaGame rather than being created here, so its links to this
            // game, screen and map are cleared on unload.
            this.MapRenderer.Game = null;
            this.MapRenderer.GameScreen = null;
            this.MapRenderer.Map = null;

            this.SideView.UnloadContent();

            // A new delegate for the same method and target compares equal to the one added in
            // LoadContent, so this removes that subscription.
            this.ZombiesGame.MovementRollStarted -=
                new EventHandler(ZombiesGame_MovementRollStarted);

            this.ZombiesGame.PlayerTurnEnded -=
                new PlayerEventHandler(ZombiesGame_PlayerTurnEnded);

            Player.PlaceTileView = null;
            Player.PlaceTokensView = null;
        }

        #endregion

        #region Input

        /// <summary>
        /// A paused or input-ignoring game takes no input. Otherwise the front active view gets the
        /// input first, then taps on POI markers, then camera controls; the returned bool reports
        /// whether the input was consumed.
        /// </summary>
        public override bool HandleInput(Input input, GameTime gameTime)
        {
            if (this.ZombiesGame.IsPaused || this.ZombiesGame.IgnoreInput)
            {
                return false;
            }

            if (this.activeViews.Count > 0)
            {
                if (this.activeViews[0].HandleInput(input, gameTime))
                {
                    return true;
                }
            }

            if (this.HandlePoiInput(input, gameTime))
            {
                return true;
            }

            return HandleCameraInput(input, gameTime);
        }

        #endregion

        #region Update and Draw

        public override void Update(GameTime gameTime)
        {
            if (this.ZombiesGame.IsPaused)
            {
                return;
            }

            // CameraManager moves the camera toward the target set by its last MoveTo call.
            this.CameraManager.Update(gameTime);

            // The renderer is given the camera only on frames where CameraManager reports
            // movement.
            if (this.CameraManager.HasMoved)
            {
                this.MapRenderer.Camera = this.CameraManager.ActiveCamera;
            }
            // While combat is active the map is updated only when a refresh of its draw list was
            // requested, as UpdateViewport does.
            if (!this.CombatView.IsActive || this.MapRenderer.RefreshDrawList)
            {
                this.MapRenderer.Update(gameTime);
            }

            // Visible markers run their full update; hidden ones keep Alpha at 0 and only fade.
            foreach (KeyValuePair<string, PoiMarker> kvp in this.PoiMarkers)
            {
                if (this.PoiEnabled)
                {
                    kvp.Value.Update(gameTime);
                }
                else
                {
                    kvp.Value.Alpha = 0;
                    kvp.Value.UpdateAlpha(gameTime);
                }
            }

            // AddView bypasses this queue, so a queued view waits until every pushed view has
            // ended.
            if (this.activeViews.Count == 0 && this.playerViewQueue.Count > 0)
            {
                View newView = this.playerViewQueue.Dequeue();

                this.activeViews.Add(newView);

                // Subscribed before Begin, so an Ended event raised from inside Begin still
                // reaches playerView_Ended.
                newView.Ended += PlayerView_EndedDelegate;

                newView.Begin();
            }
            // Only the front view updates; views behind it stay suspended.
            if (this.activeViews.Count > 0)
            {
                this.activeViews[0].Update(gameTime);
            }

            // CombatView is updated on its own, outside the activeViews stack.
            if (this.CombatView.IsActive)
            {
                this.CombatView.Update(gameTime);
            }

            this.SideView.Update(gameTime);
        }

        /// <summary>
        /// Draw2D later composites SideView.RenderTarget onto the screen, so the panel draws first.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            if (this.SideView.IsVisible)
            {
                this.SideView.Draw(gameTime);
            }

            // Draw2D switches to the full back buffer while compositing the side panel, so the
            // caller's viewport is saved here and restored at the end.
            var orig = this.Game.GraphicsDevice.Viewport;
            this.Game.GraphicsDevice.Viewport = this.MainViewport;
            this.DrawOpaque3D(gameTime);
            this.DrawAlpha3D(gameTime);
            this.Draw2D(gameTime);
            this.Game.GraphicsDevice.Viewport = orig;
        }

        #endregion

        #region PickRay Generation

        /// <summary>
        /// Builds a world-space picking ray by unprojecting the screen point at depth 0, the near
        /// plane, and depth 1, the far plane, through MainViewport and the active camera; the ray
        /// starts on the near plane and its direction is normalized.
        /// </summary>
        public Ray GetRay(Vector2 screenCoordinate)
        {
            Matrix view = CameraManager.ActiveCamera.View;
            Matrix projection = CameraManager.ActiveCamera.Projection;

            Vector3 nearPoint = this.MainViewport.Unproject(new Vector3(screenCoordinate, 0.0f),
                                         projection,
                                         view,
                                         Matrix.Identity);

            Vector3 farPoint = this.MainViewport.Unproject(new Vector3(screenCoordinate, 1.0f),
                                        projection,
                                        view,
                                        Matrix.Identity);

            Vector3 direction = farPoint - nearPoint;
            direction.Normalize();

            return new Ray(nearPoint, direction);
        }

        #endregion

        #region Camera Manager

        /// <summary>
        /// Keeps FocalPoint and the rotation; only the eye offset changes.
        /// </summary>
        public void SetZoom(ZoomLevel zoom)
        {
            this.CurrentZoomLevel = zoom;
            UpdateCamera();
        }

        /// <summary>
        /// The far levels are the ones at which UpdateCamera disables named-building structures and
        /// Draw2D draws neither thought bubbles nor player names.
        /// </summary>
        public static bool IsFarZoom(ZoomLevel zoomLevel)
        {
            switch (zoomLevel)
            {
                case ZoomLevel.TopDown:
                case ZoomLevel.CellSelectionFar:
                    return true;
            }
            return false;
        }

        public static bool IsMediumZoom(ZoomLevel zoomLevel)
        {
            switch (zoomLevel)
            {
                case ZoomLevel.Medium:
                case ZoomLevel.CellSelectionMedium:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a level into the chosen mode keeping only whether it was medium: medium levels give
        /// the mode's medium level and every other level, far ones included, gives the mode's close
        /// level. For example TopDown in CellSelection mode gives CellSelectionClose, and
        /// CellSelectionMedium in Default mode gives Medium.
        /// </summary>
        public static ZoomLevel GetEquivalentZoom(ZoomLevel zoomLevel, ZoomMode zoomMode)
        {
            switch (zoomMode)
            {
                case ZoomMode.CellSelection: // cellselectionclose
                    if (IsMediumZoom(zoomLevel))
                    {
                        return ZoomLevel.CellSelectionMedium;
                    }
                    else
                    {
                        return ZoomLevel.CellSelectionClose;
                    }
                case ZoomMode.Default: // close
                default:
                    if (IsMediumZoom(zoomLevel))
                    {
                        return ZoomLevel.Medium;
                    }
                    else
                    {
                        return ZoomLevel.CloseUp;
                    }
            }
        }

        /// <summary>
        /// The tile, cell and token overloads differ only in how MapRenderer turns the target into
        /// a world position and which zoom they pass; all of them except FocusOnToken(token, bool)
        /// go through FocusOn with snap off.
        /// </summary>
        public void FocusOnTile(MapTile tile)
        {
            FocusOn(MapRenderer.GetPosition(tile), CurrentZoomLevel);
        }

        public void FocusOnTile(Location location)
        {
            FocusOn(MapRenderer.GetTilePosition(location), CurrentZoomLevel);
        }

        public void FocusOnTile(MapTile tile, ZoomLevel zoomLevel)
        {
            FocusOn(MapRenderer.GetPosition(tile), zoomLevel);
        }

        public void FocusOnCell(Cell destination)
        {
            FocusOn(MapRenderer.GetPosition(destination), CurrentZoomLevel);
        }

        /// <summary>
        /// The zoom keeps its medium or close distance but moves into the given mode's camera
        /// family.
        /// </summary>
        public void FocusOnCell(Location location, ZoomMode zoomMode)
        {
            this.FocusOn(MapRenderer.GetCellPosition(location), GetEquivalentZoom(CurrentZoomLevel, zoomMode));
        }

        public void FocusOnToken(Token token)
        {
            FocusOnToken(token, CurrentZoomLevel);
        }

        public void FocusOnToken(Token token, ZoomLevel zoomLevel)
        {
            FocusOn(MapRenderer.GetPosition(token), zoomLevel);
        }

        public void FocusOnToken(Token token, ZoomMode zoomMode)
        {
            FocusOn(MapRenderer.GetPosition(token), GetEquivalentZoom(CurrentZoomLevel, zoomMode));
        }

        /// <summary>
        /// Moves only the focal point, to the token's cell rather than the token's own position,
        /// keeping the current zoom; immediately is passed to CameraManager.MoveTo as its snap
        /// argument.
        /// </summary>
        public void FocusOnToken(Token token, bool immediately)
        {
            this.FocalPoint = MapRenderer.GetPosition(token.Cell);
            UpdateCamera(immediately);
        }

        /// <summary>
        /// Sets the focal point and zoom together, then reapplies the camera once.
        /// </summary>
        void FocusOn(Vector3 position, ZoomLevel zoomLevel)
        {
            this.FocalPoint = position;
            this.CurrentZoomLevel = zoomLevel;
            UpdateCamera();
        }

        /// <summary>
        /// Steps one level closer within the same family. CloseUp, CellSelectionClose and levels
        /// outside both families, such as PopulateTile, give None, which ZoomCameraIn treats as no
        /// change.
        /// </summary>
        static ZoomLevel GetCloserZoomLevel(ZoomLevel zoomLevel)
        {
            switch (zoomLevel)
            {
                case ZoomLevel.TopDown:
                    return ZoomLevel.Medium;
                case ZoomLevel.Medium:
                    return ZoomLevel.CloseUp;
                case ZoomLevel.CellSelectionFar:
                    return ZoomLevel.CellSelectionMedium;
                case ZoomLevel.CellSelectionMedium:
                    return ZoomLevel.CellSelectionClose;
            }
            return ZoomLevel.None;
        }

        /// <summary>
        /// The reverse of GetCloserZoomLevel; TopDown, CellSelectionFar and levels outside both
        /// families give None.
        /// </summary>
        static ZoomLevel GetFartherZoomLevel(ZoomLevel zoomLevel)
        {
            switch (zoomLevel)
            {
                case ZoomLevel.CloseUp:
                    return ZoomLevel.Medium;
                case ZoomLevel.Medium:
                    return ZoomLevel.TopDown;
                case ZoomLevel.CellSelectionClose:
                    return ZoomLevel.CellSelectionMedium;
                case ZoomLevel.CellSelectionMedium:
                    return ZoomLevel.CellSelectionFar;
            }
            return ZoomLevel.None;
        }

        /// <summary>
        /// The zoom level UpdateCamera last applied, used to detect crossings into and out of far
        /// zoom.
        /// </summary>
        ZoomLevel previousZoomLevel = ZoomLevel.CloseUp;

        /// <summary>
        /// At the closest level of its family, or in a level outside both families, nothing changes
        /// and the camera is not reapplied.
        /// </summary>
        void ZoomCameraIn()
        {
            ZoomLevel newZoomLevel = GetCloserZoomLevel(CurrentZoomLevel);
            if (newZoomLevel != ZoomLevel.None)
            {
                CurrentZoomLevel = newZoomLevel;
                UpdateCamera();
            }
        }

        void ZoomCameraOut()
        {
            ZoomLevel newZoomLevel = GetFartherZoomLevel(CurrentZoomLevel);
            if (newZoomLevel != ZoomLevel.None)
            {
                CurrentZoomLevel = newZoomLevel;
                UpdateCamera();
            }
        }

        /// <summary>
        /// rotationLevel wraps between 0 and 3, so four presses in the same direction return to the
        /// starting view.
        /// </summary>
        void RotateCameraLeft()
        {
            rotationLevel--;
            if (rotationLevel < 0)
            {
                rotationLevel = 3;
            }
            UpdateCamera();
        }

        void RotateCameraRight()
        {
            rotationLevel++;
            if (rotationLevel > 3)
            {
                rotationLevel = 0;
            }
            UpdateCamera();
        }

        /// <summary>
        /// Reapplies the camera from the stored quarter-turn; the pinch handler instead passes a
        /// matrix that adds a live rotation on top.
        /// </summary>
        void UpdateCamera()
        {
            UpdateCamera(ref cameraRotations[rotationLevel], false);
        }

        void UpdateCamera(bool snap)
        {
            UpdateCamera(ref cameraRotations[rotationLevel], snap);
        }

        void UpdateCamera(ref Matrix rotation, bool snap)
        {
            // Structures are toggled only when the zoom crosses between the far levels and the
            // rest; moving within either group leaves them as they are.
            if (this.previousZoomLevel != CurrentZoomLevel)
            {
                // Entering a far zoom disables the structures of every placed named building with
                // reason ZoomedOut, and leaving one enables them with the same reason.
                if (IsFarZoom(CurrentZoomLevel) && !IsFarZoom(this.previousZoomLevel))
                {
                    foreach (MapTile mapTile in this.ZombiesGame.Map.PlacedTiles)
                    {
                        if (mapTile.TileData.IsNamedBuilding)
                        {
                            this.MapRenderer.DisableStructures(mapTile, DisableStructureReasons.ZoomedOut);
                        }
                    }
                }
                else if (IsFarZoom(this.previousZoomLevel) && !IsFarZoom(CurrentZoomLevel))
                {
                    foreach (MapTile mapTile in this.ZombiesGame.Map.PlacedTiles)
                    {
                        if (mapTile.TileData.IsNamedBuilding)
                        {
                            this.MapRenderer.EnableStructures(mapTile, DisableStructureReasons.ZoomedOut);
                        }
                    }
                }
                // Recorded only after the toggling, so the next call compares against this level.
                this.previousZoomLevel = CurrentZoomLevel;
            }

            // Example: CloseUp at rotationLevel 0 with FocalPoint (100, 0, 50) gives an eye at
            // (82, 60, 75.392); at rotationLevel 2 the offset's X and Z flip sign, giving (118,
            // 60, 24.608).
            CameraSetting settings = CameraSettings[(int)CurrentZoomLevel];
            Vector3 eye = FocalPoint + Vector3.Transform(settings.Offset, rotation);
            Vector3 up = Vector3.Transform(settings.Up, rotation);
            Matrix view = Matrix.CreateLookAt(eye, FocalPoint, up);

            Quaternion viewQuaternion;
            // The orientation is handed over as a quaternion taken from the view matrix, together
            // with the eye position, and snap is forwarded unchanged.
            Quaternion.CreateFromRotationMatrix(ref view, out viewQuaternion);
            
            CameraManager.MoveTo(viewQuaternion, eye, snap);
        }

        #endregion

        /// <summary>
        /// MainViewport runs from the left edge to halfway across the side panel's border, clamped
        /// to the back buffer width; the camera's aspect ratio follows and the renderer rebuilds
        /// its draw list. Example: SideView.X 600 with a 40-pixel border gives a width of 620, and
        /// an X beyond the back buffer clamps to the full width.
        /// </summary>
        public void UpdateViewport()
        {
            this.MainViewport = new Viewport(0, 0,
                (int)MathHelper.Clamp(this.SideView.X + (this.SideView.Border.Width / 2), 0, this.Game.GraphicsDevice.PresentationParameters.BackBufferWidth),
                this.Game.GraphicsDevice.PresentationParameters.BackBufferHeight);

            this.CameraManager.ActiveCamera.AspectRatio = this.MainViewport.AspectRatio;
            this.MapRenderer.RefreshDrawList = true;
        }

        #region View Queue

        /// <summary>
        /// The view starts only once activeViews is empty; see Update.
        /// </summary>
        public void QueueView(View view)
        {
            this.playerViewQueue.Enqueue(view);
        }

        /// <summary>
        /// Pushes a view in front of whatever is running; when it ends, playerView_Ended resumes
        /// the view that was suspended here, if it is still at the front.
        /// </summary>
        public void AddView(View view)
        {
            if (this.activeViews.Count > 0)
            {
                // Only the current front view is suspended; views further back stay in the state
                // they already had.
                this.activeViews[0].Suspend();
            }

            this.activeViews.Insert(0, view);

            // listen for this guy to end, 
            // signalling that we should dequeue from the queue.
            view.Ended += PlayerView_EndedDelegate;

            // start it up.
            view.Begin();
        }

        #endregion

        #region Internal Helpers

        // These could be generated programatically.

        void LoadTokenIcons()
        {
            this.BulletIcon = new TokenIcon(this.Content, "icon-bullet");
            this.HeartIcon = new TokenIcon(this.Content, "icon-heart");

            this.PlayerBlackIcon = new TokenIcon(this.Content, "player_black");
            this.PlayerBlueIcon = new TokenIcon(this.Content, "player_blue");
            this.PlayerGreenIcon = new TokenIcon(this.Content, "player_green");
            this.PlayerOrangeIcon = new TokenIcon(this.Content, "player_orange");
            this.PlayerRedIcon = new TokenIcon(this.Content, "player_red");
            this.PlayerYellowIcon = new TokenIcon(this.Content, "player_yellow");

            this.MaleZombieIcon = new TokenIcon(this.Content, "icon-zombie1");
            this.FemaleZombieIcon = new TokenIcon(this.Content, "icon-zombie2");
        }

        /// <summary>
        /// These names are tile names: DrawPoiMarkers matches them against MapTile.Name, and each
        /// texture loads from "poi/" plus the same name.
        /// </summary>
        void LoadPoiMarkers()
        {
            LoadPoiMarker("town_square");
            LoadPoiMarker("helipad_civilian");
            LoadPoiMarker("army_surplus_store");
            LoadPoiMarker("drug_store");
            LoadPoiMarker("fire_station");
            LoadPoiMarker("florist_shop");
            LoadPoiMarker("gas_station");
            LoadPoiMarker("hardware_store");
            LoadPoiMarker("hospital");
            LoadPoiMarker("lawn_and_garden_store");
            LoadPoiMarker("police_station");
            LoadPoiMarker("skate_shop");
            LoadPoiMarker("sporting_goods_store");
            this.LoadPoiMarker("toy_store");
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so each name may appear only once in
        /// LoadPoiMarkers.
        /// </summary>
        void LoadPoiMarker(string name)
        {
            PoiMarker marker = new PoiMarker(name, Content.Load<Texture2D>("poi/" + name));
            this.PoiMarkers.Add(name, marker);
        }

        /// <summary>
        /// Each 3D pass draws the map first, then the front active view, then the side panel when
        /// it is visible; DrawAlpha3D keeps the same order.
        /// </summary>
        void DrawOpaque3D(GameTime gameTime)
        {
            this.MapRenderer.DrawOpaque3D();
            if (this.activeViews.Count > 0)
            {
                this.activeViews[0].DrawOpaque3D(gameTime);
            }
            if (this.SideView.IsVisible)
            {
                this.SideView.DrawOpaque3D(gameTime);
            }
        }

        void DrawAlpha3D(GameTime gameTime)
        {

            this.MapRenderer.DrawAlpha3D();
            if (this.activeViews.Count > 0)
            {
                this.activeViews[0].DrawAlpha3D(gameTime);
            }
            if (this.SideView.IsVisible)
            {
                this.SideView.DrawAlpha3D(gameTime);
            }
        }

        /// <summary>
        /// Layers in this order: POI markers, then the renderer's 2D sprites, then the front view's
        /// overlay with the thought bubble or player names, and last the side panel composite, so
        /// each later layer draws over the earlier ones.
        /// </summary>
        void Draw2D(GameTime gameTime)
        {


            // Markers get their own batch with default settings, drawn before everything else in
            // this pass.
            if (this.PoiEnabled)
            {
                this.SpriteBatch.Begin();

                this.DrawPoiMarkers();

                this.SpriteBatch.End();
            }

            // BackToFront sorts the renderer's sprites by layer depth within this batch only.
            this.SpriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.AlphaBlend);
            this.MapRenderer.Draw2D();
            this.SpriteBatch.End();

            this.SpriteBatch.Begin();

            if (this.activeViews.Count > 0)
            {
                this.activeViews[0].Draw2D(gameTime);
            }

            // The && short-circuits, so at a far zoom DrawThoughtBubble is not called at all;
            // player names are drawn only when no bubble was drawn and the current player is
            // human.
            if (!IsFarZoom(this.CurrentZoomLevel) && this.DrawThoughtBubble() == false)
            {
                if (this.ZombiesGame.CurrentPlayer is HumanPlayer)
                {
                    foreach (Player player in this.ZombiesGame.Players)
                    {
                        // Names are drawn for every player, not just the current one, each from
                        // its own prop.
                        HumanProp prop = this.MapRenderer.GetProp(player);
                        prop.DrawName(this.CameraManager.ActiveCamera, this.SpriteBatch, this.Font);
                    }
                }
            }

            SpriteBatch.End();

            // Last drawing step if the side view is open -- Draw off screen map backdrop

            if (this.SideView.IsVisible)
            {
                // The panel sits at SideView.X, the right edge of the narrowed MainViewport, so
                // this step draws over the full back buffer.
                this.Game.GraphicsDevice.Viewport = new Viewport(this.Game.GraphicsDevice.PresentationParameters.Bounds);
                // Clears only the stencil, to 0, so the mask starts empty while colour and depth
                // stay as drawn.
                this.Game.GraphicsDevice.Clear(ClearOptions.Stencil, Color.Black, 0, 0);

                // During combat the whole screen, map included, is darkened before the panel draws
                // over it.
                if (this.CombatView.IsActive)
                {
                    SpriteBatch.Begin();
                    SpriteBatch.Draw(this.MapRenderer.blankTexture,
                        this.Game.GraphicsDevice.PresentationParameters.Bounds,
                        new Color(0, 0, 0) * MathHelper.Lerp(0, GameScreen.CombatFadeScreenAlpha, this.SideView.TransitionAmount));
                    SpriteBatch.End();
                }

                // Immediate mode with the alpha-test effect draws the background and writes 1 into
                // the stencil wherever its alpha is above 0.
                SpriteBatch.Begin(SpriteSortMode.Immediate, null, null, this.stencilAlwaysDepthStencilState, null, this.alphaTestEffect);

                SpriteBatch.Draw(this.SideView.Background,
                    new Vector2(this.SideView.X, 0),
                    Color.White);

                SpriteBatch.End();

                // The panel's rendered content is drawn at the same position but only where the
                // background wrote 1, which clips it to the background's shape.
                SpriteBatch.Begin(SpriteSortMode.Immediate, null, null, this.stencilEqualsDepthStencilState, null, this.alphaTestEffect);

                SpriteBatch.Draw(this.SideView.RenderTarget,
                    new Vector2(this.SideView.X, 0),
                    Color.White);

                SpriteBatch.End();

                // Draw Side Border

                SpriteBatch.Begin();
                // The border is drawn last and without the stencil, so it sits on top of both the
                // panel and the map.
                SpriteBatch.Draw(SideView.Border,
                    new Vector2(this.SideView.X, 0),
                    Color.White);
                SpriteBatch.End();
            }
        }

        /// <summary>
        /// Draws the thought bubble over the current player: an alert, the movement
        /// remaining, or a playable card hint.
        /// </summary>
        /// <returns>True if a thought bubble was drawn.</returns>
        bool DrawThoughtBubble()
        {
            // One bubble at most, in this order: "!" when the player's cell has an aggressive
            // zombie, else the movement remaining, else the card image for a human who has not yet
            // played an event card this turn.
            string drawText = null;
            Texture2D drawImage = null;

            Player player = this.ZombiesGame.CurrentPlayer;
            if (player.Token.Cell.HasAggressiveZombie)
            {
                drawText = "!";
            }
            else if (player.MovementRemaining > 0)
            {
                // cache the movement remaining string so that we can use it for the entire turn.
                if (this.lastMovementRemainingValue != player.MovementRemaining)
                {
                    // The cached number changes only when the movement remaining does, so a new
                    // string is built once per change rather than on every frame.
                    this.lastMovementRemainingValue = player.MovementRemaining;
                    this.movementRemainingString = player.MovementRemaining.ToString();
                }
                drawText = this.movementRemainingString;
            }
            else if (player is HumanPlayer && !player.HasPlayedEventCard)
            {
                // The first card that has its required location and reports Played from IsPlayable
                // with a null second argument shows the card image.
                foreach (EventCard card in player.Hand)
                {
                    bool hasEligibleLocation = card.HasRequiredLocation;
                    if (hasEligibleLocation && card.IsPlayable(player, null) == EventCardResult.Played)
                    {
                        drawImage = this.thoughtPlayableCard;
                        break;
                    }
                }
                // No playable card means no bubble; returning false lets Draw2D draw player names
                // instead.
                if (drawImage == null)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // The bubble is anchored at the projected position of the prop's head bone, with its
            // bottom centre on that point.
            HumanProp prop = this.MapRenderer.GetProp(player);
            Vector3 worldPosition = prop.GetBoneWorldPosition("head");
            Vector3 onScreenPosition = this.MainViewport.Project(
                worldPosition,
                this.CameraManager.ActiveCamera.Projection,
                this.CameraManager.ActiveCamera.View,
                Matrix.Identity);

            SpriteBatch.Draw(
                this.thoughtBubble,
                       new Vector2(onScreenPosition.X - (this.thoughtBubble.Width / 2), onScreenPosition.Y - this.thoughtBubble.Height),
                       Color.White);

            // Example: a head projected at (400, 300) centres the text at (400, 263), 37 pixels
            // above.
            if (drawText != null)
            {
                Vector2 textSize = this.FontLarge.MeasureString(drawText);
                SpriteBatch.DrawString(
                    this.FontLarge,
                    drawText,
                    new Vector2(onScreenPosition.X - (textSize.X / 2), onScreenPosition.Y - GameScreen.ThoughtTextOffset - (textSize.Y / 2)),
                    Color.Black);
            }
            else if (drawImage != null)
            {
                // The image is centred 38 pixels above the head point.
                Vector2 imageLocation = new Vector2(
                    onScreenPosition.X - (drawImage.Width / 2),
                    onScreenPosition.Y - GameScreen.ThoughtImageOffset - (drawImage.Height / 2));

                SpriteBatch.Draw(drawImage, imageLocation, Color.White);
                if (drawImage == this.thoughtPlayableCard)
                {
                    // The event is copied to a local before the null check, so the handler list
                    // cannot change between the check and the call.
                    HintEventHandler h = DisplayingCardHint;
                    if (h != null)
                    {
                        h(this, new HintEventArgs(imageLocation + new Vector2(drawImage.Width / 2, 0)));
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Markers appear only on a human player's turn, and only for placed tiles whose name has a
        /// marker and is in that player's point-of-interest list.
        /// </summary>
        void DrawPoiMarkers()
        {
            HumanPlayer player = this.ZombiesGame.CurrentPlayer as HumanPlayer;
            if (player == null)
            {
                return;
            }

            List<string> pointsOfInterest = player.GetPointsOfInterest();

            foreach (MapTile tile in this.ZombiesGame.Map.PlacedTiles)
            {
                if (this.PoiMarkers.ContainsKey(tile.Name))
                {
                    // this is a poi tile, see if we have it in our list of poi'd tiles.
                    bool isPoi = false;
                    foreach (string poi in pointsOfInterest)
                    {
                        if(tile.Name == poi)
                        {
                            isPoi = true;
                            break;
                        }
                    }

                    if (isPoi)
                    { 
                        BoundingBox bounds = MapRenderer.GetTileBoundingBox(tile.Location);
                        // Flattening Min.Y to 0 moves the centre down to half the tile's height;
                        // for a box spanning Y 2 to 10 it then spans 0 to 10, giving a centre Y of
                        // 5.
                        bounds.Min.Y = 0;

                        Vector3 pt = (bounds.Min + bounds.Max) / 2;

                        Vector3 onscreenPosition = this.MainViewport.Project(
                            pt,
                            this.CameraManager.ActiveCamera.Projection,
                            this.CameraManager.ActiveCamera.View,
                            Matrix.Identity);

                        // Don't want to draw a marker in the opposite direction of the camera,
                        // so if the camera is behind the tile we're drawing, flip it. The 
                        // onscreen + offscreen logic will handle drawing an onscreen icon if this
                        // moves the icon onscreen.
                        if (onscreenPosition.Z > 1)
                        {
                            onscreenPosition.X = 2 * this.MainViewport.Bounds.Center.X - onscreenPosition.X;   // mirrored about the view's centre
                            // Example: with the viewport centred at (320, 240), a projection at
                            // (100, 50) becomes (540, 430).
                            onscreenPosition.Y = 2 * this.MainViewport.Bounds.Center.Y - onscreenPosition.Y;
                        }

                        // Rounded to whole pixels for the rectangle arithmetic in DrawPoiMarker.
                        Point location = new Point()
                            {
                                X = (int)Math.Round(onscreenPosition.X),
                                Y = (int)Math.Round(onscreenPosition.Y)
                            };
                        this.DrawPoiMarker(this.PoiMarkers[tile.Name], location);
                    }
                }
            }
        }

        /// <summary>
        /// Clamps an icon rectangle centred on the projected location into the viewport, then steps
        /// it out of the no-fly zones; any adjustment marks the marker off-screen. The final
        /// position and on-screen flag are stored on the marker, and HandlePoiInput hit-tests taps
        /// against that position.
        /// </summary>
        void DrawPoiMarker(PoiMarker poi, Point location)
        {
            Viewport viewport = this.MainViewport;

            Texture2D icon = poi.Icon;
            bool isOffscreen = false;

            Rectangle iconBounds = icon.Bounds;
            // The icon's own size is used for the rectangle, not the backdrop's.
            iconBounds.Location = new Point(location.X - (icon.Width / 2), location.Y - (icon.Height / 2));

            // Ensure that the onscreen draw version of this icon is on the screen.
            if (iconBounds.Left < viewport.Bounds.Left)
            {
                // Example in an 800-wide viewport starting at 0 with a 32-pixel icon: a location
                // at x -50 gives X -66, clamped to 0; a location at x 790 gives a Right of 806, so
                // X becomes 768.
                iconBounds.X = viewport.Bounds.Left;
                isOffscreen = true;
            }
            else if (iconBounds.Right > viewport.Bounds.Right)
            {
                iconBounds.X = viewport.Bounds.Right - iconBounds.Width;
                isOffscreen = true;
            }

            if (iconBounds.Top < viewport.Bounds.Top)
            {
                iconBounds.Y = viewport.Bounds.Top;
                isOffscreen = true;
            }
            else if (iconBounds.Bottom > viewport.Bounds.Bottom)
            {
                iconBounds.Y = viewport.Bounds.Bottom - iconBounds.Height;
                isOffscreen = true;
            }

            // Push the icon out of the no-fly zones
            int iconPadding = 20;
            // For each zone, the icon moves one pixel per step away from whichever screen edges
            // the zone lies within 20 pixels of: a zone near the left edge pushes it right, one
            // near the bottom pushes it up. The loop ends when the icon no longer overlaps that
            // zone or a step leaves it where it was.
            foreach (Rectangle bounds in this.PoiNoFlyZones)
            {
                while (iconBounds.Intersects(bounds))
                {
                    isOffscreen = true;
                    Point start = iconBounds.Location;

                    Rectangle.Intersect(iconBounds, bounds);

                    // move the icon to the next closest bounds
                    if (bounds.X <= iconPadding)
                    {
                        iconBounds.X++;
                    }
                    if (bounds.X + bounds.Width >= viewport.Bounds.Width - iconPadding)
                    {
                        iconBounds.X--;
                    }

                    if (bounds.Y <= iconPadding)
                    {
                        iconBounds.Y++;
                    }
                    if (bounds.Y + bounds.Height >= viewport.Bounds.Height - iconPadding)
                    {
                        iconBounds.Y--;
                    }

                    // a zone touching no screen edge gives no way out
                    if (iconBounds.Location == start)
                    {
                        break;
                    }
                }
            }
            // Stored on the marker so HandlePoiInput can hit-test taps against where the icon was
            // last drawn.
            poi.Position = iconBounds.Location.ToVector2();

            poi.IsOnscreen = !isOffscreen;

            if (isOffscreen)
            {
                icon = this.offScreenPoiMarker;
            }
            else
            {
                icon = this.onScreenPoiMarker;
            }

            float rotation;
            if (isOffscreen)
            {
                // The backdrop is rotated by the angle from its own centre to the true projected
                // location, so it points toward the tile.
                rotation = MeasureAngle(poi.Position + icon.Bounds.Center.ToVector2(), location.ToVector2());
            }
            else
            {
                rotation = 0f;
            }

            Color alpha = Color.White * poi.Alpha;
            // The backdrop rotates about its own centre and is placed so that, unrotated, its
            // top-left meets the icon's top-left; the POI icon is then drawn unrotated on top with
            // the same alpha.
            this.SpriteBatch.Draw(
                icon, 
                poi.Position + icon.Bounds.Center.ToVector2(),
                null, 
                alpha, 
                rotation, 
                icon.Bounds.Center.ToVector2(), 
                1, 
                SpriteEffects.None, 
                1);

            this.SpriteBatch.Draw(poi.Icon, poi.Position, alpha);
        }

        /// <summary>
        /// Hit-tests tap gestures against the rectangles left by the last DrawPoiMarker calls and
        /// focuses the camera on the tapped tile. A tap on a marker whose tile is not found moves
        /// on to the next name, and a non-human current player ends the check with false.
        /// </summary>
        bool HandlePoiInput(Input input, GameTime gameTime)
        {
            if (!this.PoiEnabled)
            {
                return false;
            }

            foreach (GestureSample gs in input[0].Gestures)
            {
                if (gs.GestureType == GestureType.Tap)
                {
                    HumanPlayer player = this.ZombiesGame.CurrentPlayer as HumanPlayer;
                    if (player == null)
                    {
                        return false;
                    }
                    List<string> pointsOfInterest = player.GetPointsOfInterest();

                    // which poi did we tap?
                    foreach (string name in pointsOfInterest)
                    {
                        // The indexer needs a PoiMarkers entry for every name the player returns.
                        PoiMarker marker = PoiMarkers[name];
                        // The rectangle uses the POI icon's size, not the larger backdrop's.
                        Rectangle rect = new Rectangle()
                        {
                            X = (int)marker.Position.X,
                            Y = (int)marker.Position.Y,
                            Width = marker.Icon.Width,
                            Height = marker.Icon.Height
                        };

                        if (rect.Contains((int)gs.Position.X, (int)gs.Position.Y))
                        {
                            // focus on the appropriate tile.
                            MapTile tile = this.ZombiesGame.Map.GetTile(name);
                            if (tile != null)
                            {
                                this.FocusOnTile(tile);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Camera input is ignored during combat and on non-human turns. A one-finger drag pans,
        /// each arrow key acts on the frame it goes down, and pinches preview a rotation live and
        /// on completion rotate a quarter turn, zoom one level or snap back.
        /// </summary>
        bool HandleCameraInput(Input input, GameTime gameTime)
        {
            if (this.CombatView.IsActive)
            {
                return false;
            }

            if (!(Belvefen.Zombies.Game.ZombiesGame.ActiveGame.CurrentPlayer is HumanPlayer))
            {
                return false;
            }

            TouchCollection touchCollection = input[0].CurrentTouchState;
            if (touchCollection.Count == 1)
            {
                TouchLocation newPosition = input[0].CurrentTouchState[0];
                // The press position is kept so later moves can tell whether the drag started over
                // the side panel.
                if (newPosition.State == TouchLocationState.Pressed)
                {
                    this.touchPosition1 = touchCollection[0].Position;
                }
                else if (touchCollection[0].State == TouchLocationState.Moved)
                {
                    TouchLocation oldPosition;
                    newPosition = input[0].CurrentTouchState[0];
                    if (newPosition.TryGetPreviousLocation(out oldPosition))
                    {
                        Vector2 oldPoint = oldPosition.Position;
                        Vector2 newPoint = newPosition.Position;

                        // A drag that started right of the panel's left edge belongs to the panel
                        // and is left unhandled here.
                        if (this.SideView.IsVisible && this.touchPosition1.X > this.SideView.X)
                        {
                            return false;
                        }

                        // The distance is measured between this frame's and the previous sample,
                        // not from where the touch began.
                        float distance = Vector2.Distance(oldPoint, newPoint);
                        if (distance > GameScreen.MinDragDistance && distance < GameScreen.MaxDragDistance)
                        {
                            Matrix view = CameraManager.ActiveCamera.View;
                            Matrix projection = CameraManager.ActiveCamera.Projection;

                            // Both screen points are unprojected at depth 0, on the near plane,
                            // and the difference is flattened onto the ground plane; the
                            // near-plane difference is multiplied by 19 to give the pan in world
                            // units.
                            Vector3 start = this.MainViewport.Unproject(
                                new Vector3(oldPoint, 0),
                                projection,
                                view,
                                Matrix.Identity);

                            Vector3 end = this.MainViewport.Unproject(
                                new Vector3(newPoint, 0),
                                projection,
                                view,
                                Matrix.Identity);

                            Vector3 delta = end - start;
                            delta.Y = 0;

                            const float speedModifier = 19f;
                            Vector3 movement = delta * speedModifier;

                            // Subtracting makes the map follow the finger: dragging right moves
                            // the focal point the opposite way in world space.
                            Vector3 newFocalPoint = this.FocalPoint - movement;

                            // Example: with a map Left of -100 and Right of 200, X is held between
                            // -115 and 215.
                            newFocalPoint.X = MathHelper.Clamp(newFocalPoint.X,
                                MapRenderer.Left - GameScreen.ExtraMapBounds,
                                MapRenderer.Right + GameScreen.ExtraMapBounds);

                            newFocalPoint.Z = MathHelper.Clamp(newFocalPoint.Z,
                                MapRenderer.Top - GameScreen.ExtraMapBounds,
                                MapRenderer.Bottom + GameScreen.ExtraMapBounds);

                            // Goes through FocusOn, so the move is animated rather than snapped.
                            this.FocusOn(newFocalPoint, this.CurrentZoomLevel);
                            return true;
                        }
                    }
                }
            }

            // Each arrow key acts only on the frame its state changes from up to down, so holding
            // a key zooms or rotates once; only the first key found pressed in this order is
            // handled.
            Microsoft.Xna.Framework.Input.KeyboardState previousKeyboardState = input[0].PreviousKeyboardState;
            if (previousKeyboardState.IsKeyUp(Microsoft.Xna.Framework.Input.Keys.Up))
            {
                KeyboardState keyboardState = input[0].CurrentKeyboardState;
                if (keyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Up))
                {
                    ZoomCameraIn();
                    return true;
                }
            }

            if (input[0].PreviousKeyboardState.IsKeyUp(Microsoft.Xna.Framework.Input.Keys.Down))
            {
                if (input[0].CurrentKeyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Down))
                {
                    ZoomCameraOut();
                    return true;
                }
            }

            if (input[0].PreviousKeyboardState.IsKeyUp(Microsoft.Xna.Framework.Input.Keys.Left))
            {
                KeyboardState keyboardState = input[0].CurrentKeyboardState;
                if (keyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Left))
                {
                    RotateCameraLeft();
                    return true;
                }
            }

            if (input[0].PreviousKeyboardState.IsKeyUp(Microsoft.Xna.Framework.Input.Keys.Right))
            {
                if (input[0].CurrentKeyboardState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.Right))
                {
                    RotateCameraRight();
                    return true;
                }
            }

            foreach (GestureSample gs in input[0].Gestures)
            {
                switch (gs.GestureType)
                {
                    case GestureType.Pinch:
                        // Each Pinch sample refreshes the current finger positions that
                        // PinchComplete later compares with the start.
                        this.touchPosition1 = gs.Position;
                        this.touchDelta1 = gs.Delta;
                        this.touchPosition2 = gs.Position2;
                        this.touchDelta2 = gs.Delta2;

                        // Possible user interactions.
                        // Only care about zoom -level and camera-angle changes.
                        // Scale 
                        //    1)  moving out.
                        //    2)  moving in.
                        // Rotate
                        //    3)  rotating left.
                        //    4)  rotating right.

                        if (this.isPinching)
                        {
                            // While pinching, the change in angle of the line between the two
                            // fingers, clamped to a quarter turn either way, is added on top of
                            // the stored quarter-turn, so the camera previews the rotation without
                            // changing rotationLevel. Pinch samples then fall through and the
                            // method returns false.
                            this.pinchEndAngle = MeasureAngle(this.touchPosition1, this.touchPosition2);

                            float lineAngleDifference = AngleDifference(this.pinchStartAngle, this.pinchEndAngle);

                            Matrix totalRotation = Matrix.Multiply(
                                this.cameraRotations[this.rotationLevel],
                                Matrix.CreateRotationY(MathHelper.Clamp(lineAngleDifference, -MathHelper.PiOver2, MathHelper.PiOver2)));

                            UpdateCamera(ref totalRotation, false);
                        }
                        else
                        {
                            // The first Pinch sample only records the starting state.
                            this.pinchStartPosition1 = this.touchPosition1;
                            this.pinchStartPosition2 = this.touchPosition2;
                            this.pinchStartAngle = MeasureAngle(this.touchPosition1, this.touchPosition2);
                            this.isPinching = true;
                        }
                        break;

                    case GestureType.PinchComplete:
                        float startDistance = Vector2.Distance(this.pinchStartPosition1, this.pinchStartPosition2);
                        float endDistance = Vector2.Distance(this.touchPosition1, this.touchPosition2);

                        this.pinchEndAngle = MeasureAngle(this.touchPosition1, this.touchPosition2);

                        float totalDistanceMoved = Vector2.Distance(this.pinchStartPosition1, this.touchPosition1) +
                            Vector2.Distance(this.pinchStartPosition2, this.touchPosition2);

                        float angleDifference = AngleDifference(this.pinchStartAngle, this.pinchEndAngle);
                        // Rotation wins over zoom: a turn of more than 30 degrees, about 0.52
                        // radians, steps rotationLevel once, left for a negative difference and
                        // right for a positive one.
                        if (Math.Abs(angleDifference) > this.PinchRotationThreshold)
                        {
                            if (angleDifference < 0)
                            {
                                RotateCameraLeft();
                            }
                            else
                            {
                                RotateCameraRight();
                            }
                        }
                        else if (totalDistanceMoved > PinchDistanceThreshold && 
                            Math.Abs(endDistance - startDistance) > PinchDistanceThreshold && Math.Abs(angleDifference) < MathHelper.PiOver4 / 2)
                        {
                            // Zoom needs the fingers to have moved over 30 pixels in total, their
                            // spacing to have changed by over 30 pixels and the angle to have
                            // changed by under 22.5 degrees. Example: spacing growing from 100 to
                            // 160 with 60 pixels of finger travel zooms in, and shrinking spacing
                            // zooms out.
                            if (startDistance > endDistance)
                            {
                                ZoomCameraOut();
                            }
                            else
                            {
                                ZoomCameraIn();
                            }
                        }
                        else
                        {
                            // Neither threshold was met, so reapplying the stored rotation undoes
                            // the live pinch preview.
                            UpdateCamera();
                        }
                        this.isPinching = false;

                        // Returning here leaves any later gestures in this frame unprocessed.
                        return true;
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Renders placed tiles into a new render target, one thumbnail per map cell, padded to at
        /// least four tiles in each direction; the caller receives the render target and nothing
        /// here disposes it.
        /// </summary>
        public Texture2D CreateGameThumbnail()
        {
            Rectangle mapBounds = this.ZombiesGame.Map.Bounds;
            Rectangle tileBounds = this.genericTileThumbnail.Bounds;
            GraphicsDevice device = this.Game.GraphicsDevice;

            int bitmapWidth = (mapBounds.Width * tileBounds.Width);
            int bitmapHeight = (mapBounds.Height * tileBounds.Height);

            // Center the image for tiles that are too small

            Point offset = Point.Zero;
            // Example: a 2-wide map with 32-pixel tiles gives 64 pixels, widened to 128 with an X
            // offset of 32, so the tiles sit centred.
            if (mapBounds.Width < 4)
            {
                int width = 4 * tileBounds.Width;

               offset.X = (width - bitmapWidth) / 2;

                bitmapWidth = width;
            }
            if (mapBounds.Height < 4)
            {
                int height = 4 * tileBounds.Height;

                offset.Y = (height - bitmapHeight) / 2;

                bitmapHeight = height;               
            }

            RenderTarget2D renderTarget = new RenderTarget2D(device, bitmapWidth, bitmapHeight);

            // SpriteBatch.Begin is called below, so this must not run while this screen's
            // SpriteBatch is between Begin and End.
            device.SetRenderTarget(renderTarget);
            device.Clear(Color.Transparent);

            this.SpriteBatch.Begin();
            foreach (MapTile mapTile in this.ZombiesGame.Map.PlacedTiles)
            {
                // Rows map to Y and columns to X, relative to the map bounds' top-left, so the
                // map's top-left tile lands at the offset.
                int relativeRow = mapTile.Location.Row - mapBounds.Top;
                int relativeColumn = mapTile.Location.Column - mapBounds.Left;

                int thumbnailColumn = (relativeColumn * tileBounds.Width) + offset.X;
                int thumbnailRow = (relativeRow * tileBounds.Height) + offset.Y;

                Texture2D tileImage;

                // A named building takes precedence over the town square name, and both over the
                // helipad flag.
                if (mapTile.TileData.IsNamedBuilding)
                {
                    tileImage = this.namedBuildingThumbnail;
                }
                else if (mapTile.Name == "town_square")
                {
                    tileImage = this.townSquareThumbnail;
                }
                else if (mapTile.IsHelipad)
                {
                    tileImage = this.helipadThumbnail;
                }
                else
                {
                    tileImage = this.genericTileThumbnail;
                }

                SpriteBatch.Draw(tileImage, new Vector2(thumbnailColumn, thumbnailRow), Color.White);
            }
            this.SpriteBatch.End();

            // Restores rendering to the back buffer before the new target is handed out.
            device.SetRenderTarget(null);
            
            return renderTarget;
        }

        #region Math Utility Functions

        /// <summary>
        /// Wraps an angle into one turn using the float remainder: -π/2 becomes 3π/2, and 5π/2
        /// becomes π/2.
        /// </summary>
        static float NormalizeAngle(float angle)
        {
            if (angle < 0)
            {
                return MathHelper.TwoPi + (angle % MathHelper.TwoPi);
            }
            else
            {
                return angle % MathHelper.TwoPi;
            }
        }

        /// <summary>
        /// Angle of the vector from origin to target in screen coordinates, measured from +X toward
        /// +Y, which points down on screen. Straight right gives 0, straight down π/2, straight
        /// left π and straight up 3π/2; identical points give 0.
        /// </summary>
        static float MeasureAngle(Vector2 origin, Vector2 target)
        {
            Vector2 targetDifference = target - origin;

            // Vertical vectors are handled here, before the division by X.
            if (targetDifference.X == 0)
            {
                if (target.Y > origin.Y)
                {
                    // 90 degrees
                    return MathHelper.PiOver2;
                }
                else if (target.Y < origin.Y)
                {
                    // 270 degrees
                    return MathHelper.Pi + MathHelper.PiOver2;
                }
                return 0;
            }

            double angle = Math.Atan(targetDifference.Y / targetDifference.X);
            // Atan covers only -π/2 to π/2, so the quadrant is restored: up-and-right adds 2π to a
            // negative result and anything to the left adds π. Example: a vector (-1, 1) gives
            // atan -π/4, plus π, which is 3π/4.
            if(target.X >= origin.X && target.Y <= origin.Y) 
            {
                angle = MathHelper.TwoPi + angle;
            }
            else if(target.X < origin.X)
            {
                angle = MathHelper.Pi + angle;
            }
           
            return NormalizeAngle((float)angle);
        }

        /// <summary>
        /// Signed shortest turn from start to end, between -π and π: from 350 degrees to 10 gives
        /// +20 degrees, and from 10 degrees to 350 gives -20.
        /// </summary>
        static float AngleDifference(float start, float end)
        {
            float delta = end - start;

            float normalized = NormalizeAngle(delta);

            if (normalized > MathHelper.Pi)
            {
                normalized = -(MathHelper.TwoPi - normalized);
            }

            return normalized;
        }
        #endregion

        #region Zombies Game Event Handlers

        /// <summary>
        /// On a movement roll the camera centres on the current player's token with the zoom mapped
        /// into default mode, so medium stays Medium and every other level becomes CloseUp.
        /// </summary>
        void ZombiesGame_MovementRollStarted(object sender, EventArgs e)
        {
            FocusOnToken(ZombiesGame.ActiveGame.CurrentPlayer.Token, ZoomMode.Default);
        }

        /// <summary>
        /// Hides the POI markers at the end of each player's turn; Update then holds their Alpha at
        /// 0.
        /// </summary>
        void ZombiesGame_PlayerTurnEnded(object sender, PlayerEventArgs e)
        {
            this.PoiEnabled = false;
        }
        #endregion

        /// <summary>
        /// A sender that is not a View is ignored. The view is removed wherever it sits in
        /// activeViews, and the front view is resumed whenever any view remains; once the list is
        /// empty, Update starts the next queued view.
        /// </summary>
        void playerView_Ended(object sender, EventArgs e)
        {
            View view = sender as View;

            if (view != null)
            {
                // don't bother listening for this view to end anymore.
                view.Ended -= this.PlayerView_EndedDelegate;

                this.activeViews.Remove(view);

                if (this.activeViews.Count > 0)
                {
                    this.activeViews[0].Resume();
                }
            }
        }
    }
}
