using System;
using Belvefen.Zombies.Framework;
using Microsoft.Xna.Framework;

namespace Belvefen.Zombies.Game
{
	/// <summary>
	/// A mode of interaction with the game screen (placing a tile, moving, combat...).
	/// GameScreen hands input, updates and draws to the top active view.
	/// </summary>
	internal abstract class View
	{
		/// <summary>
		/// Set by Begin and End; subclasses may also set it.
		/// </summary>
		public bool IsActive { get; protected set; }

		/// <summary>
		/// The screen position the tutorial finger points at while this view is active.
		/// </summary>
		public virtual Vector2 PointOfInterest
		{
			get { return Vector2.Zero; }
		}

		public event EventHandler Began;
		public event EventHandler Ended;

		public virtual void Begin()
		{
			// Set before Began fires, so handlers see the view as active.
			IsActive = true;

			// Copied to a local so a handler unsubscribing between the check and the call cannot
			// leave it null.
			EventHandler handler = Began;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		public virtual void End()
		{
			// Ending twice (e.g. several end requests from the same slide-out) raises Ended once.
			if (!IsActive)
			{
				return;
			}

			// Cleared before Ended fires, so a handler that calls End again stops at the guard.
			IsActive = false;

			EventHandler handler = Ended;
			if (handler != null)
			{
				handler(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Called when another view is added on top of this one.
		/// </summary>
		public virtual void Suspend()
		{
		}

		/// <summary>
		/// Called when this view is on top again.
		/// </summary>
		public virtual void Resume()
		{
		}

		/// <summary>
		/// Returns true if the view consumed the input; false lets the screen handle it (camera, markers).
		/// </summary>
		public virtual bool HandleInput(Input input, GameTime gameTime)
		{
			// By default the screen's own camera and marker handling gets the input.
			return false;
		}

		public virtual void Update(GameTime gameTime)
		{
		}

		public virtual void DrawOpaque3D(GameTime gameTime)
		{
		}

		public virtual void DrawAlpha3D(GameTime gameTime)
		{
		}

		public virtual void Draw2D(GameTime gameTime)
		{
		}
	}
}
