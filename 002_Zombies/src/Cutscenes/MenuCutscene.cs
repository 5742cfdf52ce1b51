/*
 * Builds the animated scene shown behind the menus. LoadContent loads a tile map, three looping
 * camera paths, a looping motion path and two props, and it must run before Begin or Update
 * because every one of them starts out null. Begin puts the map on the shared map renderer,
 * rewinds every path and selects the first camera. Each Update advances all three camera paths
 * together, then copies the chopper path's current keyframe onto both props so the scout rides
 * with the chopper. Draw renders only the two props.
 */
using System;
using Belvefen.Zombies.Framework;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Belvefen.Zombies.Rendering;
using Belvefen.Zombies.MenuSystem;
using Belvefen.Zombies.Game;
using Microsoft.Xna.Framework.Audio;

namespace Belvefen.Zombies.Cutscenes
{
    class MenuCutscene : Cutscene
    {
        CutsceneCamera _cutsceneCamera;

        CameraPath cameraPath1;
        CameraPath cameraPath2;
        CameraPath cameraPath3;
        MotionPath chopperPath;

        CameraPath currentCameraPath;

        AnimatedProp chopper;
        HumanProp scout;

        Map map;

        public override CameraPath.Keyframe CurrentCameraKeyframe { get { return currentCameraPath.CurrentKeyframe; } }
        public CutsceneCamera CutsceneCamera
        {
            get { return _cutsceneCamera; }
            set
            {
                // The value is stored before the switch. A value other than the three menu cameras
                // keeps the previous path, so CurrentCameraKeyframe goes on reading that path.
                switch ((_cutsceneCamera = value))
                {
                    case CutsceneCamera.MenuCamera1: currentCameraPath = cameraPath1; break;
                    case CutsceneCamera.MenuCamera2: currentCameraPath = cameraPath2; break;
                    case CutsceneCamera.MenuCamera3: currentCameraPath = cameraPath3; break;
                }
            }
        }

        public override void Initialize()
        {
        }

        public override void Begin()
        {
            XnaGame.MapRenderer.Map = map;
            // Every path is rewound, not just the selected one, so each entry starts the flight
            // and every camera from its first keyframe.
            cameraPath1.Elapsed = TimeSpan.Zero;
            cameraPath2.Elapsed = TimeSpan.Zero;
            cameraPath3.Elapsed = TimeSpan.Zero;
            chopperPath.Elapsed = TimeSpan.Zero;

            CutsceneCamera = CutsceneCamera.MenuCamera1;
        }

        public override void End()
        {
        }

        public override void LoadContent(ContentManager content)
        {
            var tiles = content.Load<TileSet>("data/z1_tiles");

            map = new Map();
            using (var stream = Microsoft.Xna.Framework.TitleContainer.OpenStream("Content/data/menu_map.xml"))
            {
                map.Load(stream, tiles);
            }

            cameraPath1 = content.Load<CameraPath>("data/menu_cam_01");
            cameraPath2 = content.Load<CameraPath>("data/menu_cam_02");
            cameraPath3 = content.Load<CameraPath>("data/menu_cam_03");

            cameraPath1.Loop = true;
            cameraPath2.Loop = true;
            cameraPath3.Loop = true;

            scout = XnaGame.MapRenderer.CreateHumanProp(content.Load<Texture2D>("textures/player_scout"));
            scout.SetAnimation("scout_idle", SkinnedModel.AnimationStyle.Loop);


            chopper = new AnimatedProp(content.Load<Model>("props/chopper_loop"), XnaGame.MapRenderer.Texture2);
            chopperPath = content.Load<MotionPath>("data/menu_chopper_path");
            chopperPath.Loop = true;
        }

        public override void Update(GameTime gameTime)
        {
            // All three cameras advance even when they are not selected, so a camera switch picks
            // up mid-path, in step with the others, rather than restarting.
            cameraPath1.Update(gameTime);
            cameraPath2.Update(gameTime);
            cameraPath3.Update(gameTime);
            chopperPath.Update(gameTime);

            var keyframe = chopperPath.CurrentKeyframe;
            // Keyframe rotations are in degrees, with Y used as heading, X as pitch and Z as roll.
            // Both props get the same pose; for example, a Rotation.Y of 90 gives a heading of
            // about 1.571 radians.
            scout.Heading = chopper.Heading = MathHelper.ToRadians(keyframe.Rotation.Y);
            scout.Pitch = chopper.Pitch = MathHelper.ToRadians(keyframe.Rotation.X);
            scout.Roll = chopper.Roll = MathHelper.ToRadians(keyframe.Rotation.Z);
            scout.Position = chopper.Position = keyframe.Position;

            chopper.Update(gameTime);
            scout.Update(gameTime);
        }

        public override void Draw(Camera camera)
        {
            chopper.Draw(camera);
            scout.Draw(camera);
        }
    }
}
