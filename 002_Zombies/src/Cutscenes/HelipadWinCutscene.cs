/*
 * Plays the helipad outro: a loaded camera path drives the view, while a motion path moves the
 * helipad and the map renderer's underside prop together. Alongside them run a one-shot helicopter
 * animation and a survivor figure built from Player. LoadContent must run before Initialize, which
 * resets both paths, subscribes to camera completion and creates the survivor. Nothing advances
 * until Begin sets hasBegun. When the camera path completes, the cinematic is ended through the
 * menu background screen, and End unsubscribes and returns the underside prop to its origin.
 */
using System;
using Microsoft.Xna.Framework;
using Belvefen.Zombies.Rendering;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Cutscenes
{
    internal class HelipadWinCutscene : Cutscene
    {
        CameraPath cameraPath;
        MotionPath tilePath;
        AnimatedProp chopper;
        StaticProp helipad, underside;
        HumanProp survivor;
        /// <summary>
        /// Until Begin sets this, Update moves nothing, though Draw still renders every prop at its
        /// current pose.
        /// </summary>
        bool hasBegun = false;

        /// <summary>
        /// Must be set before Initialize, because the survivor prop is created from it there.
        /// </summary>
        public Player Player { get; set; }

        public override CameraPath.Keyframe CurrentCameraKeyframe
        {
            get { return cameraPath.CurrentKeyframe; }
        }

        public override void Initialize()
        {
            hasBegun = false;
            cameraPath.Elapsed = TimeSpan.Zero;
            tilePath.Elapsed = TimeSpan.Zero;
            // The handler detaches itself on completion and End detaches it again; removing a
            // handler that is not attached has no effect in C#.
            cameraPath.PathCompleted += cameraPath_PathCompleted;
            survivor = XnaGame.MapRenderer.CreateHumanProp(Player);
            survivor.SetAnimation("helipad_win", SkinnedModel.AnimationStyle.Once);
            chopper.AnimationPlayer.StartClip("Take 001", SkinnedModel.AnimationStyle.Once);
        }

        public override void Begin()
        {
            hasBegun = true;
            AudioManager.PlayCue(AudioManager.SoundCue.Cinematic_HelipadWin);
        }

        public override void End()
        {
            // Detached here as well, in case the cutscene ends before the camera path completes.
            cameraPath.PathCompleted -= cameraPath_PathCompleted;
            AudioManager.Stop(AudioManager.SoundCue.Cinematic_HelipadWin);

            //reset the underside prop back to its origin position
            underside.Heading = .0f;
            underside.Pitch = .0f;
            underside.Roll = .0f;
            // The underside prop belongs to the map renderer, so without this reset it would keep
            // the last keyframe's pose after the outro.
            underside.Position = Vector3.Zero;
        }

        public override void LoadContent(ContentManager content)
        {
            cameraPath = content.Load<CameraPath>(@"data/outro_helipad_cam");
            tilePath = content.Load<MotionPath>(@"data/outro_helipad_path");

            //load each prop individually as we would like the chopper prop to animate
            chopper = new AnimatedProp(content.Load<Model>(@"props/endScene_helicopter"), XnaGame.MapRenderer.Texture2);

            //grab a reference to the static prop created in the map renderer
            helipad = XnaGame.MapRenderer.props["helipad_civilian"] as StaticProp;
            // Shared with the map renderer rather than loaded, which is why End restores its
            // transform.
            underside = XnaGame.MapRenderer.UndersideProp;
        }

        public override void Update(GameTime gameTime)
        {
            if (hasBegun)
            {
                //update tile path
                tilePath.Update(gameTime);
                chopper.Update(gameTime);
                survivor.Update(gameTime);

                MotionPath.Keyframe kf = tilePath.CurrentKeyframe;
                // Keyframe rotations are in degrees, with Y as heading, X as pitch and Z as roll;
                // a Rotation.Y of 90 gives a heading of π/2. Both props get identical values so
                // they move as one piece.
                helipad.Heading = underside.Heading = MathHelper.ToRadians(kf.Rotation.Y);
                helipad.Pitch = underside.Pitch = MathHelper.ToRadians(kf.Rotation.X);
                helipad.Roll = underside.Roll = MathHelper.ToRadians(kf.Rotation.Z);
                helipad.Position = underside.Position = kf.Position;
                helipad.Update(gameTime);
                underside.Update(gameTime);

                //update camera path
                cameraPath.Update(gameTime);
            }
        }

        /// <summary>
        /// Needs Initialize to have created the survivor first, since Draw does not check hasBegun.
        /// </summary>
        public override void Draw(Camera camera)
        {
            chopper.Draw(camera);
            survivor.Draw(camera);
            helipad.Draw(camera);
            underside.Draw(camera);
        }

        private void cameraPath_PathCompleted(object sender, System.EventArgs e)
        {
            cameraPath.PathCompleted -= cameraPath_PathCompleted;
            XnaGame.MenuBackgroundScreen.CinematicMenu.EndCinematic();
        }
    }

}
