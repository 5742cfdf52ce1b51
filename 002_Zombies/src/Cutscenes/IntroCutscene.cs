/*
 * Plays the intro scene. A chopper carrying a scout follows a motion path, the camera follows one
 * path and then a second, and prerendered message textures appear in bubbles over the speaker's
 * head. LoadContent must run before Begin, and Player must be set before Initialize, which builds
 * the survivor from it. Begin rewinds the paths, subscribes completion handlers, builds the
 * script, resets the dialog timer and installs the bubble overlay. Update then moves paths, timers
 * and props each frame. End clears the script, unsubscribes, pauses the timers, removes the
 * overlay, stops the intro cue and starts the game.
 */
using System;
using System.Collections.Generic;

using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Rendering;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Cutscenes
{
    internal class IntroCutscene : Cutscene
    {
        #region Members

        /// <summary>
        /// Guards Begin against a second run and gates all work in Update; Initialize sets it back
        /// to false.
        /// </summary>
        private bool hasBegun = false;
        private CameraPath cameraPath1;
        private CameraPath cameraPath2;
        private MotionPath chopperPath;
        /// <summary>
        /// The path whose keyframe CurrentCameraKeyframe reports: cameraPath1 from Begin, then
        /// cameraPath2 once the first path completes.
        /// </summary>
        private CameraPath currentCameraPath;
        
        private Map map;
        
        private AnimatedProp chopper;
        private HumanProp scout;

        /// <summary>
        /// Must be assigned before Initialize, which creates the survivor prop from it.
        /// </summary>
        public Player Player { get; set; }
        private HumanProp survivor;

        /// <summary>
        /// The start timer fires once, 7.5 seconds after it is reset, and resets the switch timer,
        /// which then advances dialogStep every 2 seconds.
        /// </summary>
        private Timer introStartDialogTimer;
        private Timer introSwitchDialogTimer;

        /// <summary>
        /// Index into script of the line on screen; -1 means no bubble, and DrawDialog ignores any
        /// value outside 0 to Count-1.
        /// </summary>
        private int dialogStep = 0;
        /// <summary>
        /// Begin appends eight lines and End clears the list, so each run starts from an empty
        /// script.
        /// </summary>
        private List<Dialog> script = new List<Dialog>();
        
        private Texture2D talkBubble;
        private Texture2D thoughtBubble;
        private Texture2D dialogDontWanna;
        private Texture2D dialogLandClearing;
        private Texture2D dialogLandCrash;
        private Texture2D dialogLandOK;
        private Texture2D dialogLandPlease;
        private Texture2D dialogPissedOff;
        private Texture2D dialogWalkThere;
        private Texture2D dialogWhy;
        
        enum BubbleStyle
        {
            Talk,
            Thought
        }
        
        /// <summary>
        /// Screen-space shift from the projected head position to the anchor point; the bubble's
        /// bottom centre is drawn at that anchor.
        /// </summary>
        private static readonly Vector2 BubbleOffset = new Vector2(10, -10);
        /// <summary>
        /// Pixels by which the message texture's centre is raised above the anchor, chosen by
        /// bubble style.
        /// </summary>
        private static readonly int TalkOffset = 65;
        private static readonly int ThoughtOffset = 40;
        
        /// <summary>
        /// One script line: the speaker whose head bone places the bubble, the message texture and
        /// the bubble style.
        /// </summary>
        struct Dialog
        {
            public HumanProp Speaker;
            public Texture2D Message;
            public BubbleStyle Bubble;
        }

        public override CameraPath.Keyframe CurrentCameraKeyframe
        {
            get { return this.currentCameraPath.CurrentKeyframe; }
        }

        #endregion

        public IntroCutscene()
        {
            introStartDialogTimer = new Timer(TimeSpan.FromSeconds(7.5)) { Repeats = false, Paused = true, Callback = () =>
            {
                dialogStep = -1;
                introSwitchDialogTimer.Reset();
            } };

            introSwitchDialogTimer = new Timer(TimeSpan.FromSeconds(2.0)) { Repeats = true, Paused = true, Callback = () =>
            {
                // Stops at the last index, so the final thought bubble stays up; with eight lines
                // the step stops at 7.
                if (dialogStep < this.script.Count - 1)
                    this.dialogStep++;
            } };
        }

        #region Cutscene Interface
        
        public override void Initialize()
        {
            // Clearing the flag lets Begin run again; the survivor is rebuilt from Player and set
            // to loop its wave.
            this.hasBegun = false;
            
            this.survivor = XnaGame.MapRenderer.CreateHumanProp(this.Player);
            this.survivor.SetAnimation("wave_cycle", SkinnedModel.AnimationStyle.Loop);
        }

        public override void Begin()
        {
            // Without this guard a second call would subscribe the handlers twice and append a
            // duplicate script.
            if (this.hasBegun) return;
            this.hasBegun = true;

            // Setting elapsed time to zero restarts each path from its start; both camera paths
            // are rewound together.
            this.cameraPath1.Elapsed = TimeSpan.Zero;
            this.cameraPath2.Elapsed = TimeSpan.Zero;

            // Each handler removes itself when its path completes, and End removes both again;
            // removing a delegate that is not attached does nothing.
            this.cameraPath1.PathCompleted += cameraPath1_PathCompleted;
            this.cameraPath2.PathCompleted += cameraPath2_PathCompleted;

            AudioManager.PlayCue(AudioManager.SoundCue.Cinematic_Intro);

            this.chopperPath.Elapsed = TimeSpan.Zero;

            this.currentCameraPath = this.cameraPath1;
            XnaGame.MapRenderer.Map = this.map;

            script.Add(new Dialog { Speaker = this.survivor, Message = this.dialogLandPlease, Bubble = BubbleStyle.Talk });
            script.Add(new Dialog { Speaker = this.scout, Message = this.dialogDontWanna, Bubble = BubbleStyle.Talk });
            script.Add(new Dialog { Speaker = this.survivor, Message = this.dialogWhy, Bubble = BubbleStyle.Talk });
            script.Add(new Dialog { Speaker = this.scout, Message = this.dialogLandCrash, Bubble = BubbleStyle.Talk });
            script.Add(new Dialog { Speaker = this.survivor, Message = this.dialogLandClearing, Bubble = BubbleStyle.Talk });
            script.Add(new Dialog { Speaker = this.scout, Message = this.dialogLandOK, Bubble = BubbleStyle.Talk });
            script.Add(new Dialog { Speaker = this.survivor, Message = this.dialogWalkThere, Bubble = BubbleStyle.Talk });
            script.Add(new Dialog { Speaker = this.survivor, Message = this.dialogPissedOff, Bubble = BubbleStyle.Thought });

            // Keeps bubbles hidden until the start timer fires.
            this.dialogStep = -1;
            introStartDialogTimer.Reset();

            // Bubbles are drawn through the cinematic menu's overlay callback with a SpriteBatch,
            // separately from the props drawn in Draw.
            XnaGame.MenuBackgroundScreen.CinematicMenu.RenderOverlay = DrawDialog;
        }

        public override void End()
        {
            // Emptying the script means a later Begin adds eight lines rather than sixteen.
            this.script.Clear();

            this.cameraPath1.PathCompleted -= cameraPath1_PathCompleted;
            this.cameraPath2.PathCompleted -= cameraPath2_PathCompleted;

            introStartDialogTimer.Paused = true;
            introSwitchDialogTimer.Paused = true;

            XnaGame.MenuBackgroundScreen.CinematicMenu.RenderOverlay = null;
            AudioManager.Stop(AudioManager.SoundCue.Cinematic_Intro);
            ZombiesGame.ActiveGame.StartGame();
        }

        /// <summary>
        /// Must run before Begin and Update, which use the paths, map, props and textures loaded
        /// here.
        /// </summary>
        public override void LoadContent(ContentManager content)
        {
            this.cameraPath1 = content.Load<CameraPath>("data/intro_cam_01");
            this.cameraPath2 = content.Load<CameraPath>("data/intro_cam_02");
            this.chopperPath = content.Load<MotionPath>("data/intro_chopper_path");

            TileSet tileSet = content.Load<TileSet>("data/z1_tiles");
            this.map = new Map();
            // The cutscene map holds a single town_square tile at TownSquare facing north.
            this.map.PlaceTile(new MapTile(tileSet.Tiles["town_square"]), Location.TownSquare, CardinalDirection.North);

            this.scout = XnaGame.MapRenderer.CreateHumanProp(content.Load<Texture2D>("textures/player_scout"));
            this.scout.SetAnimation("scout_idle", SkinnedModel.AnimationStyle.Loop);

            this.chopper = new AnimatedProp(content.Load<Model>("props/chopper_loop"), XnaGame.MapRenderer.Texture2);

            this.talkBubble = content.Load<Texture2D>("textures/ui-talk");
            this.thoughtBubble = content.Load<Texture2D>("textures/ui-thought");
            this.dialogDontWanna = content.Load<Texture2D>("thoughts/dontwanna");
            this.dialogLandClearing = content.Load<Texture2D>("thoughts/landclearing");
            this.dialogLandCrash = content.Load<Texture2D>("thoughts/landcrash");
            this.dialogLandOK = content.Load<Texture2D>("thoughts/landok");
            this.dialogLandPlease = content.Load<Texture2D>("thoughts/landplease");
            this.dialogPissedOff = content.Load<Texture2D>("thoughts/po");
            this.dialogWalkThere = content.Load<Texture2D>("thoughts/walkthere");
            this.dialogWhy = content.Load<Texture2D>("thoughts/why");
        }

        public override void Update(GameTime gameTime)
        {
            if (this.hasBegun)
            {
                // Both camera paths advance every frame from Begin, so the second path's
                // completion follows its own duration counted from Begin, not from the switch.
                this.cameraPath1.Update(gameTime);
                this.cameraPath2.Update(gameTime);
                this.chopperPath.Update(gameTime);

                MotionPath.Keyframe keyframe = chopperPath.CurrentKeyframe;
                // Keyframe rotations are in degrees: Y gives heading, X gives pitch and Z gives
                // roll. The chained assignments give the scout and the chopper the same pose, so
                // the scout rides along.
                scout.Heading = chopper.Heading = MathHelper.ToRadians(keyframe.Rotation.Y);
                scout.Pitch = chopper.Pitch = MathHelper.ToRadians(keyframe.Rotation.X);
                scout.Roll = chopper.Roll = MathHelper.ToRadians(keyframe.Rotation.Z);
                scout.Position = chopper.Position = keyframe.Position;

                // Dialog timers tick only after Begin, because this block is gated by hasBegun.
                introStartDialogTimer.Update(gameTime);
                introSwitchDialogTimer.Update(gameTime);

                chopper.Update(gameTime);
                scout.Update(gameTime);
                survivor.Update(gameTime);
            }
        }

        /// <summary>
        /// Draws the three props whether or not Begin has run; bubbles are drawn separately by
        /// DrawDialog.
        /// </summary>
        public override void Draw(Camera camera)
        {
            chopper.Draw(camera);
            scout.Draw(camera);
            survivor.Draw(camera);
        }

        /// <summary>
        /// Projects the speaker's head bone to the screen using the renderer camera and an identity
        /// world matrix, then adds BubbleOffset to get the anchor. Example: a head at (400,300)
        /// gives an anchor of (410,290). A 200x120 talk bubble is then drawn at (310,170), and a
        /// 160x40 message at (330,205), since 290-20-65 = 205.
        /// </summary>
        private void DrawDialog(SpriteBatch spriteBatch)
        {
            // Covers -1 before the start timer fires and an empty script after End.
            if (this.dialogStep < 0 || this.dialogStep >= this.script.Count)
                return;

            Dialog dialog = this.script[this.dialogStep];
            Vector3 headPosition = dialog.Speaker.GetBoneWorldPosition("head");
            Vector3 pos = spriteBatch.GraphicsDevice.Viewport.Project(headPosition, XnaGame.MapRenderer.Camera.Projection, XnaGame.MapRenderer.Camera.View, Matrix.Identity);
            pos.X += BubbleOffset.X;
            pos.Y += BubbleOffset.Y;

            Texture2D bubble;
            int yOffset;
            switch (dialog.Bubble)
            {
                case BubbleStyle.Talk:
                    bubble = this.talkBubble;
                    yOffset = TalkOffset;
                    break;
                case BubbleStyle.Thought:
                    bubble = this.thoughtBubble;
                    yOffset = ThoughtOffset;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            spriteBatch.Draw(bubble, new Vector2(pos.X - bubble.Width/2, pos.Y - bubble.Height), Color.White);
            spriteBatch.Draw(dialog.Message, new Vector2(pos.X - dialog.Message.Width/2, pos.Y - dialog.Message.Height/2 - yOffset), Color.White);
        }

        #endregion

        /// <summary>
        /// Fires once: it unsubscribes itself, makes the second path current and queues the
        /// survivor's wave_end animation with its IdleDelegate.
        /// </summary>
        private void cameraPath1_PathCompleted(object sender, EventArgs e)
        {
            this.cameraPath1.PathCompleted -= cameraPath1_PathCompleted;

            this.currentCameraPath = this.cameraPath2;

            survivor.SetAnimation("wave_end", SkinnedModel.AnimationStyle.Queue, survivor.IdleDelegate);
        }
        
        /// <summary>
        /// When the second camera path finishes, the handler unsubscribes and tells the cinematic
        /// menu to end the cinematic.
        /// </summary>
        private void cameraPath2_PathCompleted(object sender, EventArgs e)
        {
            this.cameraPath2.PathCompleted -= cameraPath2_PathCompleted;

            XnaGame.MenuBackgroundScreen.CinematicMenu.EndCinematic();
        }
    }
}
