/*
 * Renders the game board from Map and game events, keeping one prop per placed map tile and per
 * token and drawing tiles, structures, tokens, hanging earth, path arrows, highlights, pickup and
 * loss effects, particles and a skybox through a shared camera. Content loads in two steps,
 * LoadMenuContent and then LoadGameContent, and the second step reads textures and props that the
 * first one creates. Each Update advances props, effects, timers and particles. Only when
 * RefreshDrawList is set does it re-cull tiles against the view frustum, sort them nearest first
 * and collect the tokens standing on them. The draw calls read those lists in order: DrawOpaque3D
 * runs texture keying queued during loading and marks structure pixels in the stencil buffer.
 * DrawAlpha3D then draws X-ray tokens over those marked pixels, and Draw2D puts icons where tokens
 * are too far away for models.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Framework.Particles;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Game.Events;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

#endregion

namespace Belvefen.Zombies.Rendering
{
    /// <summary>
    /// Maps board coordinates to world space with X taken from a location's column and Z from its
    /// row, at ground height 0. The same Location type is scaled by 30 for tiles and by 10 for
    /// cells, so the helper a caller picks decides which grid a location belongs to.
    /// </summary>
    internal class MapRenderer
    {
        public const int TileSize = 30; // One tile is 3x3 cells, and each cell is 10x10 game units.
        public const int CellSize = 10;
        public const float SharedCellOffset = 2.1f;

        public const float TokenSlideSpeed = 0.005f;

        /// <summary>
        /// _FogStart and fogEnd begin at 300 and 410, the same 110-unit gap that SetFogDistance
        /// keeps once a camera is set. CullTiles, DrawTiles and DrawHangingEarth pass both values
        /// to each fogged prop.
        /// </summary>
        private float _FogStart = 300f;
        public float fogEnd = 410f;

        public const float FogRange = 110f;
        /// <summary>
        /// Tokens whose squared camera distance reaches 190² = 36100 are drawn as 2D icons by
        /// Draw2D, and DrawTokens and DrawXRayTokens skip them. Comparing squares avoids a square
        /// root per token. Example: a token 200 units away gives 40000 ≥ 36100, so it becomes an
        /// icon.
        /// </summary>
        private const int Max3DPropDistance = 190;
        private const int Max3DPropDistanceSquared = Max3DPropDistance * Max3DPropDistance;

        /// <summary>
        /// Static and mutable, so all renderers share it. The skybox rocks receive it once at load
        /// time, while tiles and hanging earth are given it again on each cull or draw.
        /// </summary>
        public static Vector3 FogColor = new Color(47, 34, 57).ToVector3();

        /// <summary>
        /// Lifts the shared token shadow 0.009 units above each heart or bullet prop's position in
        /// DrawTokenShadows.
        /// </summary>
        public static readonly Vector3 ShadowOffset = new Vector3(0f, 0.009f, 0f);
        /// <summary>
        /// The y = 0 ground plane. A ray from the camera is tested against it to place the fog
        /// start and the centre-of-view sphere.
        /// </summary>
        static Plane groundPlane = new Plane(Vector3.Up, 0);

        private static readonly FrontToBackPropComparer frontToBackPropComparer = new FrontToBackPropComparer();
        
        private ContentManager content;
        private ZombiesGame _game;
        private Camera mCamera;
        private GraphicsDevice graphicsDevice;
        private SpriteBatch spriteBatch;
        private Map _map;

        private bool inGameResourcesLoaded;

        /// <summary>
        /// Rotation rates in radians per second: 720° and 180° a second. At 60 frames a second
        /// (about 0.0167 s each) the AC unit turns 12° and the fan 3° per frame, and both headings
        /// only ever grow.
        /// </summary>
        private float ACUnitRotationSpeed = MathHelper.ToRadians(720f);
        private float FanRotationSpeed = MathHelper.ToRadians(180.0f);

        /// <summary>
        /// Two triangles over the four vertices from CreateTilePrimitive: bottom-right,
        /// bottom-left, top-left, then top-right, bottom-right, top-left.
        /// </summary>
        private readonly short[] tileIndexData = new short[] { 0, 1, 2, 3, 0, 2 };

        /// <summary>
        /// Indexed in the same order as GetHeading's North, South, East and West headings (0, π,
        /// 270°, 90°). GetArrowRotationMatrix and DrawPath pick entries by index.
        /// </summary>
        private static readonly Matrix[] arrowRotationMatrices =
        {
            Matrix.Identity,
            Matrix.CreateRotationY(MathHelper.Pi),
            Matrix.CreateRotationY(MathHelper.ToRadians(270)),
            Matrix.CreateRotationY(MathHelper.ToRadians(90))
        };

        /// <summary>
        /// Static sphere of radius 15 whose centre the Camera setter moves to where the camera ray
        /// meets the ground. CullTiles and CullTokens test cell positions against it to time when
        /// tiles and players enter or leave the middle of the view.
        /// </summary>
        private static BoundingSphere centerOfViewArea = new BoundingSphere(Vector3.Zero, 15f);

        // Used to track blend state/depth stencil state changes.
        private Stack<BlendState> blendState = new Stack<BlendState>();
        /// <summary>
        /// Save-and-restore stacks. Each push in EnableStructureStencil or a highlight method has a
        /// matching pop before the method returns, so the state the caller had set is put back.
        /// </summary>
        private Stack<DepthStencilState> depthStencilState = new Stack<DepthStencilState>();

        // Drawing queued by loads on other threads (see LoadTextureStream).
        private List<Action> pendingTextureDraws = new List<Action>();

        // Useful properties and objects to have around.
        private Dictionary<PlayerTokenColor, Texture2D> playerTextures;
        /// <summary>
        /// Filled in LoadGameContent. Keys are token type names and card keys, and AddPickupEffect
        /// looks them up.
        /// </summary>
        private Dictionary<string, Texture2D> pickupTextures;

        // Props that need to access common textures later will be saved as fields. Avoids lookups.
        public Texture2D ZombieMaleTexture;
        public Texture2D ZombieFemaleTexture;
        public Texture2D SparkTexture;
        public Texture2D SmokeTexture;

        // Tile culling and ordering buffers.
        private List<MapTileProp> visibleTiles;                     // Frustum culled MapTileProps, ordered front to back.
        private List<MapTileProp> visibleHangingEarth;              // Frustum culled MapTileProps that are going to have hanging earth drawn. Does no occlusion checks.
        private List<Token> visibleTokens;                          // Frustum culled tokens.
        /// <summary>
        /// The four vertices of a 10 × 10 quad centred on the origin, built once in LoadGameContent
        /// and scaled per draw by the highlight methods.
        /// </summary>
        private VertexPositionColor[] tileVertexData;
        /// <summary>
        /// Created in LoadMenuContent and reused for each highlight quad. Each draw sets World,
        /// colour and alpha, then applies the first pass.
        /// </summary>
        private BasicEffect tileEffect;

        /// <summary>
        /// Draws only where the stencil holds 1 and ignores depth. Geometry drawn with it appears
        /// over pixels that StructureDepthStencilState marked, even when those pixels are nearer
        /// than the geometry.
        /// </summary>
        private static readonly DepthStencilState XRayDepthStencilState = new DepthStencilState
        {
            DepthBufferEnable = false,
            StencilEnable = true,
            StencilFunction = CompareFunction.Equal,
            ReferenceStencil = 1
        };

        /// <summary>
        /// Keeps normal depth testing and writes 1 into the stencil for each structure pixel drawn,
        /// which the X-ray passes later test for.
        /// </summary>
        private static readonly DepthStencilState StructureDepthStencilState = new DepthStencilState
        {
            StencilEnable = true,
            StencilFunction = CompareFunction.Always,
            StencilPass = StencilOperation.Replace,
            ReferenceStencil = 1
        };

        // Internal props and props of which there can be many instances.
        public Dictionary<string, Prop> props = new Dictionary<string, Prop>();
        /// <summary>
        /// One prop per map tile, temporary ones included. Keys come from Map events, and indexer
        /// lookups throw for a tile that was never placed.
        /// </summary>
        private Dictionary<MapTile, MapTileProp> tiles = new Dictionary<MapTile, MapTileProp>();
        /// <summary>
        /// One prop per token placed through Map_TokenPlaced. Only player, zombie, heart and bullet
        /// tokens get entries.
        /// </summary>
        private Dictionary<Token, Prop> tokens = new Dictionary<Token, Prop>();
        /// <summary>
        /// Pickup icons, loss pickups and their shadows live until their animation completes. The
        /// completion handler then moves them to expiredEffects, and UpdateEffects disposes and
        /// removes them.
        /// </summary>
        private List<AnimatedProp> pickupEffects = new List<AnimatedProp>();
        private List<AnimatedProp> loseEffects = new List<AnimatedProp>();
        private List<AnimatedProp> loseEffectsShadow = new List<AnimatedProp>();
        private List<AnimatedProp> expiredEffects = new List<AnimatedProp>();

        /// <summary>
        /// A 1 × 1 white texture made in LoadMenuTextures. X-ray tokens and the token shadow use
        /// it, so their look comes from diffuse colour alone.
        /// </summary>
        public Texture2D blankTexture;
        private Texture2D skyboxTexture;
        private Model skyboxModel;
        private Model skyboxRocksModel;
        private Model arrowStartModel;
        private Model arrowStraightModel;
        private Model arrowTurnModel;
        private Model arrowHeadModel;
        private Model pickupModel;

        /// <summary>
        /// True only while the Map setter replays tiles and tokens that already exist. While it is
        /// set, Map_TokenPlaced skips the zombie spawn delay and animation.
        /// </summary>
        private bool loadingPrexistingMap;
        /// <summary>
        /// Set by any change that affects what is visible. Update clears it and re-culls tiles and
        /// tokens once, so several changes within one frame cost a single cull.
        /// </summary>
        public bool RefreshDrawList;

        /// <summary>
        /// Single shared combat props handed out by GetCombatantProp. They are created in
        /// LoadGameContent and are not placed on the map.
        /// </summary>
        private HumanProp playerCombatant;
        private ZombieProp zombieMaleCombatant;
        private ZombieProp zombieFemaleCombatant;
        /// <summary>
        /// The 2 s FocusedPlayer ticker and the pulse pair, all advanced in Update.
        /// </summary>
        private Timer playerFocusTimer;
        private Timer pulseTimer;
        private Timer pulseDelayTimer;

        /// <summary>
        /// Extent of placed tile positions on X (Left, Right) and Z (Top, Bottom). They are reset
        /// to 0 for each new map and widened by Map_TilePlaced, so the range always includes 0.
        /// </summary>
        public float Left;
        public float Right;
        public float Top;
        public float Bottom;

        /// <summary>
        /// Swapping games moves the CardPlayed handler and the per-player CombatEnded handlers from
        /// the old game to the new one. Assigning the same game again does nothing.
        /// </summary>
        public ZombiesGame Game
        {
            get { return _game; }
            set
            {
                if (_game != value)
                {
                    if (_game != null)
                    {
                        Unsubscribe(_game);
                    }

                    _game = value;

                    if (_game != null)
                    {
                        Subscribe(_game);
                    }
                }
            }
        }

        /// <summary>
        /// The value must be non-null, since SetFogDistance reads it straight away. Setting it also
        /// forces a re-cull on the next Update.
        /// </summary>
        public Camera Camera
        {
            get { return mCamera; }
            set
            {
                mCamera = value;
                RefreshDrawList = true;
                SetFogDistance();
                // The centre-of-view sphere moves only in a started game; outside a game it keeps
                // its last centre.
                if (IsInGame)
                {
                    // A ray from the camera along the far plane's normal. If it misses the y = 0
                    // plane (distance null), the sphere stays where it was.
                    var ray = new Ray(mCamera.Position, mCamera.ViewFrustum.Far.Normal);
                    float? distance;
                    ray.Intersects(ref groundPlane, out distance);

                    if (distance != null)
                    {
                        centerOfViewArea.Center = ray.Position + (ray.Direction * distance.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Replacing the map tears down all tile and token props, the visibility lists and any
        /// running pickup and loss effects before the new map is attached.
        /// </summary>
        public Map Map
        {
            get { return _map; }
            set
            {
                if (_map != value)
                {
                    // Deal with currently loaded map and its props.
                    foreach (var prop in tiles.Values)
                    {
                        prop.Dispose();
                    }

                    foreach (var prop in tokens.Values)
                    {
                        prop.Dispose();
                    }

                    visibleTiles.Clear();
                    visibleHangingEarth.Clear();
                    visibleTokens.Clear();
                    
                    tiles.Clear();
                    tokens.Clear();

                    pickupEffects.Clear();
                    loseEffects.Clear();
                    loseEffectsShadow.Clear();
                    expiredEffects.Clear();

                    // Unsubscribe works on the _map field, so it has to run before the field is
                    // overwritten.
                    if (_map != null)
                    {
                        Unsubscribe(_map);
                    }

                    // Bounds return to 0 and are rebuilt by Map_TilePlaced as tiles are replayed
                    // below.
                    Left = 0;
                    Right = 0;
                    Top = 0;
                    Bottom = 0;

                    _map = value;

                    // Subscribe to/create anything needed for the new map.
                    if (_map != null)
                    {
                        // Subscribe also reads _map, which now holds the new map.
                        loadingPrexistingMap = true;
                        Subscribe(_map);

                        // Add any tiles that are already placed and any tokens on those tiles.
                        foreach (MapTile tile in _map.AllTiles)
                        {
                            // Existing tiles and tokens go through the same handlers as live
                            // events. Props, water removal and bounds therefore come out as if
                            // each piece had just been placed.
                            Map_TilePlaced(_map, new TileEventArgs(tile));

                            // Walks each cell of the tile. Tokens are replayed per tile, after
                            // that tile's prop exists.
                            for (int x = 0; x < tile.Cells.Length; x++)
                            {
                                for (int y = 0; y < tile.Cells[x].Length; y++)
                                {
                                    foreach (Token token in tile.Cells[x][y].Tokens)
                                    {
                                        Map_TokenPlaced(_map, new TokenEventArgs(token));
                                    }
                                }
                            }
                        }

                        loadingPrexistingMap = false;
                    }
                }
            }
        }

        public GameScreen GameScreen { get; set; }

        public ParticleEngine ParticleEngine { get; protected set; }

        public int FocusedPlayer { get; protected set; }

        public Texture2D Texture1 { get; protected set; }
        public Texture2D Texture2 { get; protected set; }

        /// <summary>
        /// True only when a game is assigned and started. It gates centre-of-view tracking, the
        /// player token rules and the X-ray pass.
        /// </summary>
        public bool IsInGame { get { return _game != null && _game.Started; } }

        public WaterProp WaterProp { get; protected set; }
        public StaticProp UndersideProp { get; protected set; }
        public StaticProp FanProp { get; protected set; }
        public StaticProp ACUnitProp { get; protected set; }
        public float PulseProgress { get { return pulseTimer.Progress; } }

        public EmitterParameters FireEmitterParams;
        public EmitterParameters SmokeEmitterParams;
        public EmitterParameters BloodExplosionEmitterParams;
        public EmitterParameters BuildingLandEmitterParams;

        /// <summary>
        /// Builds the lists, content manager, sprite batch and particle engine. Nothing is drawable
        /// until LoadMenuContent has run.
        /// </summary>
        public MapRenderer(GraphicsDevice graphicsDevice)
        {
            this.graphicsDevice = graphicsDevice;
            
            visibleTiles = new List<MapTileProp>();
            visibleHangingEarth = new List<MapTileProp>();
            visibleTokens = new List<Token>();

            // Loads go through a ContentManager rooted at "Content", and UnloadContent unloads
            // everything it loaded.
            content = new ContentManager(XnaGame.GetInstance().Services, "Content");
            spriteBatch = new SpriteBatch(graphicsDevice);
            
            ParticleEngine = new ParticleEngine(graphicsDevice);

            // Repeats every 2 s and increments FocusedPlayer. DrawTokens takes FocusedPlayer
            // modulo the number of stationary players on a cell to rotate which one is shown.
            playerFocusTimer = new Timer(TimeSpan.FromSeconds(2))
            {
                Repeats = true,
                Callback = () => FocusedPlayer++
            };

            // pulseTimer's callback resets pulseDelayTimer and pulseDelayTimer's callback resets
            // pulseTimer, so finishing either one resets the other. PulseProgress reports
            // pulseTimer.
            pulseTimer = new Timer(TimeSpan.FromSeconds(1))
            {
                Repeats = false,
                Paused = false,
                Callback = () => pulseDelayTimer.Reset()
            };

            pulseDelayTimer = new Timer(TimeSpan.FromSeconds(0.5))
            {
                Repeats = false,
                Paused = true, // Paused to ensure smooth transitions of PulseProgress once pulseTimer finishes.
                Callback = () => pulseTimer.Reset()
            };
        }

        /// <summary>
        /// Loads what is needed before a game starts. Order matters: tiles, the light model and the
        /// emitters read Texture1, Texture2, SmokeTexture and SparkTexture, which LoadMenuTextures
        /// sets. Props are added with Dictionary.Add, so a second call throws on duplicate keys.
        /// </summary>
        public void LoadMenuContent(object loadingLock)
        {
            // tileEffect is made here but tileVertexData only in LoadGameContent, so the highlight
            // methods need both loads.
            tileEffect = new BasicEffect(graphicsDevice);

            // Static, so every MapTileProp and every renderer shares it.
            MapTileProp.AnimatedTextureTimings = content.Load<Dictionary<string, float[]>>("data/animated_texture_timings");

            LoadMenuTextures(loadingLock);
            LoadTiles();
            LoadMenuTokens();

            // Set up the street light prop.
            MapTileProp.LightModel = content.Load<Model>("tiles/alpha_street_light");

            // Gives the street light Texture1 with white ambient and diffuse colour.
            foreach (ModelMesh mesh in MapTileProp.LightModel.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.AmbientLightColor = Color.White.ToVector3();
                    effect.DiffuseColor = Color.White.ToVector3();
                    effect.Texture = Texture1;
                    effect.TextureEnabled = true;
                }
            }

            // Set up the other props.
            skyboxModel = content.Load<Model>("tiles/skybox");
            SetTexture(skyboxModel, skyboxTexture);

            // The rocks fade into FogColor between 250 and 350 units. These fixed values are set
            // once here, unlike the tile fog, which follows the camera.
            skyboxRocksModel = content.Load<Model>("tiles/skybox-rox");
            SetTexture(skyboxRocksModel, Texture2);
            SetFog(skyboxRocksModel, FogColor, 250, 350);

            // The hanging-earth water, the underside and the two rotating props are single shared
            // instances. Update turns the fan and the AC unit, and DrawHangingEarth re-fogs the
            // water and underside before each tile.
            WaterProp = new WaterProp(content.Load<Model>("tiles/hanging_earth_water"), content.Load<Texture2D>("textures/sludge"));
            UndersideProp = new StaticProp(content.Load<Model>("tiles/hanging_earth_mesh"), Texture2);
            FanProp = new StaticProp(content.Load<Model>("tiles/fan"), Texture2);
            ACUnitProp = new StaticProp(content.Load<Model>("tiles/ac_unit"), Texture2);

            #region Emitter Params
            
            // Additive yellow-to-red flames rising about 7 units a second, each living 1 s give or
            // take 0.5 s, with an EmitRate of 4 ± 1 and at most 20 alive. Colour runs from alpha 1
            // down to alpha 0.
            FireEmitterParams = new EmitterParameters
                {
                    MaxParticles = 20,
                    Duration = TimeSpan.Zero,
                                   
                    Texture = SmokeTexture,
                    BlendState = BlendState.Additive,
                
                    Position = Vector3.Zero,

                    Rotation = new EmitterProperty<float>
                    {
                        BaseValue = 0f,
                        Variance = MathHelper.Pi
                    },

                    StartSize = 5f,
                    EndSize = new EmitterProperty<float>
                    {
                        BaseValue = 0.5f,
                        Variance = 0.5f
                    },

                    Velocity = new EmitterProperty<Vector3>
                    {
                        BaseValue = new Vector3(0f, 7, 0f),
                        Variance = new Vector3(0f, 0.5f, 0f)
                    },

                    Lifespan = new EmitterProperty<TimeSpan>
                    {
                        BaseValue = TimeSpan.FromSeconds(1.0),
                        Variance = TimeSpan.FromSeconds(0.5)
                    },

                    EmitRate = new EmitterProperty<int>
                    {
                        BaseValue = 4,
                        Variance = 1
                    },

                    StartColor = new Vector4(1f, 1f, 0f, 1f),
                    EndColor = new EmitterProperty<Vector4>
                    {
                        BaseValue = new Vector4(1f, 0f, 0f, 0f)
                    }
                };

            // Grey smoke that grows from about 1 to 5 units and rises 3.5 units a second with some
            // spread. A small X gravity of 0.05 pushes it sideways. Up to 15 particles live 1.8 ±
            // 0.6 s and fade from alpha 1 to 0.
            SmokeEmitterParams = new EmitterParameters
            {
                MaxParticles = 15,
                Duration = TimeSpan.Zero,

                Texture = SmokeTexture,
                BlendState = BlendState.AlphaBlend,

                Position = Vector3.Zero,

                Rotation = new EmitterProperty<float>
                {
                    BaseValue = 0f,
                    Variance = MathHelper.Pi
                },

                StartSize = new EmitterProperty<float>
                {
                    BaseValue = 1,
                    Variance = 1
                },

                EndSize = 5f,

                Velocity = new EmitterProperty<Vector3>
                {
                    BaseValue = new Vector3(0, 3.5f, 0),
                    Variance = new Vector3(0.5f, 0.25f, 0.5f)
                },

                Gravity = new Vector3(0.05f, 0f, 0f),

                RotationSpeed = new EmitterProperty<float>
                {
                    BaseValue = 0,
                    Variance = 0.01f,
                },

                Lifespan = new EmitterProperty<TimeSpan>
                {
                    BaseValue = TimeSpan.FromSeconds(1.8),
                    Variance = TimeSpan.FromSeconds(0.6)
                },

                EmitRate = new EmitterProperty<int>
                {
                    BaseValue = 4,
                    Variance = 1
                },

                StartColor = new Vector4(0.2f, 0.2f, 0.2f, 1),
                EndColor = new EmitterProperty<Vector4>
                {
                    BaseValue = new Vector4(0.02f, 0.02f, 0.02f, 0)
                }
            };

            // Duration 0.3 / 10 = 0.03 s and lifespan 0.8 × 1.5 = 1.2 s. Velocity has no base and
            // up to 25 on each axis, with gravity pulling down at 5. Player_CombatEnded overrides
            // MaxParticles and EmitRate on the emitter it makes from these parameters.
            BloodExplosionEmitterParams = new EmitterParameters
                                              {
                                                  MaxParticles = 200,
                                                  Duration = TimeSpan.FromSeconds(0.3/10f),

                                                  Texture = SparkTexture,
                                                  BlendState = BlendState.AlphaBlend,

                                                  StartSize = 1.8f,
                                                  EndSize = 0f,

                                                  Velocity = new EmitterProperty<Vector3>
                                                                 {
                                                                     BaseValue = Vector3.Zero,
                                                                     Variance = new Vector3(25, 25, 25)
                                                                 },

                                                  Gravity = new Vector3(0, -5f, 0),

                                                  Lifespan = new EmitterProperty<TimeSpan>
                                                                 {
                                                                     BaseValue =
                                                                         TimeSpan.FromSeconds(0.8f*1.5f),
                                                                     Variance = TimeSpan.FromSeconds(0.06)
                                                                 },

                                                  EmitRate = 200,

                                                  StartColor = new Vector4(0, 0.5f, 0, 1),
                                                  EndColor = new Vector4(0, 0, 0, 1)
                                              };

            // A 0.4 s burst of grey smoke that spreads only on X and Z, with no vertical velocity,
            // and grows from 10 to 20.5 units over 0.9 ± 0.3 s.
            BuildingLandEmitterParams = new EmitterParameters
                                            {
                                                MaxParticles = 20,
                                                Duration = TimeSpan.FromSeconds(0.4),

                                                Texture = SmokeTexture,
                                                BlendState = BlendState.AlphaBlend,

                                                Position = Vector3.Zero,

                                                Rotation = new EmitterProperty<float>
                                                               {
                                                                   BaseValue = 0f,
                                                                   Variance = MathHelper.Pi
                                                               },

                                                StartSize = 10f,
                                                EndSize = 20.5f,

                                                Velocity = new EmitterProperty<Vector3>
                                                               {
                                                                   BaseValue = Vector3.Zero,
                                                                   Variance = new Vector3(10f, 0f, 10f)
                                                               },

                                                Lifespan = new EmitterProperty<TimeSpan>
                                                               {
                                                                   BaseValue = TimeSpan.FromSeconds(0.9),
                                                                   Variance = TimeSpan.FromSeconds(0.3)
                                                               },

                                                EmitRate = new EmitterProperty<int>
                                                               {
                                                                   BaseValue = 4,
                                                                   Variance = 1
                                                               },

                                                StartColor = new Vector4(0.5f, 0.5f, 0.5f, 1f),
                                                EndColor = new EmitterProperty<Vector4>
                                                               {
                                                                   BaseValue = new Vector4(0.05f, 0.05f, 0.05f, 0f)
                                                               }
                                            };
            #endregion
        }

        /// <summary>
        /// Loads in-game resources once; later calls return at once because of
        /// inGameResourcesLoaded. LoadMenuContent must have run first, since LoadGameTokens reads
        /// the zombie textures and Texture1 and Texture2 loaded there.
        /// </summary>
        public void LoadGameContent()
        {
            if (inGameResourcesLoaded)
            {
                return;
            }

            // Order matters: playerTextures and the weapon props must exist before the combatant
            // props below are built.
            LoadGameTextures();
            LoadGameTokens();
            LoadArrowProps();

            pickupModel = content.Load<Model>("props/icon_pickup");
            // One shadow prop is shared by all heart and bullet tokens. DrawTokenShadows moves it
            // before each draw, and AddLoseEffect copies its 0.5 alpha.
            TokenProp.Shadow = new StaticProp(content.Load<Model>("tokens/icon_shadows"), blankTexture)
            {
                DiffuseColor = Color.Black.ToVector3(),
                Alpha = 0.5f
            };

            tileVertexData = CreateTilePrimitive();

            // The combatant starts with the Black texture, and GetCombatantProp swaps it per
            // player. It carries axe, chainsaw, shotgun and pistol here, while map player props
            // get grenade, molotov and pistol in Map_TokenPlaced.
            playerCombatant = CreateHumanProp(playerTextures[PlayerTokenColor.Black]);
            playerCombatant.EquipWeapon("axe", (AnimatedProp)props["player/axe"]);
            playerCombatant.EquipWeapon("chainsaw", (AnimatedProp)props["player/chainsaw"]);
            playerCombatant.EquipWeapon("shotgun", (AnimatedProp)props["player/shotgun"]);
            playerCombatant.EquipWeapon("pistol", (AnimatedProp)props["player/pistol"]);
            // Player and zombie combatants face each other across the origin: the player at z −5
            // facing North (heading 0), each zombie at z 5 facing South (heading π).
            playerCombatant.Position = new Vector3(0, 0, -5);
            playerCombatant.Heading = GetHeading(CardinalDirection.North);

            zombieMaleCombatant = CreateZombieProp(Gender.Male);
            zombieMaleCombatant.Position = new Vector3(0, 0, 5);
            zombieMaleCombatant.Heading = GetHeading(CardinalDirection.South);

            zombieFemaleCombatant = CreateZombieProp(Gender.Female);
            zombieFemaleCombatant.Position = new Vector3(0, 0, 5);
            zombieFemaleCombatant.Heading = GetHeading(CardinalDirection.South);

            inGameResourcesLoaded = true;
        }

        /// <summary>
        /// After this the renderer can no longer update or draw, because ParticleEngine is null and
        /// the content-loaded assets are unloaded.
        /// </summary>
        public void UnloadContent()
        {
            if (ParticleEngine != null)
            {
                ParticleEngine.Dispose();
                ParticleEngine = null;
            }

            // what the renderer made itself, not the content manager
            spriteBatch.Dispose();
            if (tileEffect != null) tileEffect.Dispose();
            if (blankTexture != null) blankTexture.Dispose();
            if (Texture1 != null) Texture1.Dispose();
            if (Texture2 != null) Texture2.Dispose();

            content.Unload();
        }

        /// <summary>
        /// Advances props and effects, then the spinning props, timers and particles. Culling comes
        /// last, so it sees the positions and flags produced this frame. Needs LoadMenuContent for
        /// WaterProp, FanProp and ACUnitProp.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // Update all Tokens and MapTileProps.
            foreach (Prop prop in tokens.Values)
            {
                prop.Update(gameTime);
            }

            foreach (MapTileProp prop in tiles.Values)
            {
                // A tile in mid-transition keeps RefreshDrawList set every frame, so culling
                // repeats for as long as the transition lasts.
                if (prop.IsTransitioning)
                {
                    RefreshDrawList = true;
                }

                prop.Update(gameTime);
            }

            // Update effects
            UpdateEffects(gameTime);

            // Update hanging earth.
            WaterProp.Update(gameTime);
            
            // Update static props, timers, particles, and deal with list redrawing as needed.
            float elapsedSeconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            ACUnitProp.Heading += ACUnitRotationSpeed * elapsedSeconds;
            FanProp.Heading += FanRotationSpeed * elapsedSeconds;

            playerFocusTimer.Update(gameTime);
            pulseTimer.Update(gameTime);
            pulseDelayTimer.Update(gameTime);

            ParticleEngine.Update(gameTime);

            // CullTiles must run before CullTokens, which walks the visibleTiles list that
            // CullTiles builds.
            if (RefreshDrawList)
            {
                RefreshDrawList = false;

                CullTiles(gameTime);
                CullTokens(gameTime);
            }
        }

        /// <summary>
        /// First runs, under the lock LoadTextureStream takes to queue them, the keying actions for
        /// textures loaded so far. It then clears the queue so each action runs once, since each
        /// action disposes its source texture.
        /// </summary>
        public void DrawOpaque3D()
        {
            lock (pendingTextureDraws)
            {
                foreach (Action draw in pendingTextureDraws)
                {
                    draw();
                }
                pendingTextureDraws.Clear();
            }

            // Reset state as needed.
            graphicsDevice.BlendState = BlendState.Opaque;
            graphicsDevice.DepthStencilState = DepthStencilState.Default;
            graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            graphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;

            // Opaque props go first, just as they should.
            DrawTokens();
            DrawLoseEffects();
            DrawProps();
            DrawTiles();
            DrawHangingEarth();

            // Structures go after tiles with a stencil write of 1. This marks their pixels for the
            // X-ray token pass in DrawAlpha3D and for the occluded highlight passes.
            graphicsDevice.DepthStencilState = StructureDepthStencilState;
            DrawStructures();

            // We still want to draw pickup effects even if inside structure's.
            graphicsDevice.DepthStencilState = CustomDepthStencilState.IgnoreDepth;
            DrawPickupEffects();

            // Draw background elements.
            graphicsDevice.DepthStencilState = DepthStencilState.Default;
            // The skybox is drawn last with depth testing, so anything already drawn nearer hides
            // it.
            DrawSkybox();
        }

        /// <summary>
        /// Translucent pass, run after DrawOpaque3D. The X-ray step depends on the stencil marks
        /// that DrawStructures left in that pass.
        /// </summary>
        public void DrawAlpha3D()
        {
            graphicsDevice.BlendState = BlendState.AlphaBlend;

            // Draw the "head-up" effect stuff.
            if (IsInGame)
            {
                DrawXRayTokens();
            }

            // X-ray drawing turned depth off; shadows and lights need it back.
            graphicsDevice.DepthStencilState = DepthStencilState.Default;
            DrawTokenShadows();
            DrawLights();

            // Draw particles on top of all other opaque stuff.
            ParticleEngine.Draw(mCamera);

            // DrawLights sets DepthRead and CullNone and DrawAlpha restores culling. The final
            // lines leave alpha blending and counter-clockwise culling set for whatever draws
            // next.
            DrawAlpha();
            graphicsDevice.BlendState = BlendState.AlphaBlend;
            graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        /// <summary>
        /// Draws a screen-space icon for each visible token at or beyond the 3D distance limit,
        /// through GameScreen's sprite batch. It only queues sprites, so that batch must already be
        /// begun.
        /// </summary>
        public void Draw2D()
        {
            foreach (Token token in visibleTokens)
            {
                Prop prop = tokens[token];
                if (prop.DistanceSquared >= Max3DPropDistanceSquared)
                {
                    Texture2D icon = null;

                    if (token is PlayerToken)
                    {
                        var humanProp = (HumanProp)prop;
                        // WasRendered is written only by DrawTokens, which skips far tokens before
                        // touching it. Here it therefore holds the result from the last frame the
                        // token was near enough to draw.
                        if (humanProp.WasRendered == false)
                        {
                            continue;
                        }

                        Cell cell = token.Cell;

                        TokenIcon tokenIcon;
                        switch (((PlayerToken)token).Color)
                        {
                            case PlayerTokenColor.Black:
                                tokenIcon = GameScreen.PlayerBlackIcon;
                                break;
                            case PlayerTokenColor.Blue:
                                tokenIcon = GameScreen.PlayerBlueIcon;
                                break;
                            case PlayerTokenColor.Green:
                                tokenIcon = GameScreen.PlayerGreenIcon;
                                break;
                            case PlayerTokenColor.Orange:
                                tokenIcon = GameScreen.PlayerOrangeIcon;
                                break;
                            case PlayerTokenColor.Red:
                                tokenIcon = GameScreen.PlayerRedIcon;
                                break;
                            case PlayerTokenColor.Yellow:
                                tokenIcon = GameScreen.PlayerYellowIcon;
                                break;
                            default:
                                // An unlisted colour leaves the whole method, so tokens after it
                                // in visibleTokens get no icon this frame.
                                return;
                        }

                        // Players and zombies switch to the small icon when any other kind of
                        // token shares the cell; hearts and bullets switch only when a player or
                        // zombie does.
                        if (cell.HasZombie || cell.HasHeart || cell.HasBullet)
                        {
                            icon = tokenIcon.Small;
                        }
                        else
                        {
                            icon = tokenIcon.Default;
                        }
                    }
                    else if (token is ZombieToken)
                    {
                        Cell cell = token.Cell;

                        if (cell.HasPlayer || cell.HasHeart || cell.HasBullet)
                        {
                            // Female zombies use the male icon too.
                            icon = GameScreen.MaleZombieIcon.Small;
                        }
                        else
                        {
                            icon = GameScreen.MaleZombieIcon.Default;
                        }
                    }
                    else if (token is HeartToken)
                    {
                        Cell cell = token.Cell;

                        if (cell.HasPlayer || cell.HasZombie)
                        {
                            icon = GameScreen.HeartIcon.Small;
                        }
                        else
                        {
                            icon = GameScreen.HeartIcon.Default;
                        }
                    }
                    else if (token is BulletToken)
                    {
                        Cell cell = token.Cell;

                        if (cell.HasPlayer || cell.HasZombie)
                        {
                            icon = GameScreen.BulletIcon.Small;
                        }
                        else
                        {
                            icon = GameScreen.BulletIcon.Default;
                        }
                    }

                    if (icon != null)
                    {
                        // Layer depth is 0.5 for players and zombies and 0 for hearts and bullets;
                        // how this orders sprites depends on how GameScreen began its batch.
                        float zOffsetScale = 0.5f;

                        if (token is HeartToken || token is BulletToken)
                        {
                            zOffsetScale = 0f;
                        }

                        // Projects the prop's world position into the main viewport with the
                        // camera matrices and rounds it to whole pixels. The icon's bounds centre
                        // is the origin, so the icon is centred on that point.
                        var tokenPosition = GameScreen.MainViewport.Project(prop.Position, mCamera.Projection, mCamera.View,
                                                                            Matrix.Identity);

                        var position = new Vector2((float) Math.Round(tokenPosition.X), (float) Math.Round(tokenPosition.Y));

                        GameScreen.SpriteBatch.Draw(icon, position, null, Color.White, 0, icon.Bounds.Center.ToVector2(), 1,
                            SpriteEffects.None, zOffsetScale);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the one shared combatant with this player's colour and an idle animation. Two
        /// calls return the same object, and the later call's texture wins.
        /// </summary>
        public HumanProp GetCombatantProp(Player player)
        {
            playerCombatant.Texture = playerTextures[player.Token.Color];
            playerCombatant.SetAnimation(HumanProp.Animation.Idle, SkinnedModel.AnimationStyle.Normal);
            return playerCombatant;
        }

        /// <summary>
        /// One shared prop per gender, handed out the same way; Idle resets it on each call.
        /// </summary>
        public ZombieProp GetCombatantProp(Zombie zombie)
        {
            ZombieProp prop = zombie.Gender == Gender.Male ? zombieMaleCombatant : zombieFemaleCombatant;
            prop.Idle();
            return prop;
        }

        /// <summary>
        /// Draws a filled quad over a tile with a border quad just below it. The 10-unit base quad
        /// is scaled to 19.5 units for the fill at height 0.2 and to 22.5 for the border at 0.1,
        /// leaving 1.5 units of border on each side inside the 30-unit tile. Depth state is saved
        /// and restored; blend state is left as the caller set it.
        /// </summary>
        public void HighlightTileLocation(Location location, Color fillColor, Color strokeColor)
        {
            depthStencilState.Push(graphicsDevice.DepthStencilState);
            graphicsDevice.DepthStencilState = DepthStencilState.Default;

            tileEffect.View = mCamera.View;
            tileEffect.Projection = mCamera.Projection;

            // Draw the fill.
            tileEffect.World = Matrix.CreateScale(1.9499999f) * Matrix.CreateTranslation(location.Column * TileSize, 0.2f, location.Row * TileSize);
            tileEffect.DiffuseColor = fillColor.ToVector3();
            // Alpha comes from the colour's A byte, so A = 128 gives about 0.5; DiffuseColor
            // carries only RGB.
            tileEffect.Alpha = fillColor.A / 255f;
            tileEffect.CurrentTechnique.Passes[0].Apply();
            graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, tileVertexData, 0, 4, tileIndexData, 0, 2);

            // Draw the border.
            tileEffect.World = Matrix.CreateScale(2.25f) * Matrix.CreateTranslation(location.Column * TileSize, 0.1f, location.Row * TileSize);
            tileEffect.DiffuseColor = strokeColor.ToVector3();
            tileEffect.Alpha = strokeColor.A / 255f;
            tileEffect.CurrentTechnique.Passes[0].Apply();
            graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, tileVertexData, 0, 4, tileIndexData, 0, 2);

            graphicsDevice.DepthStencilState = depthStencilState.Pop();
        }

        /// <summary>
        /// Marks a cell with a quad of 5 units (small) or 7 units, laid over a quad 0.5 units wider
        /// drawn at full alpha. Both are then repeated at a fifth of the alpha through the X-ray
        /// stencil, so the mark shows faintly where structures cover the cell.
        /// </summary>
        public void HighlightCellLocation(Location location, Color color, float alpha, bool small)
        {
            var x = location.Column*CellSize;
            var z = location.Row*CellSize;
            var size = small ? 0.5f : 0.7f;

            // The inner quad sits at y 0.02, above the wider one at 0.01, so the wider quad shows
            // only as a 0.25-unit rim.
            Matrix worldOutlined = Matrix.CreateScale(size) * Matrix.CreateTranslation(x, 0.02f, z);
            Matrix world = Matrix.CreateScale(size + 0.05f) * Matrix.CreateTranslation(x, 0.01f, z);

            depthStencilState.Push(graphicsDevice.DepthStencilState);
            graphicsDevice.DepthStencilState = DepthStencilState.Default;

            tileEffect.View = mCamera.View;
            tileEffect.Projection = mCamera.Projection;
            tileEffect.DiffuseColor = color.ToVector3();
            tileEffect.World = worldOutlined;
            tileEffect.Alpha = alpha;
            tileEffect.CurrentTechnique.Passes[0].Apply();
            graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, tileVertexData, 0, 4, tileIndexData, 0, 2);
            tileEffect.World = world;
            tileEffect.Alpha = 1;
            tileEffect.CurrentTechnique.Passes[0].Apply();
            graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, tileVertexData, 0, 4, tileIndexData, 0, 2);

            // The second pair ignores depth and draws only over pixels that structures marked.
            EnableStructureStencil();
            tileEffect.World = worldOutlined;
            tileEffect.Alpha = alpha*0.2f;
            tileEffect.CurrentTechnique.Passes[0].Apply();
            graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, tileVertexData, 0, 4, tileIndexData, 0, 2);
            tileEffect.World = world;
            tileEffect.Alpha = 0.2f;
            tileEffect.CurrentTechnique.Passes[0].Apply();
            graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, tileVertexData, 0, 4, tileIndexData, 0, 2);
            DisableStructureStencil();

            graphicsDevice.DepthStencilState = depthStencilState.Pop();
        }

        /// <summary>
        /// Draws the arrow path from index start to the end of path; fewer than two locations from
        /// start draws nothing. A solid pass with depth is followed by a half-alpha pass through
        /// the X-ray stencil, so the arrows show over structures that hide them.
        /// </summary>
        public void HighlightPath(List<Location> path, int start)
        {
            if (path == null || path.Count - start < 2)
            {
                return;
            }

            depthStencilState.Push(graphicsDevice.DepthStencilState);
            graphicsDevice.DepthStencilState = DepthStencilState.Default;

            // Visible pass.
            SetAlpha(arrowStartModel, 1f);
            SetAlpha(arrowStraightModel, 1f);
            SetAlpha(arrowTurnModel, 1f);
            SetAlpha(arrowHeadModel, 1f);
            DrawPath(path, start);

            // Occluded pass.
            EnableStructureStencil();
            SetAlpha(arrowStartModel, 0.5f);
            SetAlpha(arrowStraightModel, 0.5f);
            SetAlpha(arrowTurnModel, 0.5f);
            SetAlpha(arrowHeadModel, 0.5f);
            DrawPath(path, start);
            DisableStructureStencil();

            graphicsDevice.DepthStencilState = depthStencilState.Pop();
        }

        /// <summary>
        /// Tile props are placed by tile location and token props by cell location. One tile step
        /// is 30 units and one cell step 10.
        /// </summary>
        public static Vector3 GetPosition(MapTile tile)
        {
            return GetTilePosition(tile.Location);
        }

        public static Vector3 GetPosition(Cell cell)
        {
            return GetCellPosition(cell.Location);
        }

        public static Vector3 GetPosition(Token token)
        {
            return GetCellPosition(token.Location);
        }

        /// <summary>
        /// Example: column 2, row 1 gives (60, 0, 30).
        /// </summary>
        public static Vector3 GetTilePosition(Location location)
        {
            return new Vector3
            {
                X = (location.Column * TileSize),
                Y = 0f,
                Z = (location.Row * TileSize)
            };
        }

        /// <summary>
        /// Example: column 4, row 7 gives (40, 0, 70), the cell centre that GetCellBoundingBox
        /// spans ±5 around.
        /// </summary>
        public static Vector3 GetCellPosition(Location location)
        {
            return new Vector3
            {
                X = (location.Column * CellSize),
                Y = 0f,
                Z = (location.Row * CellSize)
            };
        }

        /// <summary>
        /// Centred on the tile position, ±15 on X and Z (TileSize / 2 in integer division),
        /// reaching from −130 below ground to 32 above. CullTiles splits it at y 0 into a structure
        /// part and a hanging-earth part. Example: column 1, row 2 gives X 15–45 and Z 45–75.
        /// </summary>
        public static BoundingBox GetTileBoundingBox(Location location)
        {
            var xMin = location.Column * TileSize - TileSize / 2;
            var zMin = location.Row * TileSize - TileSize / 2;

            return new BoundingBox
            {
                Min = new Vector3
                {
                    X = xMin,
                    Y = -130,
                    Z = zMin
                },
                Max = new Vector3
                {
                    X = xMin + TileSize,
                    Y = 32,
                    Z = zMin + TileSize
                }
            };
        }

        /// <summary>
        /// Same footprint as GetTileBoundingBox but flat at y 0.
        /// </summary>
        public static BoundingBox GetTileFloorBoundingBox(Location location)
        {
            var xMin = location.Column * TileSize - TileSize / 2;
            var zMin = location.Row * TileSize - TileSize / 2;

            return new BoundingBox
            {
                Min = new Vector3
                {
                    X = xMin,
                    Y = 0,
                    Z = zMin
                },
                Max = new Vector3
                {
                    X = xMin + TileSize,
                    Y = 0,
                    Z = zMin + TileSize
                }
            };
        }

        public static BoundingBox GetCellBoundingBox(Cell cell)
        {
            return GetCellBoundingBox(cell.Location);
        }

        /// <summary>
        /// ±5 around the cell position and 1 unit high; column 0, row 0 gives X and Z from −5 to 5.
        /// </summary>
        public static BoundingBox GetCellBoundingBox(Location location)
        {
            var xMin = location.Column * CellSize - CellSize / 2;
            var zMin = location.Row * CellSize - CellSize / 2;

            return new BoundingBox
            {
                Min = new Vector3
                {
                    X = xMin,
                    Y = 0,
                    Z = zMin
                },
                Max = new Vector3
                {
                    X = xMin + CellSize,
                    Y = 1,
                    Z = zMin + CellSize
                }
            };
        }

        /// <summary>
        /// North 0, South π, East 270° and West 90°, all about the Y axis; any other value throws.
        /// </summary>
        public static float GetHeading(CardinalDirection facing)
        {
            switch (facing)
            {
                case CardinalDirection.North:
                    return 0;
                case CardinalDirection.South:
                    return MathHelper.Pi;
                case CardinalDirection.East:
                    return MathHelper.ToRadians(270);
                case CardinalDirection.West:
                    return MathHelper.ToRadians(90);
                default:
                    throw new ArgumentOutOfRangeException("facing");
            }
        }

        /// <summary>
        /// Reason flags are ORed in and masked out one by one, so enabling one reason leaves any
        /// other reason set. Both methods throw for a tile without a prop and force a re-cull.
        /// </summary>
        public void DisableStructures(MapTile tile, DisableStructureReasons reasons)
        {
            tiles[tile].DisableStructureReasons |= reasons;
            RefreshDrawList = true;
        }

        public void EnableStructures(MapTile tile, DisableStructureReasons reasons)
        {
            MapTileProp prop = tiles[tile];
            prop.DisableStructureReasons &= ~reasons;
            RefreshDrawList = true;
        }

        /// <summary>
        /// Tint sets DiffuseColor and the Tinted flag, and ClearTint resets them to white. Both
        /// need the tile to have a prop.
        /// </summary>
        public void Tint(MapTile tile, Vector3 color)
        {
            MapTileProp prop = tiles[tile];
            prop.DiffuseColor = color;
            prop.Tinted = true;
            RefreshDrawList = true;
        }

        public void ClearTint(MapTile tile)
        {
            MapTileProp prop = tiles[tile];
            prop.DiffuseColor = Color.White.ToVector3();
            prop.Tinted = false;
            RefreshDrawList = true;
        }

        /// <summary>
        /// Token lookups use TryGetValue and as, so a missing token or a prop of another type gives
        /// null instead of an exception. The tile overload below throws instead.
        /// </summary>
        public HumanProp GetProp(Player player)
        {
            Prop prop;
            tokens.TryGetValue(player.Token, out prop);

            return prop as HumanProp;
        }

        public HumanProp GetProp(PlayerToken token)
        {
            Prop prop;
            tokens.TryGetValue(token, out prop);

            return prop as HumanProp;
        }

        public ZombieProp GetProp(Zombie zombie)
        {
            Prop prop;
            tokens.TryGetValue(zombie.Token, out prop);

            return prop as ZombieProp;
        }

        public MapTileProp GetProp(MapTile tile)
        {
            return tiles[tile];
        }

        /// <summary>
        /// Looks up the tile's prop by its Name, plus optional companions under the ":extra-opaque"
        /// and ":extra-alpha" suffixes, which come back null when not loaded. A name missing from
        /// props throws. One flag turns on both underside and water, so temporary tiles get
        /// neither.
        /// </summary>
        public MapTileProp CreateTileProp(MapTile tile, bool includeUnderside, ParticleEngine particleEngine)
        {
            Prop extraOpaqueProp;
            props.TryGetValue(tile.Name + ":extra-opaque", out extraOpaqueProp);

            Prop extraAlphaProp;
            props.TryGetValue(tile.Name + ":extra-alpha", out extraAlphaProp);

            return new MapTileProp(props[tile.Name], tile, extraOpaqueProp, extraAlphaProp, particleEngine)
            {
                HasUnderside = includeUnderside,
                HasWater = includeUnderside
            };
        }

        /// <summary>
        /// Passes a null token; LoadGameContent builds its combatant this way, while map props get
        /// their PlayerToken in Map_TokenPlaced.
        /// </summary>
        public HumanProp CreateHumanProp(Texture2D texture)
        {
            return new HumanProp(null, (AnimatedProp)props["player/character"], (AnimatedProp)props["player/pedestal"], texture, this);
        }

        public HumanProp CreateHumanProp(Player player)
        {
            return CreateHumanProp(playerTextures[player.Token.Color]);
        }

        /// <summary>
        /// Zombie props made here get only the portal effect, while Map_TokenPlaced also adds meat.
        /// An unknown gender throws.
        /// </summary>
        public ZombieProp CreateZombieProp(Gender gender)
        {
            ZombieProp prop = null;
            switch (gender)
            {
                case Gender.Male:
                    prop = new ZombieProp(null, (AnimatedProp)props["zombie_male/character"], (AnimatedProp)props["zombie_male/pedestal"], this);
                    break;
                case Gender.Female:
                    prop = new ZombieProp(null, (AnimatedProp)props["zombie_female/character"], (AnimatedProp)props["zombie_female/pedestal"], this);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("gender");
            }

            prop.AddEffect((AnimatedProp)props["portal"]);
            return prop;
        }

        /// <summary>
        /// Makes a new TokenProp on each call that shares the model and texture of the loaded Heart
        /// prop, so it needs LoadGameContent.
        /// </summary>
        public TokenProp CreateHeartProp()
        {
            return new TokenProp(props["Heart"].Model, props["Heart"].Texture);
        }

        public TokenProp CreateBulletProp()
        {
            return new TokenProp(props["Bullet"].Model, props["Bullet"].Texture);
        }

        #region Private Methods

        /// <summary>
        /// Pushes the current blend and depth-stencil state, then switches to alpha blending with
        /// the X-ray stencil. Each call must be followed by DisableStructureStencil, which pops
        /// both.
        /// </summary>
        private void EnableStructureStencil()
        {
            blendState.Push(graphicsDevice.BlendState);
            depthStencilState.Push(graphicsDevice.DepthStencilState);
            graphicsDevice.BlendState = BlendState.AlphaBlend;
            graphicsDevice.DepthStencilState = XRayDepthStencilState;
        }

        private void DisableStructureStencil()
        {
            graphicsDevice.BlendState = blendState.Pop();
            graphicsDevice.DepthStencilState = depthStencilState.Pop();
        }

        /// <summary>
        /// Hearts and bullets map to their pickup textures and any other token type throws.
        /// Map_TokenRemoved calls this when such a token leaves the map.
        /// </summary>
        public void AddPickupEffect(Token token, Location location)
        {
            Texture2D texture;
            if (token is HeartToken)
            {
                texture = pickupTextures["Heart"];
            }
            else if (token is BulletToken)
            {
                texture = pickupTextures["Bullet"];
            }
            else
            {
                throw new ArgumentException("token", "Token is of an unknown type: " + token.GetType());
            }

            AddPickupEffect(texture, location);
        }

        /// <summary>
        /// Keys without a loaded texture are ignored, so a card without an icon plays no effect.
        /// </summary>
        public void AddPickupEffect(string key, Location location)
        {
            Texture2D texture;

            if (pickupTextures.TryGetValue(key, out texture))
            {
                AddPickupEffect(texture, location);
            }
        }

        /// <summary>
        /// Plays the pickup model once at the cell. On completion the handler queues it in
        /// expiredEffects for UpdateEffects to dispose.
        /// </summary>
        private void AddPickupEffect(Texture2D texture, Location location)
        {
            AnimatedProp prop = new AnimatedProp(pickupModel, texture, null, SkinnedModel.AnimationStyle.Once)
            {
                Position = GetCellPosition(location)
            };

            // Kill self when done.
            prop.AnimationCompleted += PickupEffect_AnimationCompleted;

            pickupEffects.Add(prop);
        }

        /// <summary>
        /// Spreads hearts first, then bullets, across a 90° arc starting 45° before the player's
        /// heading, 90° / count apart; a single item faces the heading itself. Example: 2 hearts
        /// and 1 bullet at heading 0 give 30° steps and headings of −45°, −15° and 15°. Each item
        /// gets a shadow with the same delay, heading and position.
        /// </summary>
        private void AddLoseEffect(Location location, float playerHeading, int hearts, int bullets)
        {
            int count = hearts + bullets;
            // Nothing used means nothing to show, and returning here keeps the division below from
            // using a zero count.
            if (count == 0)
            {
                return;
            }

            float arcSpacing = MathHelper.PiOver2 / count;
            float facing = count == 1 ? playerHeading : playerHeading - MathHelper.PiOver4;

            for (int i = 0; i < hearts; i++)
            {
                AnimatedProp heart = new AnimatedProp(props["Heart"].Model, props["Heart"].Texture, "lose", SkinnedModel.AnimationStyle.Once);
                // Each item gets its own random start delay, and its shadow copies that delay so
                // the pair moves in step.
                heart.Delay = TimeSpan.FromMilliseconds(ZombiesGame.Random.Next(0, 60));
                heart.Heading = facing;
                heart.Position = GetCellPosition(location);
                heart.AnimationCompleted += PickupEffect_AnimationCompleted;
                loseEffects.Add(heart);

                AnimatedProp shadow = new AnimatedProp(props["lose_effect/shadow"].Model, props["lose_effect/shadow"].Texture, null, SkinnedModel.AnimationStyle.Once);
                shadow.Delay = heart.Delay;
                shadow.Heading = heart.Heading;
                shadow.Position = heart.Position;
                // Matches TokenProp.Shadow's 0.5 alpha, so loss shadows look like the standing
                // token shadows.
                shadow.Alpha = TokenProp.Shadow.Alpha;
                shadow.AnimationCompleted += PickupEffect_AnimationCompleted;
                loseEffectsShadow.Add(shadow);

                facing += arcSpacing;
            }

            for (int i = 0; i < bullets; i++)
            {
                AnimatedProp bullet = new AnimatedProp(props["Bullet"].Model, props["Bullet"].Texture, "lose", SkinnedModel.AnimationStyle.Once);
                bullet.Delay = TimeSpan.FromMilliseconds(ZombiesGame.Random.Next(0, 60));
                bullet.Heading = facing;
                bullet.Position = GetCellPosition(location);
                bullet.AnimationCompleted += PickupEffect_AnimationCompleted;
                loseEffects.Add(bullet);

                AnimatedProp shadow = new AnimatedProp(props["lose_effect/shadow"].Model, props["lose_effect/shadow"].Texture, null, SkinnedModel.AnimationStyle.Once);
                shadow.Delay = bullet.Delay;
                shadow.Heading = bullet.Heading;
                shadow.Position = bullet.Position;
                shadow.Alpha = TokenProp.Shadow.Alpha;
                shadow.AnimationCompleted += PickupEffect_AnimationCompleted;
                loseEffectsShadow.Add(shadow);

                facing += arcSpacing;
            }
        }

        /// <summary>
        /// Rebuilds visibleTiles and visibleHangingEarth from the frustum and refreshes the fog on
        /// every tile prop. In a started game it also keeps the PlayerInside disable flag and the
        /// centre-of-view times current. Both lists end sorted nearest first by squared camera
        /// distance.
        /// </summary>
        private void CullTiles(GameTime gameTime)
        {
            visibleTiles.Clear();
            visibleHangingEarth.Clear();
            BoundingFrustum frustum = mCamera.ViewFrustum;

            foreach (MapTile tile in Map.AllTiles)
            {
                var tileProp = tiles[tile];
                tileProp.SetFog(FogColor, _FogStart, fogEnd);

                // The PlayerInside flag is managed here: it is set or cleared for each tile on
                // every in-game cull, from tile.HasPlayerInside.
                if (IsInGame)
                {
                    if (tile.HasPlayerInside)
                    {
                        tileProp.DisableStructureReasons |= DisableStructureReasons.PlayerInside;
                    }
                    else
                    {
                        tileProp.DisableStructureReasons &= ~DisableStructureReasons.PlayerInside;
                    }
                }

                // The full box spans −130 to 32 on Y. The copy raised to Min.Y 0 (0 to 32) decides
                // tile visibility and the copy capped at Max.Y 0 (−130 to 0) decides hanging-earth
                // visibility, so a tile can be in one list and not the other.
                var boundingBox = GetTileBoundingBox(tile.Location);
                var featureBoundingBox = boundingBox;
                featureBoundingBox.Min.Y = 0; // No features should be underground, so cull those away.

                var hangingEarthBoundingBox = boundingBox;
                hangingEarthBoundingBox.Max.Y = 0; // No hanging earth above ground, so cull those away.

                // Tile list.
                ContainmentType containment;
                frustum.Contains(ref featureBoundingBox, out containment);

                tileProp.IsOnScreen = containment != ContainmentType.Disjoint;

                if (tileProp.IsOnScreen)
                {
                    // DistanceSquared is set only for on-screen tiles, which are the only ones the
                    // comparer sorts.
                    tileProp.DistanceSquared = Vector3.DistanceSquared(mCamera.Position, tileProp.Position);
                    visibleTiles.Add(tileProp);

                    if (IsInGame)
                    {
                        bool inCenterOfView = false;

                        // A named building counts as centred when any interior cell's centre falls
                        // in the 15-unit sphere, and the flag ends both loops early. Other tiles
                        // test only their centre cell.
                        if (tile.TileData.IsNamedBuilding)
                        {
                            for (int i = 0; i < 3 && inCenterOfView == false; i++)
                            {
                                for (int j = 0; j < 3; j++)
                                {
                                    Cell cell = tile.Cells[i][j];

                                    if (cell.IsInterior)
                                    {
                                        Vector3 cellPosition = GetCellPosition(cell.Location);

                                        if (centerOfViewArea.Contains(cellPosition) != ContainmentType.Disjoint)
                                        {
                                            inCenterOfView = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            Vector3 cellPosition = GetCellPosition(tile.Center.Location);

                            if (centerOfViewArea.Contains(cellPosition) != ContainmentType.Disjoint)
                            {
                                inCenterOfView = true;
                            }
                        }

                        // Enter and exit times act as a latch: zero means unset, and each
                        // transition records the time once and zeroes the other. Repeated culls
                        // while the state holds leave the recorded time alone. Example: a tile
                        // centred at 12.5 s keeps EnterCenterOfViewTime at 12.5 s until it leaves.
                        if (inCenterOfView)
                        {
                            if (tileProp.EnterCenterOfViewTime == TimeSpan.Zero)
                            {
                                tileProp.EnterCenterOfViewTime = gameTime.TotalGameTime;
                                tileProp.ExitCenterOfViewTime = TimeSpan.Zero;
                            }
                        }
                        else
                        {
                            if (tileProp.ExitCenterOfViewTime == TimeSpan.Zero)
                            {
                                tileProp.EnterCenterOfViewTime = TimeSpan.Zero;
                                tileProp.ExitCenterOfViewTime = gameTime.TotalGameTime;
                            }
                        }
                    }
                }

                // Hanging earth list.
                frustum.Contains(ref hangingEarthBoundingBox, out containment);

                // Tested for every tile, whether or not its upper part is on screen.
                if (containment != ContainmentType.Disjoint)
                {
                    visibleHangingEarth.Add(tileProp);
                }
            }

            // Ascending squared distance, nearest first. Draw methods walk the lists forwards or
            // backwards depending on whether they need the nearest or the farthest first.
            visibleTiles.Sort(frontToBackPropComparer);
            visibleHangingEarth.Sort(frontToBackPropComparer);
        }

        /// <summary>
        /// Collects tokens only from tiles already in visibleTiles, so it must run after CullTiles,
        /// and tokens keep that tile order, nearest tile first. Each token found must have a prop
        /// in tokens, or the lookup throws.
        /// </summary>
        private void CullTokens(GameTime gameTime)
        {
            visibleTokens.Clear();

            foreach (MapTileProp tileProp in visibleTiles)
            {
                MapTile tile = tileProp.Tile;
                bool isNamedBuilding = tile.TileData.IsNamedBuilding;

                for (int x = 0; x < 3; x++)
                {
                    for (int y = 0; y < 3; y++)
                    {
                        Cell cell = tile.Cells[x][y];

                        // Only draw structure tokens when the player isn't inside, or when in transit.
                        if (isNamedBuilding == false || cell.IsInterior == false || tileProp.StructuresDisabled || tileProp.IsTransitioning)
                        {
                            foreach (Token token in cell.Tokens)
                            {
                                var tokenProp = tokens[token];
                                // The first mesh's bounding sphere, moved into world space by the
                                // prop's World matrix, stands in for the whole token in the
                                // frustum test.
                                BoundingSphere boundingSphere = tokenProp.Model.Meshes[0].BoundingSphere.Transform(tokenProp.World);

                                if (mCamera.ViewFrustum.Contains(boundingSphere) != ContainmentType.Disjoint)
                                {
                                    // Do detail checking.
                                    tokenProp.DistanceSquared = Vector3.DistanceSquared(mCamera.Position, GetPosition(token));
                                    // The squared distance stored just above is measured to the
                                    // token's cell centre, not to the prop's current position. It
                                    // feeds the 190-unit switch between model and icon.
                                    visibleTokens.Add(token);
                                }
                            }
                        }
                    }
                }
            }

            if (IsInGame)
            {
                // Each player's token needs a HumanProp here. The same latch as for tiles records
                // when a player's cell enters or leaves the centre sphere, checked for all players
                // whether visible or not.
                foreach (Player player in Game.Players)
                {
                    Token token = player.Token;
                    var tokenProp = (HumanProp) tokens[token];
                    var cellPosition = GetCellPosition(token.Cell.Location);

                    if (centerOfViewArea.Contains(cellPosition) != ContainmentType.Disjoint)
                    {
                        if (tokenProp.EnterCenterOfViewTime == TimeSpan.Zero)
                        {
                            tokenProp.EnterCenterOfViewTime = gameTime.TotalGameTime;
                            tokenProp.ExitCenterOfViewTime = TimeSpan.Zero;
                        }
                    }
                    else
                    {
                        if (tokenProp.ExitCenterOfViewTime == TimeSpan.Zero)
                        {
                            tokenProp.ExitCenterOfViewTime = gameTime.TotalGameTime;
                            tokenProp.EnterCenterOfViewTime = TimeSpan.Zero;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fog starts where the camera ray meets the ground and ends 110 units further on; when the
        /// ray misses, the previous start is kept. Example: a hit at 300 gives fog from 300 to 410.
        /// </summary>
        private void SetFogDistance()
        {
            float? distance;
            var ray = new Ray(mCamera.Position, mCamera.ViewFrustum.Far.Normal);
            ray.Intersects(ref groundPlane, out distance);

            if (distance != null)
            {
                _FogStart = distance.Value;
            }

            // Always render out to the set fogEnd value.
            fogEnd = _FogStart + FogRange;
        }

        /// <summary>
        /// The same ray test for any camera, without touching renderer state; a miss returns 0.
        /// </summary>
        public static float GetFogStart(Camera camera)
        {
            float? distance;
            var ray = new Ray(camera.Position, camera.ViewFrustum.Far.Normal);
            ray.Intersects(ref groundPlane, out distance);

            if (distance != null)
            {
                return distance.Value;
            }
            return 0;
        }

        /// <summary>
        /// Draws a start arrow at path[start] turned toward the next cell, one straight or turn
        /// piece for each inner cell, and an arrowhead on the last cell turned by the last step. At
        /// least two locations from start are required. With exactly two, only the start arrow and
        /// the head are drawn.
        /// </summary>
        private void DrawPath(List<Location> path, int start)
        {
            int count = path.Count - start;

            Matrix view = mCamera.View;
            Matrix projection = mCamera.Projection;
            Matrix rotation;
            Matrix world;

            GetArrowRotationMatrix(path[start], path[start + 1], out rotation);
            world = rotation * Matrix.CreateTranslation(GetCellPosition(path[start]));
            arrowStartModel.Draw(world, view, projection);

            if (count > 2)
            {
                for (int i = start + 1; i < path.Count - 1; i++)
                {
                    var location = path[i];
                    var prevLocation = path[i - 1];
                    var nextLocation = path[i + 1];

                    world = Matrix.CreateTranslation(GetCellPosition(location));

                    // When the previous and next cells differ in both row and column, the path
                    // bends here, and the flags record which two sides are touched.
                    if (prevLocation.Row != nextLocation.Row && prevLocation.Column != nextLocation.Column)
                    {
                        bool n = prevLocation == location.North || nextLocation == location.North;
                        bool s = prevLocation == location.South || nextLocation == location.South;
                        bool e = prevLocation == location.East || nextLocation == location.East;
                        bool w = prevLocation == location.West || nextLocation == location.West;

                        // South–west uses π, south–east 270°, north–west 90°, and anything else
                        // (north–east) uses identity.
                        if (s && w)
                        {
                            rotation = arrowRotationMatrices[1];
                        }
                        else if (s && e)
                        {
                            rotation = arrowRotationMatrices[2];
                        }
                        else if (n && w)
                        {
                            rotation = arrowRotationMatrices[3];
                        }
                        else
                        {
                            rotation = arrowRotationMatrices[0];
                        }

                        // Rotation comes first and translation second, so the piece turns about
                        // its own centre before moving to the cell.
                        Matrix.Multiply(ref rotation, ref world, out world);
                        arrowTurnModel.Draw(world, view, projection);
                    }
                    else
                    {
                        GetArrowRotationMatrix(location, nextLocation, out rotation);
                        Matrix.Multiply(ref rotation, ref world, out world);
                        arrowStraightModel.Draw(world, view, projection);
                    }
                }
            }

            GetArrowRotationMatrix(path[path.Count - 2], path[path.Count - 1], out rotation);
            world = rotation * Matrix.CreateTranslation(GetCellPosition(path[path.Count - 1]));
            arrowHeadModel.Draw(world, view, projection);
        }

        /// <summary>
        /// A decrease in row is checked first, then a decrease and an increase in column. An
        /// increase in row, or an unchanged location, falls through to identity. Example: row 3,
        /// column 2 to row 3, column 1 gives the 270° matrix.
        /// </summary>
        private static void GetArrowRotationMatrix(Location location, Location nextLocation, out Matrix rotation)
        {
            if (location.Row > nextLocation.Row)
            {
                rotation = arrowRotationMatrices[1];
            }
            else if (location.Column > nextLocation.Column)
            {
                rotation = arrowRotationMatrices[2];
            }
            else if (location.Column < nextLocation.Column)
            {
                rotation = arrowRotationMatrices[3];
            }
            else
            {
                rotation = arrowRotationMatrices[0];
            }
        }

        /// <summary>
        /// Corners of a CellSize square from −5 to 5 on X and Z at y 0, in the vertex order
        /// tileIndexData expects. Rectangle's Top is its smaller Y, used here as Z.
        /// </summary>
        private static VertexPositionColor[] CreateTilePrimitive()
        {
            var rectangle = new Rectangle(-CellSize / 2, -CellSize / 2, CellSize, CellSize);
            var topLeft = new Vector3(rectangle.Left, 0, rectangle.Top);
            var bottomLeft = new Vector3(rectangle.Left, 0, rectangle.Bottom);
            var topRight = new Vector3(rectangle.Right, 0, rectangle.Top);
            var bottomRight = new Vector3(rectangle.Right, 0, rectangle.Bottom);

            return new[]
                {
                    new VertexPositionColor(bottomRight, Color.White),
                    new VertexPositionColor(bottomLeft, Color.White),
                    new VertexPositionColor(topLeft, Color.White),
                    new VertexPositionColor(topRight, Color.White)
                };
        }

        #region Load

        /// <summary>
        /// Texture1 and Texture2 come back as render targets whose pixels are filled only when
        /// DrawOpaque3D runs the queued keying. The other textures load through the content
        /// manager.
        /// </summary>
        private void LoadMenuTextures(object loadingLock)
        {
            // No lock here: MonoGame creates textures through the main thread, which waits on this lock.
            Texture1 = LoadTextureStream("textures/texture_01");
            Texture2 = LoadTextureStream("textures/texture_02");

            skyboxTexture = content.Load<Texture2D>("textures/city_bg");
            SparkTexture = content.Load<Texture2D>("particles/spark");
            SmokeTexture = content.Load<Texture2D>("particles/smoke");

            // Set the props's default texture to the texture loaded above.
            MapTileProp.PropsTexture = Texture2;

            ZombieMaleTexture = content.Load<Texture2D>("textures/zombie_male");
            ZombieFemaleTexture = content.Load<Texture2D>("textures/zombie_female");

            // Made by hand rather than by the content manager, so UnloadContent disposes it
            // separately.
            blankTexture = new Texture2D(graphicsDevice, 1, 1);
            blankTexture.SetData(new[] {Color.White});
        }

        /// <summary>
        /// playerTextures lookups throw for a colour not listed here, while AddPickupEffect(string)
        /// skips keys missing from pickupTextures.
        /// </summary>
        private void LoadGameTextures()
        {
            playerTextures = new Dictionary<PlayerTokenColor, Texture2D>
                {
                    {PlayerTokenColor.Black, content.Load<Texture2D>("textures/player_black")},
                    {PlayerTokenColor.Blue, content.Load<Texture2D>("textures/player_blue")},
                    {PlayerTokenColor.Green, content.Load<Texture2D>("textures/player_green")},
                    {PlayerTokenColor.Orange, content.Load<Texture2D>("textures/player_orange")},
                    {PlayerTokenColor.Red, content.Load<Texture2D>("textures/player_red")},
                    {PlayerTokenColor.Yellow, content.Load<Texture2D>("textures/player_yellow")},
                };

            pickupTextures = new Dictionary<string, Texture2D>
                                 {
                                     {"Heart", content.Load<Texture2D>("textures/icon_heart")},
                                     {"Bullet", content.Load<Texture2D>("textures/icon_bullet")},
                                     {"Zombie", content.Load<Texture2D>("textures/icon_zombie")},

                                     {
                                         "all_the_marbles", content.Load<Texture2D>("textures/icon_marbles")
                                     }
                                     ,
                                     {"chainsaw", content.Load<Texture2D>("textures/icon_chainsaw")},
                                     {
                                         "fire_axe", content.Load<Texture2D>("textures/icon_fireaxe")
                                     }
                                     ,
                                     {
                                         "first_aid_kit",
                                         content.Load<Texture2D>("textures/icon_firstaid")
                                     }
                                     ,
                                     {"grenade", content.Load<Texture2D>("textures/icon_grenade")},
                                     {
                                         "hey_look_a_shotgun",
                                         content.Load<Texture2D>("textures/icon_shotgun")
                                     }
                                     ,
                                     {
                                         "lots_of_ammo", content.Load<Texture2D>("textures/icon_ammo")
                                     }
                                     ,
                                     {
                                         "molotov_cocktail",
                                         content.Load<Texture2D>("textures/icon_molotov")
                                     }
                                     ,
                                     {
                                         "skateboard",
                                         content.Load<Texture2D>("textures/icon_skateboard")
                                     }
                                 };
        }

        /// <summary>
        /// Reads the PNG straight from the title container with Texture2D.FromStream and returns an
        /// empty render target of the same size at once; the queued action draws into it later.
        /// With the default Add blend function over the opaque black clear, the two passes work out
        /// as follows. A texel with alpha 1 ends with its own colour and alpha 0; a texel with
        /// alpha 0 ends black with alpha 1.
        /// </summary>
        private Texture2D LoadTextureStream(string assetName)
        {
            Texture2D originalTexture = null;

            using (
                var fileStream = TitleContainer.OpenStream("Content\\" + assetName + ".png")
                )
            {
                originalTexture = Texture2D.FromStream(graphicsDevice, fileStream);
            }

            var whiteKeyed = new RenderTarget2D(graphicsDevice, originalTexture.Width,
                                            originalTexture.Height);

            // MonoGame draws on the main thread only: the keying is done there, before the next 3D draw.
            Action keyTexture = () =>
            {
                // Render the image onto a render target.
                graphicsDevice.SetRenderTarget(whiteKeyed);

                // Clear the render target to an opaque black colour.
                graphicsDevice.Clear(Color.Black);

                // Plain source-alpha blending over the black clear, writing all channels.
                var blackPixelFix = new BlendState
                                        {
                                            ColorWriteChannels = ColorWriteChannels.All,
                                            AlphaDestinationBlend = Blend.InverseSourceAlpha,
                                            ColorDestinationBlend = Blend.InverseSourceAlpha,
                                            AlphaSourceBlend = Blend.SourceAlpha,
                                            ColorSourceBlend = Blend.SourceAlpha
                                        } ;

                // Writes alpha only, multiplying the existing alpha by one minus the source alpha.
                var nonBlackPixels = new BlendState
                                             {
                                                 ColorWriteChannels = ColorWriteChannels.Alpha,
                                                 AlphaDestinationBlend = Blend.InverseSourceAlpha,
                                                 ColorDestinationBlend = Blend.InverseSourceAlpha,
                                                 AlphaSourceBlend = Blend.Zero,
                                                 ColorSourceBlend = Blend.Zero
                                             };

                using (var renderSpriteBatch = new SpriteBatch(graphicsDevice))
                {
                    renderSpriteBatch.Begin(SpriteSortMode.Immediate, blackPixelFix);
                    renderSpriteBatch.Draw(originalTexture, originalTexture.Bounds, Color.White);
                    renderSpriteBatch.End();

                    renderSpriteBatch.Begin(SpriteSortMode.Immediate, nonBlackPixels);
                    renderSpriteBatch.Draw(originalTexture, originalTexture.Bounds, Color.White);
                    renderSpriteBatch.End();
                }

                // Switches drawing back to the back buffer before anything else draws.
                graphicsDevice.SetRenderTarget(null);

                // keyed: the source and the blend states are done with
                originalTexture.Dispose();
                blackPixelFix.Dispose();
                nonBlackPixels.Dispose();
            };

            // Queued under the same lock that DrawOpaque3D takes to run and clear the queue.
            lock (pendingTextureDraws)
            {
                pendingTextureDraws.Add(keyTexture);
            }

            return whiteKeyed;
        }

        /// <summary>
        /// Each tile prop is keyed by the tile Name that CreateTileProp looks up. The named tiles
        /// use Texture1, while corner, crossroads, straight and t_junction use Texture2. Two tiles
        /// add animated companions under the extra suffixes.
        /// </summary>
        private void LoadTiles()
        {
            props.Add("town_square", new StaticProp(content.Load<Model>("tiles/town_square"), Texture1));
            props.Add("helipad_civilian", new StaticProp(content.Load<Model>("tiles/helipad_civilian"), Texture1));

            props.Add("helipad_civilian:extra-opaque",
                      new AnimatedProp(content.Load<Model>("tiles/helipad_civilian_chopper"), Texture2));

            props.Add("army_surplus_store", new StaticProp(content.Load<Model>("tiles/army_surplus_store"), Texture1));
            props.Add("drug_store", new StaticProp(content.Load<Model>("tiles/drug_store"), Texture1));
            props.Add("fire_station", new StaticProp(content.Load<Model>("tiles/fire_station"), Texture1));
            props.Add("florist_shop", new StaticProp(content.Load<Model>("tiles/florist_shop"), Texture1));
            props.Add("gas_station", new StaticProp(content.Load<Model>("tiles/gas_station"), Texture1));
            props.Add("hardware_store", new StaticProp(content.Load<Model>("tiles/hardware_store"), Texture1));
            props.Add("hospital", new StaticProp(content.Load<Model>("tiles/hospital"), Texture1));
            props.Add("lawn_and_garden_store", new StaticProp(content.Load<Model>("tiles/lawn_and_garden_store"), Texture1));
            props.Add("police_station", new StaticProp(content.Load<Model>("tiles/police_station"), Texture1));

            props.Add("police_station:extra-alpha",
                      new AnimatedProp(content.Load<Model>("tiles/police_station_sirens"), Texture2));

            props.Add("skate_shop", new StaticProp(content.Load<Model>("tiles/skate_shop"), Texture1));
            props.Add("sporting_goods_store", new StaticProp(content.Load<Model>("tiles/sporting_goods_store"), Texture1));
            props.Add("toy_store", new StaticProp(content.Load<Model>("tiles/toy_store"), Texture1));
            props.Add("corner", new StaticProp(content.Load<Model>("tiles/corner"), Texture2));
            props.Add("crossroads", new StaticProp(content.Load<Model>("tiles/crossroads"), Texture2));
            props.Add("straight", new StaticProp(content.Load<Model>("tiles/straight"), Texture2));
            props.Add("t_junction", new StaticProp(content.Load<Model>("tiles/t_junction"), Texture2));
        }

        /// <summary>
        /// Character and pedestal load with no texture; CreateHumanProp and Map_TokenPlaced supply
        /// one per player.
        /// </summary>
        private void LoadMenuTokens()
        {
            // Only need the effects for menus, leave the other animated effects for in-game.
            props.Add("player/character", new AnimatedProp(content.Load<Model>("tokens/player/character"), null));
            props.Add("player/pedestal", new AnimatedProp(content.Load<Model>("tokens/player/pedestal"), null));
        }

        /// <summary>
        /// Adds the in-game token props; the zombie props use the zombie textures from
        /// LoadMenuTextures.
        /// </summary>
        private void LoadGameTokens()
        {
            // Player tokens.
            props.Add("player/axe", new AnimatedProp(content.Load<Model>("tokens/player/axe"), Texture2));
            props.Add("player/chainsaw", new AnimatedProp(content.Load<Model>("tokens/player/chainsaw"), Texture2));
            props.Add("player/grenade", new AnimatedProp(content.Load<Model>("tokens/player/grenade"), Texture2));
            props.Add("player/molotov", new AnimatedProp(content.Load<Model>("tokens/player/molotov"), Texture2));
            props.Add("player/shotgun", new AnimatedProp(content.Load<Model>("tokens/player/shotgun"), Texture2));
            props.Add("player/pistol", new AnimatedProp(content.Load<Model>("tokens/player/pistol"), Texture2));
            props.Add("player/cross", new AnimatedProp(content.Load<Model>("tokens/player/cross"), Texture2));

            // Zombie tokens.
            props.Add("zombie_male/character", new AnimatedProp(content.Load<Model>("tokens/zombie_male/character"), ZombieMaleTexture));
            props.Add("zombie_male/pedestal", new AnimatedProp(content.Load<Model>("tokens/zombie_male/pedestal"), ZombieMaleTexture));
            // Reads the male entries' Model.Tag, so the male character and pedestal must be added
            // first.
            props.Add("zombie_female/character", new AnimatedProp(content.Load<Model>("tokens/zombie_female/character"), ZombieFemaleTexture, null,
                                                                  SkinnedModel.AnimationStyle.Normal,
                                                                  props["zombie_male/character"].Model.Tag));
            props.Add("zombie_female/pedestal", new AnimatedProp(content.Load<Model>("tokens/zombie_female/pedestal"), ZombieFemaleTexture, null,
                                                                 SkinnedModel.AnimationStyle.Normal,
                                                                 props["zombie_male/pedestal"].Model.Tag));

            // Misc zombie props.
            props.Add("portal", new AnimatedProp(content.Load<Model>("props/portal"), Texture1));
            props.Add("meat", new AnimatedProp(content.Load<Model>("props/meat"), Texture1));

            // Pickup tokens.
            props.Add("Heart", new AnimatedProp(content.Load<Model>("tokens/heart/heart"), Texture1));
            props.Add("Bullet", new AnimatedProp(content.Load<Model>("tokens/bullet/bullet"), Texture1));

            // Pickup losing effects.
            props.Add("lose_effect/shadow", new AnimatedProp(content.Load<Model>("tokens/icon_shadows_bounce"), Texture2));
        }

        /// <summary>
        /// Loads the four arrow pieces and gives each one Texture1 with white ambient and diffuse
        /// colour.
        /// </summary>
        private void LoadArrowProps()
        {
            arrowStartModel = content.Load<Model>("props/arrow_start");
            arrowStraightModel = content.Load<Model>("props/arrow_straight");
            arrowTurnModel = content.Load<Model>("props/arrow_turn");
            arrowHeadModel = content.Load<Model>("props/arrowhead");

            InitArrowProp(arrowStartModel);
            InitArrowProp(arrowStraightModel);
            InitArrowProp(arrowTurnModel);
            InitArrowProp(arrowHeadModel);
        }
        
        private void AddPickupTexture(ContentManager content, string name, string assetName)
        {
            pickupTextures.Add(name, content.Load<Texture2D>("textures/" + assetName));
        }

        private void InitArrowProp(Model model)
        {
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.Texture = Texture1;
                    effect.TextureEnabled = true;
                    effect.AmbientLightColor = Color.White.ToVector3();
                    effect.DiffuseColor = Color.White.ToVector3();
                }
            }
        }

        /// <summary>
        /// Changes the effects on the model itself, so later draws of that model use the new alpha.
        /// </summary>
        private static void SetAlpha(Model model, float alpha)
        {
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.Alpha = alpha;
                }
            }
        }

        /// <summary>
        /// Gives each effect of the model the texture with white ambient and diffuse colour.
        /// </summary>
        private static void SetTexture(Model model, Texture2D texture)
        {
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.AmbientLightColor = Color.White.ToVector3();
                    effect.DiffuseColor = Color.White.ToVector3();
                    effect.Texture = texture;
                    effect.TextureEnabled = true;
                }
            }
        }

        private static void SetFog(Model model, Vector3 color, float start, float end)
        {
            foreach (ModelMesh mesh in model.Meshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.FogEnabled = true;
                    effect.FogColor = color;
                    effect.FogStart = start;
                    effect.FogEnd = end;
                }
            }
        }

        /// <summary>
        /// Subscribe and Unsubscribe act on the _map field, not on the parameter, so the field must
        /// already hold the intended map.
        /// </summary>
        private void Subscribe(Map map)
        {
            _map.TilePlaced += Map_TilePlaced;
            _map.TemporaryTilePlaced += Map_TemporaryTilePlaced;
            _map.TemporaryTileRemoved += Map_TemporaryTileRemoved;
            _map.TokenPlaced += Map_TokenPlaced;
            _map.TokenRemoved += Map_TokenRemoved;
        }

        private void Unsubscribe(Map map)
        {
            _map.TilePlaced -= Map_TilePlaced;
            _map.TemporaryTilePlaced -= Map_TemporaryTilePlaced;
            _map.TemporaryTileRemoved -= Map_TemporaryTileRemoved;
            _map.TokenPlaced -= Map_TokenPlaced;
            _map.TokenRemoved -= Map_TokenRemoved;
        }

        #endregion

        #region Subscricbe

        /// <summary>
        /// Only players already in game.Players at this moment get a CombatEnded handler.
        /// </summary>
        private void Subscribe(ZombiesGame game)
        {
            game.CardPlayed += ZombiesGame_CardPlayed;
            
            foreach (var player in game.Players)
            {
                player.CombatEnded += Player_CombatEnded;
            }
        }

        private void Unsubscribe(ZombiesGame game)
        {
            game.CardPlayed -= ZombiesGame_CardPlayed;

            foreach (var player in game.Players)
            {
                player.CombatEnded -= Player_CombatEnded;
            }
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Advances pickup effects, loss effects and loss shadows, then disposes the expired ones.
        /// A pickup effect advances only when no earlier one in the list shares its position.
        /// Example: with two effects on one cell, the second waits until the first completes and is
        /// removed.
        /// </summary>
        private void UpdateEffects(GameTime gameTime)
        {
            for (int i = 0; i < pickupEffects.Count; i++)
            {
                var effect = pickupEffects[i];

                // Since we can't draw pickup effect when they're stacked on
                // on top of each other (they shadow each other), we want to
                // only update the first one that has a duplicate position.
                // That way they appear from the heart but remain in standard
                // facing order.
                bool offsetDuplicates = true;
                for (int j = 0; j < i; j++)
                {
                    if (effect.Position == pickupEffects[j].Position)
                    {
                        offsetDuplicates = false;
                        break;
                    }
                }

                if (offsetDuplicates)
                {
                    effect.Update(gameTime);
                }
            }

            foreach (var effect in loseEffects)
            {
                effect.Update(gameTime);
            }

            foreach (var effect in loseEffectsShadow)
            {
                effect.Update(gameTime);
            }

            // The completion handler only records props, and removal happens here after the loops,
            // so no list changes while it is being enumerated. List.Remove ignores props that a
            // list does not hold.
            foreach (var effect in expiredEffects)
            {
                effect.Dispose();
                pickupEffects.Remove(effect);
                loseEffects.Remove(effect);
                loseEffectsShadow.Remove(effect);
            }

            expiredEffects.Clear();
        }

        private void DrawSkybox()
        {
            Matrix view = mCamera.View;
            Matrix projection = mCamera.Projection;

            skyboxRocksModel.Draw(Matrix.Identity, view, projection);
            skyboxModel.Draw(Matrix.Identity, view, projection);
        }

        /// <summary>
        /// Nearest tiles first. Fog is set again here because the camera can change the fog range
        /// between culls.
        /// </summary>
        private void DrawTiles()
        {
            for (int i = 0; i < visibleTiles.Count; i++)
            {
                var prop = visibleTiles[i];
                prop.SetFog(FogColor, _FogStart, fogEnd);
                prop.DrawTile(mCamera);
            }
        }

        /// <summary>
        /// Draws structures in the same nearest-first order, under the stencil-writing state
        /// DrawOpaque3D sets before calling this.
        /// </summary>
        private void DrawStructures()
        {
            for (int i = 0; i < visibleTiles.Count; i++)
            {
                var prop = visibleTiles[i];
                prop.DrawStructure(mCamera);
            }
        }

        private void DrawProps()
        {
            foreach (var prop in visibleTiles)
            {
                prop.DrawProps(mCamera);
            }
        }

        /// <summary>
        /// Farthest first for translucent lights; depth is tested but not written, and both faces
        /// are drawn.
        /// </summary>
        private void DrawLights()
        {
            graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            graphicsDevice.RasterizerState = RasterizerState.CullNone;

            for (int i = visibleTiles.Count - 1; i >= 0; i--)
            {
                var prop = visibleTiles[i];
                prop.DrawLights(mCamera);
            }
        }

        /// <summary>
        /// Also farthest first, so nearer translucent parts blend over farther ones.
        /// </summary>
        private void DrawAlpha()
        {
            graphicsDevice.BlendState = BlendState.AlphaBlend;
            graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            for (int i = visibleTiles.Count - 1; i >= 0; i--)
            {
                var prop = visibleTiles[i];
                prop.DrawAlpha(mCamera);
            }
        }

        /// <summary>
        /// The shared water and underside props get the current fog before each tile draws its
        /// hanging earth with them.
        /// </summary>
        private void DrawHangingEarth()
        {
            for (int i = 0; i < visibleHangingEarth.Count; i++)
            {
                var prop = visibleHangingEarth[i];
                WaterProp.SetFog(FogColor, _FogStart, fogEnd);
                UndersideProp.SetFog(FogColor, _FogStart, fogEnd);
                prop.DrawHangingEarth(mCamera);
            }
        }

        /// <summary>
        /// Walks visibleTokens backwards, which visits the farthest tile first, and skips tokens
        /// past the 3D distance limit. In a game, player tokens pass two filters, and only those
        /// drawn get WasRendered true. Heart tokens turn grey once the current player already holds
        /// the maximum number of hearts.
        /// </summary>
        private void DrawTokens()
        {
            for (int i = visibleTokens.Count - 1; i >= 0; i--)
            {
                Token token = visibleTokens[i];
                Prop prop = tokens[token];

                if (prop.DistanceSquared >= Max3DPropDistanceSquared)
                {
                    continue;
                }

                if (token is PlayerToken)
                {
                    if (IsInGame)
                    {
                        // Only draw a player token if there is only one on each
                        // cell, or if there are multiple, only the one belonging
                        // to the player playing this turn.

                        var playerToken = token as PlayerToken;
                        var combatantProp = (HumanProp)prop;
                        combatantProp.WasRendered = false;

                        // Hidden when another player token on the cell belongs to a player who is
                        // forcing a draw.
                        if (ShouldDrawPlayerToken(playerToken) == false)
                        {
                            continue;
                        }

                        // This is tricky because we ideally want to rotate between multiple
                        // player tokens on a space based off a timer.  However, we're using
                        // culling which builds render list once, so the cheap way to do that
                        // is to check the current ticks against the player's, and if they 
                        // match, and the player is not the proper render player, skip rendering.
                        //
                        // Now, this becomes slightly more complicated. If the player is in
                        // combat, and no movement occurred, the player is forced to draw
                        // because that's the player's turn going on. So in that case, don't
                        // skip drawing.
                        //
                        // Another odd case is the case where the player that is rolling passes
                        // through a square with another player on it that is not rolling, and
                        // shares that square with it for a while.  Instead of getting skipped,
                        // we draw only the rolling player in that situation since they have
                        // "priority". 
                        Cell cell = token.Cell;
                        var cellPlayerCount = CountPlayersOnCell(cell);
                        if (cellPlayerCount > 1)
                        {
                            Player player = playerToken.Owner;

                            // With several stationary players on a cell, only the one whose index
                            // equals FocusedPlayer modulo their count is shown, unless a player
                            // forces a draw or is moving. Example: three stationary players and
                            // FocusedPlayer 7 give 7 % 3 = 1, the second player; two seconds
                            // later, 8 % 3 = 2 shows the third.
                            if (GetPlayerIndexOnCell(cell, player) != FocusedPlayer % cellPlayerCount &&
                                IsForcingDraw(player) == false && GetProp(player).IsMoving == false)
                            {
                                continue;
                            }
                        }

                        combatantProp.WasRendered = true;
                    }
                }
                else if (token is HeartToken)
                {
                    // Set color to black and white as needed to repesent limit.
                    if (Game.CurrentPlayer.Hearts < Game.RuleSet.MaxLifeTokens)
                    {
                        prop.DiffuseColor = Color.White.ToVector3();
                    }
                    else
                    {
                        prop.DiffuseColor = Color.Gray.ToVector3();
                    }
                }

                prop.Draw(mCamera);
            }
        }

        private void DrawLoseEffects()
        {
            foreach (var effect in loseEffects)
            {
                effect.Draw(mCamera);
            }
        }

        private void DrawPickupEffects()
        {
            foreach (var effect in pickupEffects)
            {
                // The head bone of the pickup props is connected to bone #5, so do
                // the offsetting here.
                var bonePosition = Vector3.Transform(effect.Position, effect.Model.Bones["joint5"].Transform);
                effect.DrawBillboard(mCamera, bonePosition);
            }
        }

        /// <summary>
        /// Draws near tokens as flat colour over structure pixels only, using the X-ray stencil.
        /// Player props take their owner's colour at 0.35 alpha and others are red at 0.2. Tokens
        /// on interior cells are skipped unless the tile's structures are disabled.
        /// </summary>
        private void DrawXRayTokens()
        {
            graphicsDevice.DepthStencilState = XRayDepthStencilState;

            foreach (var token in visibleTokens)
            {
                var tileProp = tiles[token.Tile];

                // Exclude tokens on visible interior.
                if (token.Cell.IsInterior == false || tileProp.StructuresDisabled == true)
                {
                    var prop = tokens[token];

                    if (prop.DistanceSquared >= Max3DPropDistanceSquared)
                    {
                        continue;
                    }

                    var texture = prop.Texture;
                    var alpha = prop.Alpha;
                    var color = prop.DiffuseColor;

                    // Texture, alpha and colour are swapped on the token's own prop and restored
                    // after drawing, so the normal pass in the next frame is unaffected.
                    prop.Texture = blankTexture;

                    var player = prop as HumanProp;
                    if (player != null)
                    {
                        prop.DiffuseColor = player.Token.Owner.Color.ToVector3();
                        prop.Alpha = 0.35f;
                    }
                    else
                    {
                        prop.DiffuseColor = Color.Red.ToVector3();
                        prop.Alpha = 0.20f;
                    }

                    prop.Draw(mCamera);

                    prop.Texture = texture;
                    prop.Alpha = alpha;
                    prop.DiffuseColor = color;
                }
            }
        }

        /// <summary>
        /// One shared shadow prop is moved to each heart and bullet before it is drawn, so the
        /// draws have to happen one at a time in this loop.
        /// </summary>
        private void DrawTokenShadows()
        {
            var shadow = TokenProp.Shadow;

            for (int i = 0; i < visibleTokens.Count; i++)
            {
                var token = visibleTokens[i];

                if (token is HeartToken || token is BulletToken)
                {
                    var prop = tokens[token];
                    shadow.Position = prop.Position + ShadowOffset;
                    shadow.Heading = prop.Heading;
                    shadow.Draw(mCamera);
                }
            }

            // Draw the lose effect shadow.
            foreach (var effect in loseEffectsShadow)
            {
                effect.Draw(mCamera);
            }
        }

        /// <summary>
        /// Returns false when another player token on the same cell belongs to a player forcing a
        /// draw, so that player's token is the one shown.
        /// </summary>
        private bool ShouldDrawPlayerToken(PlayerToken playerToken)
        {
            var cell = playerToken.Cell;

            for (int i = 0; i < cell.Tokens.Count; i++)
            {
                var token = cell.Tokens[i];

                if (token == playerToken)
                {
                    continue;
                }

                var otherPlayerToken = token as PlayerToken;
                if (otherPlayerToken != null)
                {
                    var owner = otherPlayerToken.Owner;
                    if (IsForcingDraw(owner))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Forces a draw only for the current player: during combat always, and otherwise, when not
        /// moving, in the roll and movement phases. A moving player returns false here; DrawTokens
        /// draws moving tokens anyway.
        /// </summary>
        private bool IsForcingDraw(Player player)
        {
            // Only forcing draw on current player.
            if (player != Game.CurrentPlayer)
            {
                return false;
            }

            // If combat is going on and no movement, force draw.
            if (player.IsInCombat)
            {
                return true;
            }

            // If player is rolling or moving, also force that.
            HumanProp prop = GetProp(player);
            if (prop.IsMoving)
            {
                return false;
            }

            if (player.CurrentPhase == Phase.RollForMovement)
            {
                return true;
            }

            if (player.CurrentPhase == Phase.Movement)
            {
                return true;
            }

            // Otherwise it should be random.
            return false;
        }

        /// <summary>
        /// Moving players are left out, so a player passing through does not change the rotation
        /// count.
        /// </summary>
        private int CountPlayersOnCell(Cell cell)
        {
            int playerCount = 0;

            foreach (var token in cell.Tokens)
            {
                var playerToken = token as PlayerToken;
                if (playerToken != null)
                {
                    var prop = GetProp(playerToken.Owner);
                    if (prop.IsMoving == false)
                    {
                        playerCount++;
                    }
                }
            }

            return playerCount;
        }

        /// <summary>
        /// Returns the player's index among the stationary players, in cell.Tokens order. It
        /// returns −1 when the player is moving or not on the cell, which never matches
        /// FocusedPlayer % count.
        /// </summary>
        private int GetPlayerIndexOnCell(Cell cell, Player player)
        {
            int playerCount = 0;

            foreach (var token in cell.Tokens)
            {
                var playerToken = token as PlayerToken;
                if (playerToken != null)
                {
                    var prop = GetProp(playerToken.Owner);
                    if (prop.IsMoving == false)
                    {
                        if (playerToken.Owner == player)
                        {
                            return playerCount;
                        }

                        playerCount++;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Turns off a tile's water when any tile sits behind it, on the side opposite its facing;
        /// a tile facing North checks its South neighbour. Water is never turned back on here. Null
        /// tiles and tiles without props are ignored.
        /// </summary>
        private void RemoveBlockedWater(MapTile tile)
        {
            if (tile == null)
            {
                return;
            }

            MapTileProp prop;
            if (tiles.TryGetValue(tile, out prop) == false)
            {
                return;
            }

            // Two tiles in a row of the same facing should always have water
            // on the back edge. Any time this rule doesn't apply, disable the
            // water.

            MapTile backwardTile = null;

            switch (tile.Facing)
            {
                case CardinalDirection.North:
                    backwardTile = Map.GetTile(tile.Location.South);
                    break;
                case CardinalDirection.South:
                    backwardTile = Map.GetTile(tile.Location.North);
                    break;
                case CardinalDirection.East:
                    backwardTile = Map.GetTile(tile.Location.West);
                    break;
                case CardinalDirection.West:
                    backwardTile = Map.GetTile(tile.Location.East);
                    break;
            }

            if (backwardTile != null)
            {
                prop.HasWater = false;
            }
        }

        #endregion

        #region Event Handlers
        /// <summary>
        /// Shows the played card's icon above the player's cell; a card with no loaded icon shows
        /// nothing.
        /// </summary>
        private void ZombiesGame_CardPlayed(object sender, PlayedCardEventArgs e)
        {
            AddPickupEffect(e.Card.Key, e.Player.Token.Location);
        }
        
        /// <summary>
        /// Creates a full tile prop and adds it with Dictionary.Add, so placing the same tile twice
        /// throws. Water is rechecked on the new tile and its four neighbours, since the new tile
        /// can sit behind any of them.
        /// </summary>
        private void Map_TilePlaced(object sender, TileEventArgs e)
        {
            MapTile tile = e.Tile;
            var prop = CreateTileProp(tile, true, ParticleEngine);
            tiles.Add(tile, prop);

            RemoveBlockedWater(tile);
            RemoveBlockedWater(Map.GetTile(tile.Location.North));
            RemoveBlockedWater(Map.GetTile(tile.Location.South));
            RemoveBlockedWater(Map.GetTile(tile.Location.East));
            RemoveBlockedWater(Map.GetTile(tile.Location.West));

            RefreshDrawList = true;

            // Example: with the bounds at 0 and a tile prop at X 60, Z −30, Right becomes 60 and
            // Top −30, while Left and Bottom stay 0.
            Left = Math.Min(prop.Position.X, Left);
            Right = Math.Max(prop.Position.X, Right);
            Top = Math.Min(prop.Position.Z, Top);
            Bottom = Math.Max(prop.Position.Z, Bottom);
        }

        /// <summary>
        /// A yellow preview at three-quarter alpha with no underside, water or particle engine; it
        /// is not counted in the map bounds.
        /// </summary>
        private void Map_TemporaryTilePlaced(object sender, TileEventArgs e)
        {
            MapTile tile = e.Tile;
            var prop = CreateTileProp(tile, false, null);
            prop.DiffuseColor = Color.Yellow.ToVector3();
            prop.AmbientLightColor = Color.Yellow.ToVector3();
            prop.Alpha = 0.75f;
            tiles.Add(tile, prop);
            RefreshDrawList = true;
        }

        /// <summary>
        /// Disposes and drops the preview's prop and asks for a re-cull.
        /// </summary>
        private void Map_TemporaryTileRemoved(object sender, TileEventArgs e)
        {
            var prop = tiles[e.Tile];
            prop.Dispose();
            tiles.Remove(e.Tile);
            RefreshDrawList = true;
        }

        /// <summary>
        /// Builds the prop for a new token by its type and stores it; other token types are ignored
        /// and get no entry. Zombies placed while a map is being replayed appear at once. Live ones
        /// wait a random spawn delay and play the spawn animation, handing over to their idle
        /// delegate.
        /// </summary>
        private void Map_TokenPlaced(object sender, TokenEventArgs e)
        {
            var token = e.Token;

            Prop prop;

            if (token is PlayerToken)
            {
                var player = token as PlayerToken;
                var combatantProp = new HumanProp(player, (AnimatedProp)props["player/character"], (AnimatedProp)props["player/pedestal"],
                                                  playerTextures[player.Color], this);
                combatantProp.EquipWeapon("grenade", (AnimatedProp)props["player/grenade"]);
                combatantProp.EquipWeapon("molotov", (AnimatedProp)props["player/molotov"]);
                combatantProp.EquipWeapon("pistol", (AnimatedProp)props["player/pistol"]);
                combatantProp.AddEffect((AnimatedProp)props["player/cross"]);
                prop = combatantProp;
            }
            else if (token is ZombieToken)
            {
                var zombie = token as ZombieToken;
                ZombieProp zombieProp;

                if (zombie.Owner.Gender == Gender.Male)
                {
                    zombieProp = new ZombieProp(zombie, (AnimatedProp)props["zombie_male/character"], (AnimatedProp)props["zombie_male/pedestal"], this);
                }
                else
                {
                    zombieProp = new ZombieProp(zombie, (AnimatedProp)props["zombie_female/character"], (AnimatedProp)props["zombie_female/pedestal"], this);
                }

                zombieProp.AddEffect((AnimatedProp)props["meat"]);
                zombieProp.AddEffect((AnimatedProp)props["portal"]);

                if (!loadingPrexistingMap)
                {
                    zombieProp.Delay = TimeSpan.FromMilliseconds(ZombiesGame.Random.Next(ZombieProp.MinSpawnTime, ZombieProp.MaxSpawnTime));
                    zombieProp.SetAnimation("spawn", default(SkinnedModel.AnimationStyle), zombieProp.IdleDelegate);
                }

                prop = zombieProp;
            }
            else if (token is HeartToken)
            {
                prop = CreateHeartProp();
                prop.Position = MapRenderer.GetPosition(token);
                prop.Heading = MapRenderer.GetHeading(token.Facing);
            }
            else if (token is BulletToken)
            {
                prop = CreateBulletProp();
                prop.Position = MapRenderer.GetPosition(token);
                prop.Heading = MapRenderer.GetHeading(token.Facing);
            }
            else
            {
                return;
            }

            tokens.Add(token, prop);

            RefreshDrawList = true;
        }

        /// <summary>
        /// The token is also removed from visibleTokens, so draw methods don't look up a prop that
        /// no longer exists before the next cull. Each removed heart or bullet plays a pickup
        /// effect at its location.
        /// </summary>
        private void Map_TokenRemoved(object sender, TokenEventArgs e)
        {
            Token token = e.Token;
            var prop = tokens[token];
            prop.Dispose();
            tokens.Remove(token);
            visibleTokens.Remove(token);

            // Add pickup effects for removed tokens if they are not being removed due to a map reset.
            if (token is HeartToken || token is BulletToken)
            {
                AddPickupEffect(token, token.Location);
            }
        }

        /// <summary>
        /// Plays the combat outcome in three parts. If the player still has hearts, a zombie pickup
        /// icon appears. The used hearts and bullets fly out around the player's heading, and a
        /// blood burst is sized by the fight total and placed at the zombie's root bone.
        /// </summary>
        private void Player_CombatEnded(object sender, CombatEventArgs e)
        {
            Player player = e.Player;
            var location = player.Token.Location;

            if (player.Hearts > 0)
            {
                AddPickupEffect("Zombie", location);
            }

            var heading = tokens[player.Token].Heading;
            AddLoseEffect(location, heading, player.HeartsUsed, player.BulletsUsed);
            
            // The particle count is 25 per point of roll, modifier and bullets used, and it serves
            // as both the maximum and the emit rate. Example: a roll of 4, a modifier of 1 and 2
            // bullets give 7 × 25 = 175.
            var dieRollMax = player.LastDieRoll + player.CombatModifier + player.BulletsUsed;
            var particleCount = 25 * dieRollMax;

            var combatProp = GetProp(e.Zombie);
            var emitter = ParticleEngine.CreateEmitter(BloodExplosionEmitterParams);
            emitter.Parameters.MaxParticles = particleCount;
            emitter.Parameters.EmitRate.BaseValue = particleCount;
            emitter.Parameters.Position.BaseValue = combatProp.GetBoneWorldPosition("root");

            ParticleEngine.Emitters.Add(emitter);
        }

        /// <summary>
        /// sender is the finished AnimatedProp. It is only queued here and is disposed later in
        /// UpdateEffects.
        /// </summary>
        private void PickupEffect_AnimationCompleted(object sender, EventArgs e)
        {
            expiredEffects.Add(sender as AnimatedProp);
        }

        #endregion

        #region FrontToBackPropComparer class

        /// <summary>
        /// Sorts tile props by squared camera distance, ascending, so the nearest comes first.
        /// </summary>
        private class FrontToBackPropComparer : IComparer<MapTileProp>
        {
            public int Compare(MapTileProp x, MapTileProp y)
            {
                return x.DistanceSquared.CompareTo(y.DistanceSquared);
            }
        }
        
        #endregion

        #endregion
    }
}
