using System;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Framework.Particles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Views
{
	/// <summary>
	/// The panel that slides in from the right edge of the screen and shows its own small
	/// 3D scene (the tile being placed, the combatants), rendered into a render target.
	/// GameScreen composes it over the map through the stencil of Background.
	/// </summary>
	internal class SideView
	{
		static readonly TimeSpan TransitionDuration = TimeSpan.FromSeconds(0.5);

		GameScreen gameScreen;

		Action<GameTime> updateDelegate;
		Action<GameTime> drawDelegate;

		bool isOpen;
		bool isClosing;

		public Texture2D Background { get; set; }
		public Texture2D TileBackground { get; protected set; }
		public Texture2D CombatBackground { get; protected set; }
		public Texture2D Border { get; protected set; }

		public RenderTarget2D RenderTarget { get; protected set; }
		public Camera Camera { get; protected set; }
		public ParticleEngine ParticleEngine { get; protected set; }

		/// <summary>
		/// Width of the panel's visible part once it has slid in.
		/// </summary>
		public int Width { get; set; }

		/// <summary>
		/// 0 when hidden, 1 when fully slid in.
		/// </summary>
		public float TransitionAmount { get; protected set; }

		public bool IsVisible
		{
			get { return TransitionAmount > 0; }
		}

		/// <summary>
		/// Screen x of the panel's left edge.
		/// </summary>
		public float X
		{
			get
			{
				int screenWidth = gameScreen.Game.GraphicsDevice.PresentationParameters.BackBufferWidth;
				// SmoothStep eases the slide at both ends. For example, with a 1280-wide back
				// buffer, Width 400 and TransitionAmount 0.5, SmoothStep gives 0.5 and the left
				// edge is at 1280 - 200 = 1080.
				return screenWidth - Width * MathHelper.SmoothStep(0, 1, TransitionAmount);
			}
		}

		/// <summary>
		/// Raised when the panel has finished sliding out after End.
		/// </summary>
		public event EventHandler Ended;

		public SideView(GameScreen gameScreen)
		{
			this.gameScreen = gameScreen;
		}

		public void LoadContent(ContentManager content)
		{
			GraphicsDevice device = gameScreen.Game.GraphicsDevice;

			TileBackground = content.Load<Texture2D>("textures/sideview_tile");
			CombatBackground = content.Load<Texture2D>("textures/sideview_combat");
			Border = content.Load<Texture2D>("textures/sideview_border");
			Background = TileBackground;

			// The side scene draws map tiles, whose structures use the stencil buffer.
			PresentationParameters pp = device.PresentationParameters;
			RenderTarget = new RenderTarget2D(device, pp.BackBufferWidth, pp.BackBufferHeight, false,
				SurfaceFormat.Color, DepthFormat.Depth24Stencil8);

			Camera = new Camera(MathHelper.PiOver4, pp.BackBufferWidth / (float)pp.BackBufferHeight, 10f, 1000f);
			ParticleEngine = new ParticleEngine(device);
		}

		public void UnloadContent()
		{
			// The null checks make a second call, or a call before LoadContent, do nothing.
			if (RenderTarget != null)
			{
				RenderTarget.Dispose();
				RenderTarget = null;
			}
			if (ParticleEngine != null)
			{
				ParticleEngine.Dispose();
				ParticleEngine = null;
			}
		}

		public void SetCamera(Vector3 position, Vector3 target, Vector3 up)
		{
			Camera.LookAt(position, target, up);
		}

		/// <summary>
		/// Slides the panel in (or keeps it open) and shows the scene of the given delegates;
		/// update may be null.
		/// </summary>
		public void Begin(Action<GameTime> update, Action<GameTime> draw)
		{
			// A pending slide-out is taken over: its owner still gets its Ended.
			if (isClosing)
			{
				isClosing = false;
				OnEnded();
			}

			updateDelegate = update;
			drawDelegate = draw;
			isOpen = true;
		}

		/// <summary>
		/// Slides the panel out; Ended is raised once it is hidden.
		/// </summary>
		public void End()
		{
			// If the panel is already hidden, the next Update still sees isClosing at 0 and raises
			// Ended then, not here.
			isOpen = false;
			isClosing = true;
		}

		public void Update(GameTime gameTime)
		{
			// This is the fraction of the full slide covered this frame. For example, at 60 fps it
			// is 0.0167 / 0.5 ≈ 0.033, so a full slide takes about 30 frames.
			float step = (float)(gameTime.ElapsedGameTime.TotalSeconds / TransitionDuration.TotalSeconds);
			float previous = TransitionAmount;

			TransitionAmount = MathHelper.Clamp(TransitionAmount + (isOpen ? step : -step), 0, 1);

			// The viewport is re-laid out only while the panel is moving, not every frame it rests
			// at 0 or 1.
			if (TransitionAmount != previous)
			{
				gameScreen.UpdateViewport();
			}

			// The delegates are cleared before Ended is raised. A handler that calls Begin from
			// inside Ended therefore keeps its new delegates.
			if (isClosing && TransitionAmount == 0)
			{
				isClosing = false;
				updateDelegate = null;
				drawDelegate = null;
				ParticleEngine.Emitters.Clear();
				OnEnded();
			}

			// Once fully hidden, neither the scene delegate nor the particles advance.
			if (IsVisible)
			{
				if (updateDelegate != null)
				{
					updateDelegate(gameTime);
				}
				ParticleEngine.Update(gameTime);
			}
		}

		/// <summary>
		/// Renders the panel's scene into RenderTarget; the panel's left edge is the target's x = 0.
		/// </summary>
		public void Draw(GameTime gameTime)
		{
			GraphicsDevice device = gameScreen.Game.GraphicsDevice;

			device.SetRenderTarget(RenderTarget);
			device.Clear(Color.Transparent);
			// Drawing is clipped to the panel's visible width. The Min keeps a Width larger than
			// the target inside it.
			device.Viewport = new Viewport(0, 0, Math.Min(Width, RenderTarget.Width), RenderTarget.Height);
			// The aspect follows the clipped viewport, so the scene is not stretched to the full
			// target width.
			Camera.AspectRatio = device.Viewport.AspectRatio;

			// These states are set on every draw so the panel's scene does not depend on whatever
			// state earlier drawing left on the device.
			device.BlendState = BlendState.Opaque;
			device.DepthStencilState = DepthStencilState.Default;
			device.RasterizerState = RasterizerState.CullCounterClockwise;
			device.SamplerStates[0] = SamplerState.LinearWrap;

			if (drawDelegate != null)
			{
				drawDelegate(gameTime);
			}

			ParticleEngine.Draw(Camera);

			// Rebinding the back buffer sends later drawing this frame to the screen, not to the
			// panel's target.
			device.SetRenderTarget(null);
		}

		// The panel's scene lives in its render target: nothing of it is drawn in the map's own passes.
		public void DrawOpaque3D(GameTime gameTime)
		{
		}

		public void DrawAlpha3D(GameTime gameTime)
		{
		}

		void OnEnded()
		{
			// A local copy keeps the null check and the call on the same handler list.
			EventHandler handler = Ended;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}
	}
}
