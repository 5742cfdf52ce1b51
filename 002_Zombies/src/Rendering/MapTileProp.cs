/*
 * Renders one map tile and everything standing on it: ground, props, structures, buildings, water
 * or underside, light billboards and any fan or A/C props. The constructor sorts the model's
 * meshes and bones by name, prepares per-part texture-coordinate buffers for animated textures,
 * and attaches particle emitters. Update moves emitters and runs a set of timers. These timers
 * make named-building structures rise and fade out, or drop and fade in, when the reasons for
 * hiding them change. Draw then renders the opaque passes first and the blended passes last, using
 * the height and alpha the timers produce.
 */
using System;
using System.Collections.Generic;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Framework.Particles;
using Belvefen.Zombies.Game;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Rendering
{
    /// <summary>
    /// Static prop that owns the timers, emitters and sorted mesh lists for a single MapTile; it
    /// follows the tile's position and facing through the tile's change events.
    /// </summary>
    class MapTileProp : StaticProp
    {
        /// <summary>
        /// Tolerance for deciding that the map renderer's pulse has reached 1.
        /// </summary>
        public const float Epsilon = 1e-5f;
        /// <summary>
        /// Color(92, 92, 92) as a Vector3, roughly 0.36 on each channel.
        /// </summary>
        public static readonly Vector3 DimColor = new Color(92, 92, 92).ToVector3();

        /// <summary>
        /// Delay before fading out in and out structures.
        /// </summary>
        private static readonly TimeSpan   TransitionDuration = TimeSpan.FromSeconds(0.5f);

        /// <summary>
        /// Delay before "stamping" the building tile into the ground.
        /// </summary>
        private static readonly TimeSpan   TransitionInEffectStartTime = TimeSpan.FromSeconds(0.3f);

        /// <summary>
        /// The maximum height for the transition in and out of tile props.
        /// </summary>
        private const int               TransitionDistance = 50;

        /// <summary>
        /// Used while a structure is transitioning: depth writes are off and every fragment that
        /// passes the depth test writes 1 into the stencil buffer.
        /// </summary>
        private static readonly DepthStencilState StructureDepthStencilState = new DepthStencilState()
        {
            DepthBufferWriteEnable = false,
            StencilEnable = true,
            StencilFunction = CompareFunction.Always,
            StencilPass = StencilOperation.Replace,
            ReferenceStencil = 1
        };

        /// <summary>
        /// Keyed by Tile.Name; each array holds the duration in seconds of successive animation
        /// frames, and is read by ScheduleAnimatedTextureEffect and its timer callbacks.
        /// </summary>
        public static Dictionary<string, float[]>   AnimatedTextureTimings;

        /// <summary>
        /// Texture used by the buildings and structure-props meshes instead of the prop's own
        /// Texture.
        /// </summary>
        public static Texture2D                     PropsTexture;

        /// <summary>
        /// Model drawn as a camera-facing billboard at every light locator bone.
        /// </summary>
        public static Model                         LightModel;

        public MapTile                              Tile { get; protected set; }

        /// <summary>
        /// A structure shouldn't be drawn if either the tile is not a named building, or if
        /// the corresponding CMS placeholder object requests the structure not to be drawn
        /// for debug, artistic or gameplay purposes.
        /// </summary>
        public bool                                 StructuresDisabled
        {
            // Example: CenterOfView alone gives true; CenterOfView together with Override gives
            // false; no flags gives false.
            get
            {
                // disable structures if we have any reason flag set, and they haven't been overriden
                return DisableStructureReasons != 0 && (DisableStructureReasons & DisableStructureReasons.Override) == 0;
            }
        }

        /// <summary>
        /// The short delay before the in-timer starts also counts as transitioning in, so a pending
        /// transition-in already reports true.
        /// </summary>
        public bool                                 IsTransitioningIn { get { return !transitionInDelayTimer.Paused || !transitionInTimer.Paused; } }
        public bool                                 IsTransitioningOut { get { return !transitionOutTimer.Paused; } }
        /// <summary>
        /// The disabled flag differing from its last recorded value also counts, which covers a
        /// frame where a reason flag has changed but UpdateTransitionState has not yet started a
        /// timer.
        /// </summary>
        public bool                                 IsTransitioning { get { return IsTransitioningIn || IsTransitioningOut || StructuresDisabled != WasStructuresDisabled; } }
        /// <summary>
        /// Drives both the structure's height and its alpha: 1 means fully in place and 0 means
        /// fully gone. While transitioning in, it runs from 1 down to 0; while transitioning out,
        /// it runs from 0 up to 1.
        /// </summary>
        public float                                TransitionProgress 
        { 
            get 
            {
                if(!transitionInTimer.Paused)
                    // lerp
                    return 1f - transitionInTimer.Progress;
                else if(!transitionOutTimer.Paused)
                    // lerp
                    return transitionOutTimer.Progress;
                else if(StructuresDisabled)
                    // fully transitioned out
                    return 0f;
                else
                    // fully transitioned in
                    return 1f;
            }
        }

        /// <summary>
        /// True if the prop has terrain under it that should be tinted to either blue or red
        /// that indicating if a soldier can be placed there or not. This is typically water.
        /// </summary>
        public bool                                 HasUnderside;

        /// <summary>
        /// True if the prop has terrain behind it (essentially when there is no terrain under it)
        /// that has to displayed to avoid holes. Usually it's water.
        /// </summary>
        public bool                                 HasWater;

        /// <summary>
        /// Flag indicating whether the prop is currently visible.
        /// </summary>
        public bool                                 IsOnScreen;

        /// <summary>
        /// Flag indicating whether or not the tile should be tinted or if it's a plain white texture.
        /// </summary>
        public bool                                 Tinted { get; set; }

        /// <summary>
        /// Bit flags; Override cancels all other reasons (see StructuresDisabled). CenterOfView is
        /// set and cleared by UpdateTransitionState.
        /// </summary>
        public DisableStructureReasons              DisableStructureReasons;
        /// <summary>
        /// Game time when the tile entered the centre of the view; TimeSpan.Zero is treated as not
        /// set.
        /// </summary>
        public TimeSpan                             EnterCenterOfViewTime;
        /// <summary>
        /// Game time when the tile left the centre of the view; TimeSpan.Zero is treated as not
        /// set.
        /// </summary>
        public TimeSpan                             ExitCenterOfViewTime;

        /// <summary>
        /// Filled only for animated-texture mesh parts of this instance. Each entry pairs the
        /// shared static position/normal buffer with this prop's own dynamic texture-coordinate
        /// buffer.
        /// </summary>
        private Dictionary<ModelMeshPart, VertexBufferBinding[]>
                                                    VertexBuffers;
        /// <summary>
        /// The mesh groups below are assigned by name in LoadMeshes; single-mesh fields keep the
        /// last matching mesh and stay null when nothing matches.
        /// </summary>
        private ModelMesh                           tileMesh;
        private ModelMesh                           structuresMesh;
        private ModelMesh                           structuresPropsMesh;
        private ModelMesh                           buildingsMesh;
        private List<ModelMesh>                     propMeshes = new List<ModelMesh>();
        /// <summary>
        /// Bones whose world translation places light billboards, fan props and A/C props, filled
        /// by LoadLocators.
        /// </summary>
        private List<ModelBone>                     lights = new List<ModelBone>();
        private List<ModelBone>                     fans = new List<ModelBone>();
        private List<ModelBone>                     ac_units = new List<ModelBone>();
        private List<ModelMesh>                     alphaMeshes = new List<ModelMesh>();
        /// <summary>
        /// One repeating timer per animated mesh part, advanced every Update.
        /// </summary>
        private List<Timer>                         animatedTextureTimers = new List<Timer>();
        /// <summary>
        /// Optional extra props drawn with this tile in the opaque and alpha passes, using the
        /// tile's position, heading, colours and fog.
        /// </summary>
        private Prop                                extraOpaque;
        private Prop                                extraAlpha;

        /// <summary>
        /// Manages the transition of the tile out from the seen when the player
        /// has moved to another tile.
        /// </summary>
        private Timer                               transitionOutTimer;

        /// <summary>
        /// Manages the transition of the tile in when the player has moved to
        /// the precedent tile.
        /// </summary>
        private Timer                               transitionInTimer;

        /// <summary>
        /// Timer that delays the backward transition of the tile so that if the user
        /// does a short, swift pan, it avoids excessive toggling of the tile's
        /// transition direction. Improves user experience.
        /// </summary>
        private Timer                               transitionInDelayTimer;
        /// <summary>
        /// Runs for TransitionInEffectStartTime after the in-transition starts, then spawns the
        /// landing dust.
        /// </summary>
        private Timer                               buildingLandEffectTimer;
        /// <summary>
        /// Value of StructuresDisabled at the end of the previous transition update, used to detect
        /// when it switches.
        /// </summary>
        private bool                                WasStructuresDisabled;

        /// <summary>
        /// Parallel lists: locatorPositions[i] is the bone-space translation for
        /// locatorEmitters[i]. Both stay null when the model has no emitter bones.
        /// </summary>
        private List<ParticleEmitter>               locatorEmitters;
        private List<Vector3>                       locatorPositions;
        /// <summary>
        /// Landing-effect emitters still alive; inactive ones are pruned in UpdateEmitters.
        /// </summary>
        private List<ParticleEmitter>               buildingLandEffectEmitters;

        /// <summary>
        /// Sets up the position from the tile, loads meshes and locators, and builds the transition
        /// timers. A null particleEngine turns off both the locator emitters and the landing
        /// effect.
        /// </summary>
        public MapTileProp(Prop prop, MapTile tile, Prop extraOpaque, Prop extraAlpha, ParticleEngine particleEngine)
            : base(prop.Model, prop.Texture)
        {
            // The handlers are kept as fields so Dispose can detach the same delegate instances.
            Tile_LocationChangedDelegate = Tile_LocationChanged;
            Tile_FacingChangedDelegate = Tile_FacingChanged;
            Tile = tile;
            Tile.LocationChanged += Tile_LocationChangedDelegate;
            Tile.FacingChanged += Tile_FacingChangedDelegate;
            Position = MapRenderer.GetPosition(Tile);
            Heading = MapRenderer.GetHeading(tile.Facing);

            this.extraOpaque = extraOpaque;
            this.extraAlpha = extraAlpha;
            // Tile must already be assigned here, because ScheduleAnimatedTextureEffect, reached
            // through LoadMeshes, reads Tile.Name.
            LoadMeshes(Model);
            LoadLocators(Model);

            transitionOutTimer = new Timer(TransitionDuration) { Paused = true };
            transitionInTimer = new Timer(TransitionDuration) { Paused = true };
            // Callback fires once the in-transition has run for 0.3 s. It spawns one landing
            // emitter at every interior cell of the tile's 3×3 cell grid, but only if the tile is
            // on screen.
            buildingLandEffectTimer = new Timer(TransitionInEffectStartTime)
            {
                Paused = true,
                Callback = () =>
                {
                    if (IsOnScreen && particleEngine != null)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            for (int j = 0; j < 3; j++)
                            {
                                var cell = Tile.Cells[i][j];
                                if (cell.IsInterior)
                                {
                                    var p = particleEngine.CreateEmitter(XnaGame.MapRenderer.BuildingLandEmitterParams);
                                    p.Parameters.Position.BaseValue = MapRenderer.GetCellPosition(cell.Location);
                                    particleEngine.Emitters.Add(p);
                                    buildingLandEffectEmitters.Add(p);
                                }
                            }
                        }
                    }
                }
            };

            // The 0.1 s delay between TransitionIn and the actual start of the in-timer.
            // TransitionOut can cancel it by pausing it before it fires.
            transitionInDelayTimer = new Timer(TimeSpan.FromSeconds(0.1f))
            {
                Paused = true,
                Callback = () =>
                {
                    // Starting both timers together keeps the landing effect aligned with the
                    // start of the drop.
                    transitionInTimer.Reset();
                    buildingLandEffectTimer.Reset();
                }
            };

            if (particleEngine != null)
                AddParticleEmitters(particleEngine);
            // Created after the timers, but the land-effect callback that fills it only runs from
            // Update.
            buildingLandEffectEmitters = new List<ParticleEmitter>();
        }

        /// <summary>
        /// Transition timers only advance while a game is active. Emitters, child props and
        /// animated textures are updated every frame regardless.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            UpdateEmitters();
            UpdateChildProps(gameTime);
            if (ZombiesGame.ActiveGame != null)
                UpdateTransitionState(gameTime);
            foreach (var timer in animatedTextureTimers)
                timer.Update(gameTime);
        }

        /// <summary>
        /// Locator emitters are moved every frame because World changes with the tile's position
        /// and heading.
        /// </summary>
        private void UpdateEmitters()
        {
            // update the emitters positions
            if (locatorEmitters != null)
                for (int i = 0; i < locatorEmitters.Count; i++)
                    locatorEmitters[i].Parameters.Position.BaseValue = Vector3.Transform(locatorPositions[i], World);

            // update building land particle effect and prune the dead ones
            for (int i = buildingLandEffectEmitters.Count - 1; i >= 0; i--)
            {
                // Iterates backwards so that RemoveAt does not shift entries that have not been
                // visited yet.
                var emitter = buildingLandEffectEmitters[i];
                if (!emitter.IsActive)
                {
                    buildingLandEffectEmitters.RemoveAt(i);
                }
            }
        }

        private void UpdateChildProps(GameTime gameTime)
        {
            if (extraOpaque != null)
                extraOpaque.Update(gameTime);
            if (extraAlpha != null)
                extraAlpha.Update(gameTime);
        }

        /// <summary>
        /// The tile transitioning out (structures disappearing) can be for a number of
        /// debug or artistic purposes or simply because the player has moved to another
        /// tile. Tiles currently in the center of the view also transition out if the player
        /// has been sitting long enough in this tile. This method updates this complex state machine.
        /// </summary>
        private void UpdateTransitionState(GameTime gameTime)
        {
            // True once the tile has been in the centre for more than one second. With
            // EnterCenterOfViewTime at 10 s, this becomes true after 11 s of game time.
            bool canEnterCenter = EnterCenterOfViewTime != TimeSpan.Zero && gameTime.TotalGameTime - EnterCenterOfViewTime > TimeSpan.FromSeconds(1);
            bool canExitCenter = ExitCenterOfViewTime != TimeSpan.Zero && gameTime.TotalGameTime - ExitCenterOfViewTime > TimeSpan.FromSeconds(1);
            // Only named buildings run the structure timers and the CenterOfView logic; every tile
            // still reaches the pulse check below.
            if (Tile.TileData.IsNamedBuilding)
            {
                transitionOutTimer.Update(gameTime);
                transitionInTimer.Update(gameTime);
                buildingLandEffectTimer.Update(gameTime);
                transitionInDelayTimer.Update(gameTime);

                // An in-transition that is pending or running is reversed while the tile is in the
                // centre, even before the one-second wait. Recording WasStructuresDisabled as true
                // keeps the edge check below from immediately reversing it again.
                if (IsTransitioningIn && EnterCenterOfViewTime != TimeSpan.Zero)
                {
                    // we are still transitioning in, but we've only been there for a second, so force the tile to go down
                    TransitionOut();
                    DisableStructureReasons |= DisableStructureReasons.CenterOfView;
                    WasStructuresDisabled = true;
                    return;
                }
                else
                {
                    // Entering wins over exiting when both timestamps are over a second old.
                    if (canEnterCenter)
                        DisableStructureReasons |= DisableStructureReasons.CenterOfView;
                    else if (canExitCenter)
                        DisableStructureReasons &= ~DisableStructureReasons.CenterOfView;
                }

                // we assume that the tile is either fully transitioned in or out at this point
                if(!WasStructuresDisabled && StructuresDisabled)
                    TransitionOut();
                else if(WasStructuresDisabled && !StructuresDisabled)
                    TransitionIn();
                // Stored after the timers start, so the next frame only reacts to a new change.
                WasStructuresDisabled = StructuresDisabled;
            }

            // if we're the tile the player is standing in and the pulse has finished, remove us from new pile
            bool pulseEnded = Math.Abs(XnaGame.MapRenderer.PulseProgress - 1f) < Epsilon;
            // Runs for any tile type: once a tile has been centred for a second and the pulse is
            // complete, it stops being treated as new for the current player.
            bool pulseEndedAndInTheCenter = canEnterCenter && pulseEnded;
            if (pulseEndedAndInTheCenter)
                ZombiesGame.ActiveGame.CurrentPlayer.NewTiles.Remove(Tile);
        }

        /// <summary>
        /// Opaque parts are drawn first. Alpha blending is then set and left on for the alpha
        /// meshes and light billboards. All of them share sampler slot 0.
        /// </summary>
        public override void Draw(Camera camera)
        {
            // all tile props use same sampler state
            GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;

            DrawTile(camera);
            DrawProps(camera);
            DrawStructure(camera);
            DrawHangingEarth(camera);
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
            DrawAlpha(camera);
            DrawLights(camera);
        }

        /// <summary>
        /// Called before we expect the map tile to move back into place.
        /// </summary>
        private void TransitionIn()
        {
            // Does not move anything directly; it starts the short delay whose callback starts the
            // in-timer and the landing-effect timer.
            transitionInDelayTimer.Reset();
        }

        /// <summary>
        /// Called before the map tile expected to jump out the map
        /// </summary>
        private void TransitionOut()
        {
            // A transition-in still in its delay has not moved anything yet, so cancelling the
            // delay is enough and the out-timer is not started.
            if (!transitionInDelayTimer.Paused)
            {
                transitionInDelayTimer.Paused = true;
            }
            else
            {
                transitionOutTimer.Reset();
                if (!transitionInTimer.Paused)
                {
                    // Advances the out-timer by the in-timer's remaining time, so the structure
                    // reverses from about the height it had reached instead of jumping. Example:
                    // with 0.2 s of 0.5 s left, the out-timer starts 0.2 s in.
                    transitionOutTimer.Update(transitionInTimer.RemainingTime);
                    transitionInTimer.Paused = true;
                    buildingLandEffectTimer.Paused = true;
                }
            }
        }

        public void DrawTile(Camera camera)
        {
            // Only new tiles of the current player that are not tinted pulse; the colour is not
            // reset afterwards.
            if (Tile.IsNew && !Tinted && ZombiesGame.ActiveGame.CurrentPlayer.NewTiles.Contains(Tile))
            {
                // sin(progress·π) goes 0 → 1 → 0 as the pulse runs. At progress 0.5 it is 1,
                // giving the darkest colour, 0.625 grey.
                float correctedProgress = (float)Math.Sin(XnaGame.MapRenderer.PulseProgress * MathHelper.TwoPi / 2);
                DiffuseColor = Vector3.Lerp(Vector3.One, new Vector3(0.625f), Math.Abs(correctedProgress));
            }

            var view = camera.View;
            var projection = camera.Projection;
            foreach (BasicEffect effect in tileMesh.Effects)
            {
                effect.World = World;
                effect.View = view;
                effect.Projection = projection;
                effect.Texture = Texture;
                effect.Alpha = Alpha;
                effect.AmbientLightColor = AmbientLightColor;
                effect.DiffuseColor = DiffuseColor;
            }

            DrawMesh(tileMesh);
        }

        /// <summary>
        /// Draws the buildings mesh on every call, then the structures and structure props only
        /// while they are shown or transitioning.
        /// </summary>
        public void DrawStructure(Camera camera)
        {
            // for the rest, first set all the transformation matrices (the meshes share the same matrices)
            var view = camera.View;
            var projection = camera.Projection;
            if(buildingsMesh != null)
            {
                // buildings are yet another case
                foreach(BasicEffect effect in buildingsMesh.Effects)
                {
                    effect.World = World; 
                    effect.View = view; 
                    effect.Projection = projection;
                    effect.Texture = PropsTexture;
                    effect.Alpha = 1; // buildings always have binary alpha
                    effect.AmbientLightColor = AmbientLightColor;
                    effect.DiffuseColor = DiffuseColor;
                }
                DrawMesh(buildingsMesh);
            }
            // Hidden structures with no transition in progress are skipped entirely, but the
            // buildings mesh above has already been drawn.
            if (StructuresDisabled && !IsTransitioning)
                return;

            BlendState oldBlendState = null;
            DepthStencilState oldDepthStencilState = null;
            if (IsTransitioning)
            {
                // the position has to be updated based on the progress
                Position = new Vector3(Position.X, MathHelper.SmoothStep(0, TransitionDistance, TransitionProgress), Position.Z);
                oldBlendState = GraphicsDevice.BlendState;
                oldDepthStencilState = GraphicsDevice.DepthStencilState;
                // In this pass, CustomBlendState.ColorWriteDisabled is combined with
                // StructureDepthStencilState, which marks the stencil with 1 where the raised
                // structure covers and leaves depth unchanged; DrawAlpha draws the visible fade.
                GraphicsDevice.BlendState = CustomBlendState.ColorWriteDisabled;
                GraphicsDevice.DepthStencilState = StructureDepthStencilState;
            }
            // next the mesh
            if (structuresMesh != null)
                DrawStructure(camera, 1.0f, ref view, ref projection);
            if (structuresPropsMesh != null)
                DrawStructureProps(camera, 1.0f, ref view, ref projection);
            if (IsTransitioning)
            {
                // Puts the prop back at height 0 and restores the device states, so later draws
                // for this tile, such as the hanging earth, use the resting position.
                Position = new Vector3(Position.X, 0, Position.Z);
                GraphicsDevice.BlendState = oldBlendState;
                GraphicsDevice.DepthStencilState = oldDepthStencilState;
            }
        }

        /// <summary>
        /// Fills every effect of structuresMesh with the camera matrices, the prop's texture, the
        /// given alpha and the current colours, then draws it.
        /// </summary>
        private void DrawStructure(Camera camera, float alpha, ref Matrix view, ref Matrix projection)
        {
            foreach (BasicEffect effect in structuresMesh.Effects)
            {
                effect.World = World;
                effect.View = view;
                effect.Projection = projection;
                effect.Texture = Texture;
                effect.Alpha = alpha;
                effect.AmbientLightColor = AmbientLightColor;
                effect.DiffuseColor = DiffuseColor;
            }

            DrawMesh(structuresMesh);
        }

        /// <summary>
        /// Same as the structure overload but for structuresPropsMesh, which is textured with the
        /// shared PropsTexture.
        /// </summary>
        private void DrawStructureProps(Camera camera, float alpha, ref Matrix view, ref Matrix projection)
        {
            foreach (BasicEffect effect in structuresPropsMesh.Effects)
            {
                effect.World = World;
                effect.View = view;
                effect.Projection = projection;
                effect.Texture = PropsTexture;
                effect.Alpha = alpha;
                effect.AmbientLightColor = AmbientLightColor;
                effect.DiffuseColor = DiffuseColor;
            }

            DrawMesh(structuresPropsMesh);
        }

        /// <summary>
        /// Prop meshes are always drawn fully opaque with the tile's texture. The extra opaque prop
        /// is then placed on the tile, and finally one shared fan or A/C prop is drawn at each
        /// locator.
        /// </summary>
        public void DrawProps(Camera camera)
        {
            var view = camera.View;
            var projection = camera.Projection;

            foreach (var mesh in propMeshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.World = World;
                    effect.View = view;
                    effect.Projection = projection;
                    effect.Texture = Texture;
                    effect.Alpha = 1.0f;
                    effect.AmbientLightColor = AmbientLightColor;
                    effect.DiffuseColor = DiffuseColor;
                }
                DrawMesh(mesh);
            }

            if (extraOpaque != null)
            {
                extraOpaque.Position = Position;
                extraOpaque.Heading = Heading;
                extraOpaque.AmbientLightColor = AmbientLightColor;
                extraOpaque.DiffuseColor = DiffuseColor;
                extraOpaque.Alpha = Alpha;
                extraOpaque.Draw(camera);
            }

            // draw fans and a/c units
            {
                // Fog settings are copied from the first effect of this tile's model to the shared
                // fan and A/C props, since those props belong to MapRenderer and are redrawn for
                // many tiles.
                var effect = (IEffectFog)Model.Meshes[0].Effects[0];
                // fans
                if (fans.Count > 0)
                {
                    var prop = XnaGame.MapRenderer.FanProp;

                    foreach (IEffectFog fxProp in prop.Model.Meshes[0].Effects)
                    {
                        fxProp.FogEnabled = effect.FogEnabled;
                        fxProp.FogColor = effect.FogColor;
                        fxProp.FogStart = effect.FogStart;
                        fxProp.FogEnd = effect.FogEnd;
                    }

                    foreach (var fan in fans)
                    {
                        // Only the translation of the bone-to-world transform is used; the shared
                        // prop's heading is not set here.
                        var fanWorld = fan.Transform * World;
                        prop.Position = fanWorld.Translation;
                        prop.AmbientLightColor = AmbientLightColor;
                        prop.DiffuseColor = DiffuseColor;
                        prop.Alpha = Alpha;
                        prop.Draw(camera);
                    }
                }

                // AC units
                if (ac_units.Count > 0)
                {
                    var prop = XnaGame.MapRenderer.ACUnitProp;

                    foreach (IEffectFog fxProp in prop.Model.Meshes[0].Effects)
                    {
                        fxProp.FogEnabled = effect.FogEnabled;
                        fxProp.FogColor = effect.FogColor;
                        fxProp.FogStart = effect.FogStart;
                        fxProp.FogEnd = effect.FogEnd;
                    }

                    foreach (var ac in ac_units)
                    {
                        var acWorld = ac.Transform * World;
                        prop.Position = acWorld.Translation;
                        prop.AmbientLightColor = AmbientLightColor;
                        prop.DiffuseColor = DiffuseColor;
                        prop.Alpha = Alpha;
                        prop.Draw(camera);
                    }
                }
            }
        }

        /// <summary>
        /// Each light is a billboard that turns to face the camera around the bone's down axis. The
        /// shared LightModel effects keep whatever texture and colours they already hold.
        /// </summary>
        public void DrawLights(Camera camera)
        {
            var view = camera.View;
            var projection = camera.Projection;
            foreach(var light in lights)
            {
                var lightWorld = light.Transform * World;
                foreach(var mesh in LightModel.Meshes)
                {
                    foreach(BasicEffect effect in mesh.Effects)
                    {
                        effect.World = Matrix.CreateConstrainedBillboard(lightWorld.Translation, camera.Position,
                            lightWorld.Down, null, lightWorld.Backward);
                        effect.View = view;
                        effect.Projection = projection;
                    }
                    DrawMesh(mesh);
                }
            }
        }

        /// <summary>
        /// While transitioning, the structures are drawn twice: once to lay down depth and once to
        /// blend them at the fading alpha. Alpha meshes and the extra alpha prop follow in either
        /// case.
        /// </summary>
        public void DrawAlpha(Camera camera)
        {
            var view = camera.View;
            var projection = camera.Projection;

            // draw structure top and bottom meshes on transition
            if (IsTransitioning)
            {
                // draw transparent structure
                Position = new Vector3(Position.X, MathHelper.SmoothStep(0, TransitionDistance, TransitionProgress), Position.Z);
                var oldBlendState = GraphicsDevice.BlendState;
                var oldDepthStencilState = GraphicsDevice.DepthStencilState;
                GraphicsDevice.BlendState = CustomBlendState.ColorWriteDisabled;
                // The first pass writes the raised structure's depth under the blend state named
                // ColorWriteDisabled.
                GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                if (structuresMesh != null)
                    DrawStructure(camera, 1.0f, ref view, ref projection);
                if (structuresPropsMesh != null)
                    DrawStructureProps(camera, 1.0f, ref view, ref projection);
                // opaque structure
                float structureAlpha = MathHelper.SmoothStep(1, 0, TransitionProgress);
                GraphicsDevice.BlendState = oldBlendState;
                // CustomDepthStencilState.DepthEqual lets the blended pass land only on the depth
                // just written, so hidden faces of the structure are not blended on top of each
                // other.
                GraphicsDevice.DepthStencilState = CustomDepthStencilState.DepthEqual;
                Position = new Vector3(Position.X, MathHelper.SmoothStep(0, TransitionDistance, TransitionProgress), Position.Z);
                if (structuresMesh != null)
                    DrawStructure(camera, structureAlpha, ref view, ref projection);
                if (structuresPropsMesh != null)
                    DrawStructureProps(camera, structureAlpha, ref view, ref projection);
                // Restores height 0, as DrawStructure does, before the alpha meshes and extra prop
                // are drawn.
                Position = new Vector3(Position.X, 0, Position.Z);
                GraphicsDevice.DepthStencilState = oldDepthStencilState;
            }

            // Alpha meshes keep the texture and alpha already stored in their effects; only
            // matrices and colours are refreshed.
            foreach (var mesh in alphaMeshes)
            {
                foreach (BasicEffect effect in mesh.Effects)
                {
                    effect.World = World;
                    effect.View = view;
                    effect.Projection = projection;
                    effect.AmbientLightColor = AmbientLightColor;
                    effect.DiffuseColor = DiffuseColor;
                }
                DrawMesh(mesh);
            }

            if (extraAlpha != null)
            {
                extraAlpha.Position = Position;
                extraAlpha.Heading = Heading;
                extraAlpha.AmbientLightColor = AmbientLightColor;
                extraAlpha.DiffuseColor = DiffuseColor;
                extraAlpha.Alpha = Alpha;
                extraAlpha.Draw(camera);
            }
        }

        /// <summary>
        /// Draws the shared underside and water props from MapRenderer at this tile's position and
        /// heading when the matching flags are set.
        /// </summary>
        public void DrawHangingEarth(Camera camera)
        {
            if (HasUnderside)
            {
                var prop = XnaGame.MapRenderer.UndersideProp;
                prop.Position = Position;
                prop.Heading = Heading;
                prop.Draw(camera);
            }

            if (HasWater)
            {
                var prop = XnaGame.MapRenderer.WaterProp;
                prop.Position = Position;
                prop.Heading = Heading;
                prop.Draw(camera);
            }
        }

        /// <summary>
        /// Sets the appropriate vertex and index buffers before drawing with the supplied effect.
        /// </summary>
        private void DrawMesh(ModelMesh mesh)
        {
            // for our custom animated textures we always have just one mesh part without a tag
            ModelMeshPart meshPart = mesh.MeshParts[0];
            // Only the first mesh part is drawn, once per pass of its effect's current technique.
            Effect effect = meshPart.Effect;
            int numPasses = effect.CurrentTechnique.Passes.Count;

            for(int i = 0; i < numPasses; i++)
            {
                effect.CurrentTechnique.Passes[i].Apply();
                // A part without a tag uses its own single vertex buffer. A tagged part binds two
                // streams from VertexBuffers: the static position/normal data and this prop's
                // texture coordinates.
                if(meshPart.Tag == null)
                    GraphicsDevice.SetVertexBuffer(meshPart.VertexBuffer, meshPart.VertexOffset);
                else
                    GraphicsDevice.SetVertexBuffers(VertexBuffers[meshPart]);
                GraphicsDevice.Indices = meshPart.IndexBuffer;

                // Base vertex and minimum index are both 0; StartIndex and PrimitiveCount pick the
                // part's range in the index buffer.
                GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0,
                    meshPart.NumVertices, meshPart.StartIndex, meshPart.PrimitiveCount);
            }
        }

        /// <summary>
        /// Passes the fog on to the extra props so that they match the tile.
        /// </summary>
        public override void SetFog(Vector3 color, float start, float end)
        {
            base.SetFog(color, start, end);
            if (extraOpaque != null)
                extraOpaque.SetFog(color, start, end);
            if (extraAlpha != null)
                extraAlpha.SetFog(color, start, end);
        }

        /// <summary>
        /// Detaches from the tile's events, destroys every emitter this prop created, and releases
        /// its per-instance texture buffers.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Tile.LocationChanged -= Tile_LocationChangedDelegate;
            Tile.FacingChanged -= Tile_FacingChangedDelegate;
            if (locatorEmitters != null)
            {
                foreach (var e in locatorEmitters)
                    e.Destroy();
                locatorEmitters.Clear();
            }
            if (locatorPositions != null)
            {
                locatorPositions.Clear();
            }

            foreach (var e in buildingLandEffectEmitters)
                e.Destroy();
            buildingLandEffectEmitters.Clear();

            // this prop's own texture coordinates (the static buffer is the mesh part's, shared)
            if (VertexBuffers != null)
                foreach (var bindings in VertexBuffers.Values)
                    bindings[1].VertexBuffer.Dispose();
        }

        /// <summary>
        /// A part is animated when its vertex declaration has a second texture coordinate (usage
        /// index 1). The first time such a part is seen, it gets a tag with shared data, and every
        /// prop then schedules its own buffer and timer.
        /// </summary>
        private void LoadMeshes(Model model)
        {
            foreach (var mesh in model.Meshes)
            {
                foreach (var meshPart in mesh.MeshParts)
                {
                    // The tag lives on the ModelMeshPart itself, so once set it is reused by later
                    // props built from the same Model object instead of being rebuilt.
                    if (meshPart.Tag == null)
                    {
                        var elements = meshPart.VertexBuffer.VertexDeclaration.GetVertexElements();
                        foreach (var element in elements)
                            if (element.VertexElementUsage == VertexElementUsage.TextureCoordinate && element.UsageIndex == 1)
                                InitAnimatedTextureEffect(meshPart);
                    }
                    // A separate check rather than an else, so a part tagged just above is also
                    // scheduled in the same pass.
                    if (meshPart.Tag != null)
                        ScheduleAnimatedTextureEffect(meshPart);
                }

                // Order matters: a name containing "structures_props" also contains "structure"
                // and "props", so that test must come before both. A name containing "tile"
                // anywhere wins over all others, and meshes matching nothing are ignored.
                if (IsTileMesh(mesh))
                    tileMesh = mesh;
                else if (IsStructuresPropsMesh(mesh))
                    structuresPropsMesh = mesh;
                else if (IsStructuresMesh(mesh))
                    structuresMesh = mesh;
                else if (IsBuildingsMesh(mesh))
                    buildingsMesh = mesh;
                else if (IsPropsMesh(mesh))
                    propMeshes.Add(mesh);
                else if (IsAlphaMesh(mesh))
                    alphaMeshes.Add(mesh);
            }
        }

        /// <summary>
        /// Light bones match "light" anywhere in the name, while fan and A/C bones must start with
        /// "fan" or "ac". Example: "fan_light" becomes a light, because that test runs first.
        /// </summary>
        private void LoadLocators(Model model)
        {
            foreach (var bone in model.Bones)
            {
                if (IsLightLocator(bone))
                    lights.Add(bone);
                else if (IsFanLocator(bone))
                    fans.Add(bone);
                else if(IsACUnitLocator(bone))
                    ac_units.Add(bone);
            }
        }

        /// <summary>
        /// Adds one smoke or fire emitter for each bone whose name starts with "smoke_emitter" or
        /// "fire_emitter". The lists are created only when the first emitter is found.
        /// </summary>
        private void AddParticleEmitters(ParticleEngine particleEngine)
        {
            ParticleEmitter emitter;
            foreach (var bone in Model.Bones)
            {
                emitter = null;
                if (bone.Name.StartsWith("smoke_emitter"))
                    emitter = particleEngine.CreateEmitter(XnaGame.MapRenderer.SmokeEmitterParams);
                else if (bone.Name.StartsWith("fire_emitter"))
                    emitter = particleEngine.CreateEmitter(XnaGame.MapRenderer.FireEmitterParams);

                if (emitter != null)
                {
                    if (locatorEmitters == null)
                        locatorEmitters = new List<ParticleEmitter>();
                    if (locatorPositions == null)
                        locatorPositions = new List<Vector3>();
                    locatorEmitters.Add(emitter);
                    // Stores the bone's own translation; UpdateEmitters maps it into world space
                    // each frame.
                    locatorPositions.Add(bone.Transform.Translation);
                    particleEngine.Emitters.Add(emitter);
                }
            }
        }

        /// <summary>
        /// Reads the part's vertices as VertexPositionNormalDualTexture and splits out a static
        /// position/normal buffer. It also records which vertices have two different texture
        /// coordinates, since only those change between frames.
        /// </summary>
        private static void InitAnimatedTextureEffect(ModelMeshPart part)
        {
            var tag = new Dictionary<string, object>();

            var verticesDual = new VertexPositionNormalDualTexture[part.NumVertices];
            part.VertexBuffer.GetData(verticesDual);
            var verticesNormal = new VertexPositionNormal[part.NumVertices];
            for (int i = 0; i < verticesDual.Length; i++)
            {
                verticesNormal[i].Position = verticesDual[i].Position;
                verticesNormal[i].Normal = verticesDual[i].Normal;
            }
            var staticVertexBuffer = new VertexBuffer(GraphicsDevice, typeof(VertexPositionNormal), part.NumVertices, BufferUsage.None);
            staticVertexBuffer.SetData(verticesNormal);

            List<int> animatedIndices = new List<int>();
            for (int i = 0; i < verticesDual.Length; i++)
                if (verticesDual[i].TextureCoordinate != verticesDual[i].TextureCoordinate2)
                    animatedIndices.Add(i);

            // These keys are read back by ScheduleAnimatedTextureEffect; the dual-texture vertex
            // array keeps both coordinate sets.
            tag.Add("StaticVertexBuffer", staticVertexBuffer);
            tag.Add("Vertices", verticesDual);
            tag.Add("AnimatedIndices", animatedIndices.ToArray());
            part.Tag = tag;
        }

        /// <summary>
        /// Gives this prop its own dynamic texture-coordinate buffer for the part, starting on the
        /// first coordinate set. It also adds a repeating timer that switches the animated vertices
        /// between the two sets.
        /// </summary>
        private void ScheduleAnimatedTextureEffect(ModelMeshPart part)
        {
            var tag = part.Tag as Dictionary<string, object>;
            VertexPositionNormalDualTexture[] vertices = tag["Vertices"] as VertexPositionNormalDualTexture[];
            int[] animatedIndices = tag["AnimatedIndices"] as int[];

            // The full array is kept so every rewrite of the dynamic buffer sends all vertices,
            // with only the animated ones changed.
            VertexTexture[] dynamicVertexElements = new VertexTexture[part.NumVertices];
            for (int i = 0; i < vertices.Length; i++)
                dynamicVertexElements[i].TextureCoordinate = vertices[i].TextureCoordinate;

            var dynamicVertexBuffer = new DynamicVertexBuffer(GraphicsDevice, VertexTexture.VertexDeclaration, part.NumVertices, BufferUsage.WriteOnly);
            dynamicVertexBuffer.SetData(dynamicVertexElements);

            if (VertexBuffers == null)
                VertexBuffers = new Dictionary<ModelMeshPart, VertexBufferBinding[]>();

            VertexBuffers.Add(part, new VertexBufferBinding[] { 
                new VertexBufferBinding(tag["StaticVertexBuffer"] as VertexBuffer), new VertexBufferBinding(dynamicVertexBuffer) });

            int textureFrame = 0;   // each animated part's own frame
            // Requires AnimatedTextureTimings to contain an entry for Tile.Name; the first
            // interval is that entry's first duration.
            Timer timer = new Timer(TimeSpan.FromSeconds(AnimatedTextureTimings[Tile.Name][0])) { Repeats = true };
            timer.Callback = () =>
            {
                // Even frames show the first coordinate set and odd frames the second. Example:
                // timings {2, 0.5} show the first set for 2 s and the second for 0.5 s, repeating.
                // With three entries, frames 2 and 0 are both even, so the first set stays for
                // timings[2] + timings[0].
                textureFrame = (textureFrame + 1) % AnimatedTextureTimings[Tile.Name].Length;
                if ((textureFrame & 1) == 0)
                    foreach (int i in animatedIndices)
                        dynamicVertexElements[i].TextureCoordinate = vertices[i].TextureCoordinate;
                else
                    foreach (int i in animatedIndices)
                        dynamicVertexElements[i].TextureCoordinate = vertices[i].TextureCoordinate2;
                // Discard replaces the whole buffer contents at once.
                dynamicVertexBuffer.SetData(dynamicVertexElements, 0, dynamicVertexElements.Length, SetDataOptions.Discard);
                // Each new interval is the duration for the frame just shown.
                timer.Reset(TimeSpan.FromSeconds(AnimatedTextureTimings[Tile.Name][textureFrame]), true);
            };
            // Starts each timer at a random point within its first interval, so animated parts do
            // not all switch at the same moment.
            timer.Update(TimeSpan.FromSeconds(timer.Duration.TotalSeconds * ZombiesGame.Random.NextDouble()));
            animatedTextureTimers.Add(timer);
        }

        /// <summary>
        /// Matches "tile" anywhere in the mesh name, ignoring case; the mesh tests below work the
        /// same way with their own words.
        /// </summary>
        private static bool IsTileMesh(ModelMesh mesh)
        {
            return mesh.Name.IndexOf("tile", StringComparison.InvariantCultureIgnoreCase) != -1;
        }

        private static bool IsStructuresMesh(ModelMesh mesh)
        {
            return mesh.Name.IndexOf("structure", StringComparison.InvariantCultureIgnoreCase) != -1;
        }

        private static bool IsStructuresPropsMesh(ModelMesh mesh)
        {
            return mesh.Name.IndexOf("structures_props", StringComparison.InvariantCultureIgnoreCase) != -1;
        }

        private static bool IsBuildingsMesh(ModelMesh mesh)
        {
            return mesh.Name.IndexOf("buildings", StringComparison.InvariantCultureIgnoreCase) != -1;
        }

        private static bool IsPropsMesh(ModelMesh mesh)
        {
            return mesh.Name.IndexOf("props", StringComparison.InvariantCultureIgnoreCase) != -1;
        }
        private static bool IsAlphaMesh(ModelMesh mesh)
        {
            return mesh.Name.IndexOf("alpha", StringComparison.InvariantCultureIgnoreCase) != -1;
        }

        private static bool IsLightLocator(ModelBone bone)
        {
            return bone.Name.IndexOf("light", StringComparison.InvariantCultureIgnoreCase) != -1;
        }

        private static bool IsFanLocator(ModelBone bone)
        {
            // Requires the name to start with "fan", ignoring case, so a bone named "ceiling_fan"
            // does not match.
            return bone.Name.IndexOf("fan", StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        private static bool IsACUnitLocator(ModelBone bone)
        {
            // Requires the name to start with "ac", ignoring case. Example: "AC_01" matches but
            // "back_ac" does not.
            return bone.Name.IndexOf("ac", StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// Keeps the prop on the tile when the tile moves.
        /// </summary>
        private void Tile_LocationChanged(object sender, EventArgs e)
        {
            Position = MapRenderer.GetPosition(Tile);
        }

        /// <summary>
        /// Keeps the prop turned with the tile when the tile's facing changes.
        /// </summary>
        private void Tile_FacingChanged(object sender, EventArgs e)
        {
            Heading = MapRenderer.GetHeading(Tile.Facing);
        }

        /// <summary>
        /// Created once in the constructor; Dispose detaches these same instances.
        /// </summary>
        private readonly EventHandler Tile_LocationChangedDelegate;
        private readonly EventHandler Tile_FacingChangedDelegate;
    }
}
