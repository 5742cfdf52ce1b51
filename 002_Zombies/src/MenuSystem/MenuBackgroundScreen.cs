/*
 * Runs a 3D scene behind the menus. It owns five cutscenes and loads them once; each frame it
 * updates whichever is current, aims its camera at that cutscene's keyframe and hands the camera
 * to the shared map renderer. Draw renders the map's opaque pass, then the cutscene's own props,
 * then the map's transparent pass. The Start methods set a cutscene's Player, call Initialize and
 * Begin, and only then make it current. End stops the current cutscene and hides and disables the
 * screen, while Reactivate returns to the menu cutscene, optionally revealing the screen after a
 * delay.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Cutscenes;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Rendering;

namespace Belvefen.Zombies.MenuSystem
{
    internal class MenuBackgroundScreen : Screen
    {
        private MapRenderer mapRenderer;
        private Camera currentCamera;
        private Timer reactivationTimer;
        /// <summary>
        /// False from the moment CurrentCutscene is assigned until that cutscene's first Update, so
        /// Draw never renders a cutscene whose camera has not yet been placed.
        /// </summary>
        private bool currentCutsceneUpdated;
        private Cutscene _currentCutscene;

        public Cutscene CurrentCutscene
        {
            get { return _currentCutscene; }
            set
            {
                _currentCutscene = value;
                currentCutsceneUpdated = false;
            }
        }
        public Cinematic CinematicMenu { get; set; }
        public MenuCutscene MenuCutscene = new MenuCutscene();
        public IntroCutscene IntroCutscene = new IntroCutscene();
        public ZombieKillsCutscene ZombieKillsCutscene = new ZombieKillsCutscene();
        public HelipadWinCutscene HelipadWinCutscene = new HelipadWinCutscene();
        public SurvivalDeathCutscene SurvivalDeathCutscene = new SurvivalDeathCutscene();

        public MenuBackgroundScreen()
        {
            // A draw order of -1 sorts this screen ahead of screens left at a higher order.
            DrawOrder = -1;

            // Built paused; Reactivate(float) resets it to the requested delay, and its callback
            // makes the screen visible again.
            reactivationTimer = new Timer(TimeSpan.FromSeconds(1))
            {
                Paused = true,
                Repeats = false,
                Callback = () =>
                {
                    IsVisible = true;
                }
            };
        }

        public override void Initialize()
        {
            base.Initialize();

            currentCamera = new Camera(
                (float)Math.PI / 4,     // fieldOfView (radians)
                this.Game.GraphicsDevice.Viewport.AspectRatio, // aspectRatio
                1,                      // nearClip
                1500f                   // farClip
                );
        }

        public override void LoadContent()
        {
            base.LoadContent();

            mapRenderer = XnaGame.MapRenderer;
            // Menu content is loaded through the renderer before the cutscenes, whose Initialize
            // methods read props from XnaGame.MapRenderer.
            mapRenderer.LoadMenuContent(loadingLock);

            MenuCutscene.LoadContent(Content);
            IntroCutscene.LoadContent(Content);
            ZombieKillsCutscene.LoadContent(Content);
            HelipadWinCutscene.LoadContent(Content);
            SurvivalDeathCutscene.LoadContent(Content);

            // The menu cutscene is started without Initialize, so the screen has a scene as soon
            // as content is loaded.
            MenuCutscene.Begin();
            CurrentCutscene = MenuCutscene;
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            reactivationTimer.Update(gameTime);

            if (CurrentCutscene != null)
            {
                Cutscene cutscene = CurrentCutscene;
                cutscene.Update(gameTime);
                currentCutsceneUpdated = true;

                CameraPath.Keyframe keyframe = cutscene.CurrentCameraKeyframe;
                // The view is rebuilt every frame from the keyframe's position, target and up
                // vector after the cutscene has advanced, so the camera matches this frame's
                // state.
                currentCamera.LookAt(keyframe.Position, keyframe.Target, keyframe.Up);
                mapRenderer.Camera = currentCamera;
            }

            // The renderer is updated only once a map is set; the cutscene still updates without
            // one.
            if (mapRenderer.Map != null)
                mapRenderer.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // prevent visual glitch on home/pause style screens
            if (CurrentCutscene == null || currentCutsceneUpdated)
            {
                mapRenderer.DrawOpaque3D();

                // Inside this block the check reduces to CurrentCutscene != null, since the outer
                // test already lets through only a null cutscene or one that has been updated.
                if (CurrentCutscene != null && currentCutsceneUpdated)
                    CurrentCutscene.Draw(mapRenderer.Camera);

                mapRenderer.DrawAlpha3D();
            }
        }

        public void Deactivate()
        {
            IsEnabled = false;
            IsVisible = false;
        }

        public void Reactivate()
        {
            IsEnabled = true;
            IsVisible = true;

            MenuCutscene.Begin();
            CurrentCutscene = MenuCutscene;
        }

        /// <summary>
        /// Enables updates at once but keeps the screen hidden. The menu cutscene runs unseen until
        /// the timer shows the screen after delay seconds, e.g. 0.5 for half a second.
        /// </summary>
        public void Reactivate(float delay)
        {
            IsEnabled = true;
            IsVisible = false;

            MenuCutscene.Begin();
            CurrentCutscene = MenuCutscene;

            reactivationTimer.Reset(TimeSpan.FromSeconds(delay));
        }

        public void StartIntro(Player player)
        {
            IsEnabled = true;
            IsVisible = true;

            IntroCutscene.Player = player;
            IntroCutscene.Initialize();
            IntroCutscene.Begin();
            CurrentCutscene = IntroCutscene;
        }

        public void StartZombieKillCutscene(Player player, bool genocide)
        {
            IsEnabled = true;
            IsVisible = true;

            // Player and IsZombieGenocide are set before Initialize because Initialize builds the
            // survivor from Player; Begin comes after Initialize, which resets the started flag.
            ZombieKillsCutscene.Player = player;
            ZombieKillsCutscene.IsZombieGenocide = genocide;
            ZombieKillsCutscene.Initialize();
            ZombieKillsCutscene.Begin();
            CurrentCutscene = ZombieKillsCutscene;
        }

        public void StartSurvivalDeathCutscene(Player player)
        {
            IsEnabled = true;
            IsVisible = true;

            SurvivalDeathCutscene.Player = player;
            SurvivalDeathCutscene.Initialize();
            SurvivalDeathCutscene.Begin();
            CurrentCutscene = SurvivalDeathCutscene;
        }

        public void StartHelipadWinCutscene(Player player)
        {
            IsEnabled = true;
            IsVisible = true;

            HelipadWinCutscene.Player = player;
            HelipadWinCutscene.Initialize();
            HelipadWinCutscene.Begin();
            CurrentCutscene = HelipadWinCutscene;
        }

        /// <summary>
        /// Calls End on the outgoing cutscene so it can drop its handler and sound, then clears it
        /// so Update and Draw skip cutscene work.
        /// </summary>
        public void End()
        {
            if (CurrentCutscene != null)
            {
                CurrentCutscene.End();
                CurrentCutscene = null;
            }

            Deactivate();
        }
    }
}
