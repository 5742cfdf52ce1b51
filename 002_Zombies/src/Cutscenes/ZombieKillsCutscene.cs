/*
 * Plays an end-of-game camera flyover showing the player's survivor with a pistol beside one
 * zombie pile, or beside three piles when IsZombieGenocide is set. LoadContent must run first,
 * because it loads the camera path and builds the piles that Initialize and Draw use. For each
 * showing, the owning screen then calls Initialize and Begin, in that order. Update does nothing
 * until Begin has run, then advances the camera path. When the path reports completion it unpauses
 * a timer built with Repeats off, whose callback ends the cinematic menu three seconds later; End
 * unhooks the path handler and stops the win cue.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Rendering;

namespace Belvefen.Zombies.Cutscenes
{
    class ZombieKillsCutscene : Cutscene
    {
        private CameraPath cameraPath;
        private HumanProp survivor;
        private StaticProp zombiePile1;
        private StaticProp zombiePile2;
        private StaticProp zombiePile3;
        /// <summary>
        /// Created paused in Initialize; cameraPath_PathCompleted unpauses it, so its callback runs
        /// only after the flyover has finished.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Gates Update: it is false from Initialize until Begin, so the camera path and props stay
        /// still while the cutscene is set up but not yet started.
        /// </summary>
        private bool hasBegun = false;

        public Player Player { get; set; }
        public bool IsZombieGenocide { get; set; }        
        public override CameraPath.Keyframe CurrentCameraKeyframe
        {
            get { return cameraPath.CurrentKeyframe; }
        }

        public override void Initialize()
        {
            hasBegun = false;

            // Rewinds the path so a repeat showing starts from its first keyframe; the path object
            // persists between showings because LoadContent loads it only once.
            cameraPath.Elapsed = TimeSpan.Zero;
            // Each Initialize adds this handler and End removes one, so each Initialize is meant
            // to be paired with an End.
            cameraPath.PathCompleted += new EventHandler(cameraPath_PathCompleted);

            // The survivor is built from Player, so Player must be set before Initialize is
            // called.
            survivor = XnaGame.MapRenderer.CreateHumanProp(Player);
            survivor.EquipWeapon("pistol", XnaGame.MapRenderer.props["player/pistol"] as AnimatedProp);
            survivor.Position = new Vector3(-1.483f, 22.473f, -3.636f);
            survivor.Heading = MathHelper.ToRadians(120.592f);
            survivor.SetAnimation(HumanProp.Animation.AlternateIdle, SkinnedModel.AnimationStyle.Looped);

            timer = new Timer(TimeSpan.FromSeconds(3))
            {
                Paused = true,
                Repeats = false,
                Callback = () =>
                {
                    XnaGame.MenuBackgroundScreen.CinematicMenu.EndCinematic();
                }
            };
        }

        public override void Begin()
        {
            hasBegun = true;
            AudioManager.PlayCue(AudioManager.SoundCue.Cinematic_KillsWin);
        }

        private void cameraPath_PathCompleted(object sender, EventArgs e)
        {
            timer.Paused = false;
        }

        public override void End()
        {
            // A new delegate for the same method and target compares equal, so this removes the
            // handler that Initialize added.
            cameraPath.PathCompleted -= new EventHandler(cameraPath_PathCompleted);
            AudioManager.Stop(AudioManager.SoundCue.Cinematic_KillsWin);
        }

        public override void LoadContent(ContentManager content)
        {
            cameraPath = content.Load<CameraPath>("data/outro_kills_cam");

            Model zombiepileModel = content.Load<Model>("props/zombiepile");
            Texture2D zombiepileTexture = content.Load<Texture2D>("textures/zombiepile");

            zombiePile1 = new StaticProp(zombiepileModel, zombiepileTexture);
            zombiePile1.Position = new Vector3(0, 0, 0);
            zombiePile1.Heading = MathHelper.ToRadians(120.592f);
            zombiePile1.Pitch = 0;
            zombiePile1.Roll = 0;
            // All three piles share the model loaded from content, so each call re-clones and
            // re-textures the same mesh parts.
            SetZombiePileTexture(zombiePile1);

            zombiePile2 = new StaticProp(zombiepileModel, zombiepileTexture);
            zombiePile2.Position = new Vector3(-26.445f, 0, -6.324f);
            zombiePile2.Heading = MathHelper.ToRadians(111.86f);
            zombiePile2.Pitch = MathHelper.ToRadians(2.811f);
            zombiePile2.Roll = MathHelper.ToRadians(0.839f);
            SetZombiePileTexture(zombiePile2);

            zombiePile3 = new StaticProp(zombiepileModel, zombiepileTexture);
            zombiePile3.Position = new Vector3(-42.536f, 16.404f, 9.246f);
            zombiePile3.Heading = MathHelper.ToRadians(120.592f);
            zombiePile3.Pitch = MathHelper.ToRadians(16.268f);
            zombiePile3.Roll = 0;
            SetZombiePileTexture(zombiePile3);
        }

        public override void Update(GameTime gameTime)
        {
            if (!hasBegun)
                return;

            timer.Update(gameTime);
            cameraPath.Update(gameTime);

            survivor.Update(gameTime);
            zombiePile1.Update(gameTime);
        }

        public override void Draw(Camera camera)
        {
            survivor.Draw(camera);
            zombiePile1.Draw(camera);

            // Piles two and three are loaded in every case but are drawn only for a genocide
            // ending.
            if (IsZombieGenocide)
            {
                zombiePile2.Draw(camera);
                zombiePile3.Draw(camera);
            }
        }

        private void SetZombiePileTexture(StaticProp zombiePile)
        {
            // Expects meshes named male_lowpoly and female_lowpoly whose parts use BasicEffect;
            // the cast gives null for any other effect type. Cloning first means the texture is
            // set on a new effect object rather than on the one originally attached to the part.
            foreach (ModelMeshPart part in zombiePile.Model.Meshes["male_lowpoly"].MeshParts)
            {
                // clone effect
                part.Effect = part.Effect.Clone();
                (part.Effect as BasicEffect).Texture = XnaGame.MapRenderer.ZombieMaleTexture;
            }

            foreach (ModelMeshPart part in zombiePile.Model.Meshes["female_lowpoly"].MeshParts)
            {
                // clone effect
                part.Effect = part.Effect.Clone();
                (part.Effect as BasicEffect).Texture = XnaGame.MapRenderer.ZombieFemaleTexture;
            }
        }
    }
}
