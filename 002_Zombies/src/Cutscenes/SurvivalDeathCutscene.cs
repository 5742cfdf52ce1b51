using System;
using System.Collections.Generic;
using System.Linq;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
namespace Belvefen.Zombies.Cutscenes
{
	/// <summary>
	/// Death cutscene for survival horror trial mode. Feels very different from other cutscenes since
	/// there are no cameras pans or cutting. One static camera, and two death animations. This didn't
	/// require much from the CutsceneScreen, just a few extra menu buttons, so all of the state is still
	/// contained within the screen class hierarchy.
	/// </summary>
	class SurvivalDeathCutscene : Cutscene
	{
		#region Constants
		/// <summary>
		/// Exclusive upper bound for Random.Next, so delays fall in 0–499 ms.
		/// </summary>
		public const int MaxAnimationDelay = 500;	// msec
		#endregion Constants

		#region Fields

		bool hasBegun;
		CameraPath cameraPath;
		HumanProp survivor;
		List<ZombieProp> zombies;

		SpriteFont font;
		Vector2 textPosition;
		string gameover_txt;
		Timer timer;
		TimeSpan elapsed;
		float textAlpha;

		// Optional delays for zombie animation
		List<Timer> delayTimers;

		/// <summary>
		/// Zombie positions and headings were calculated using the map editor and cannot change 
		/// unless the bg_void chunk changes.
		/// </summary>
		Locator[] ZombiePositions = new Locator[]
		{
			new Locator { Position = new Vector3(0.000f, 0, -19.934f), Heading = 0 },
			new Locator { Position = new Vector3(-0.878f, 0, 13.610f), Heading = 180, },
			new Locator { Position = new Vector3(20.336f, 0, -2.725f), Heading = 268.75f, },
			new Locator { Position = new Vector3(14.983f, 0, -12.962f), Heading = 301.21f, },
			new Locator { Position = new Vector3(-14.511f, 0, -8.656f), Heading = 431.56f, },
			new Locator { Position = new Vector3(-12.329f, 0, -20.475f), Heading = 37.036f, },
			new Locator { Position = new Vector3(11.475f, 0, 5.485f), Heading = 231.781f },
			new Locator { Position = new Vector3(-15.202f, 0, 3.447f), Heading = 109.190f },
			new Locator { Position = new Vector3(-21.622f, 0, -1.794f), Heading = 94.710f, },
			new Locator { Position = new Vector3(10.480f, 0, -22.121f), Heading = 329.791f, },
			new Locator { Position = new Vector3(-12.048f, 0, 14.775f), Heading = 151.619f, },
			new Locator { Position = new Vector3(7.606f, 0, 16.974f), Heading = 197.355f },
		};
		#endregion Fields

		#region Methods

		public SurvivalDeathCutscene()
		{
			delayTimers = new List<Timer>();
		}

		public override void Initialize()
		{
			hasBegun = false;
			// LoadContent must run first, since it supplies cameraPath and font. Initialize
			// subscribes and End unsubscribes, so each Initialize needs a matching End or the
			// handler stacks.
			cameraPath.Elapsed = TimeSpan.Zero;
			// The cutscene renderer needs to respond when the end of the path is reached
			cameraPath.PathCompleted += new EventHandler(cameraPath_PathCompleted);

			// Prepare the survivor
			survivor = XnaGame.MapRenderer.CreateHumanProp(Player);
			survivor.EquipWeapon("pistol", XnaGame.MapRenderer.props["player/pistol"] as AnimatedProp);
			survivor.Position = new Vector3(0,0,0);
			survivor.SetAnimation("death", SkinnedModel.AnimationStyle.Once);
			// Jumps to the end of the death clip so the survivor lies dead from the first frame.
			survivor.SetAnimationTime(survivor.AnimationPlayer.CurrentClip.Duration);

			// Prepare all the zombies
			zombies = new List<ZombieProp>();
			foreach (Locator loc in ZombiePositions)
			{
				AddZombie(loc.Position, MathHelper.ToRadians(loc.Heading));
			}

			// prepare the "Game Over" text
			gameover_txt = XnaGame.Text["game_over_text"];
			Vector2 size = font.MeasureString(gameover_txt);

			// Centres the text on (400,120). Example: a 200×60 string is drawn at (300,90).
			textPosition = new Vector2 { X= 400, Y = 120 };
			textPosition.X -= size.X / 2;
			textPosition.Y -= size.Y / 2;

			textAlpha = 0;
			elapsed = TimeSpan.Zero;

			XnaGame.MenuBackgroundScreen.CinematicMenu.RenderOverlay = Draw2D;

			// Once the camera has stopped moving, we end the game and take the fallen survivor
			// back out to the monitor
			timer = new Timer(TimeSpan.FromSeconds(3.0))
			{
				Paused = true,
				Repeats = false,
				Callback = () => XnaGame.MenuBackgroundScreen.CinematicMenu.EndCinematic()
			};
		}

		public override void Begin()
		{
			hasBegun = true;
			AudioManager.PlayCue(AudioManager.SoundCue.Cinematic_Defeat);
		}

		public override void End()
		{
			this.cameraPath.PathCompleted -= new EventHandler(cameraPath_PathCompleted);
			AudioManager.Stop(AudioManager.SoundCue.Cinematic_Defeat);
			// Initialize appends delay timers without clearing, so End has to run before the next
			// Initialize.
			delayTimers.Clear();
		}

		public override void LoadContent(Microsoft.Xna.Framework.Content.ContentManager content)
		{
			cameraPath = content.Load<CameraPath>("data/outro_death_cam");
			font = content.Load<SpriteFont>("menus/font_huge");
		}
	
		public override void Update(GameTime gameTime)
		{
			if (!hasBegun) return;

			elapsed += gameTime.ElapsedGameTime;
			cameraPath.Update(gameTime);
			survivor.Update(gameTime);
			foreach (ZombieProp zomb in zombies) zomb.Update(gameTime);
			// The loop variable shadows the field; the next line uses the field timer.
			foreach (Timer timer in delayTimers) timer.Update(gameTime);
			timer.Update(gameTime);

			// Fades in over 2 s: alpha 0.5 at 1 s, clamped to 1 from 2 s on.
			textAlpha = Math.Min(MathHelper.Lerp(0, 1, (float)elapsed.TotalSeconds / 2f), 1f);
		}

		public override void Draw(Camera camera)
		{
			survivor.Draw(camera);
			foreach (ZombieProp zomb in zombies) zomb.Draw(camera);
		}

		private void Draw2D(SpriteBatch spriteBatch)
		{
			spriteBatch.DrawString(font, gameover_txt, textPosition, Color.Red * textAlpha);
		}

		/// <summary>
		/// Add a Zombie to the cutscene. The moving animation is randomly delayed up to half a second
		/// so they don't all begin moving at the same time.
		/// </summary>
		private void AddZombie(Vector3 position, float heading)
		{
			// About 70% of the zombies are male.
			Gender g = ZombiesGame.Random.NextDouble() < 0.7f ? Gender.Male : Gender.Female;
			ZombieProp zombie = XnaGame.MapRenderer.CreateZombieProp(g);
			zombie.Position = position;
			zombie.Heading = heading;
			zombie.Idle();
			zombies.Add(zombie);

			// Delay timers only advance after Begin, so each zombie starts moving 0–499 ms after
			// the cutscene begins.
			delayTimers.Add(new Timer(TimeSpan.FromMilliseconds(ZombiesGame.Random.Next(0,MaxAnimationDelay)))
			{
				Repeats = false,
				Callback = () => zombie.SetAnimation(ZombieProp.Animation.Move, SkinnedModel.AnimationStyle.Once)
			});
		}

		#endregion Methods

		#region Events
		
		private void cameraPath_PathCompleted(object sender, EventArgs e)
		{
			// Starts the 3 s countdown to EndCinematic.
			timer.Paused = false;
		}

		#endregion Events

		#region Properties

		public Player Player { get; set; }
		public override CameraPath.Keyframe CurrentCameraKeyframe { get { return cameraPath.CurrentKeyframe; } }
		#endregion Properties

		#region Structures

		/// <summary>
		/// Intentionally small struct for holding positional data. These are only used once, so they
		/// don't really need to be smaller or larger than this.
		/// </summary>
		struct Locator
		{
			public Vector3 Position;
			public float Heading;
		}
		#endregion Structures
	}
}
