/*
 * Lets the player place a set number of zombies on highlighted cells, and records each placement
 * in the game log as a SpawnZombieEvent. Taps and Automate both go through SpawnZombie, which
 * removes the used cell from ValidLocations and lowers the count, so no cell is used twice. The
 * count the view acts on is capped by the cells left, so input, highlighting and automation stop
 * as soon as either the spawns or the cells run out. Begin aims the camera, and End clears
 * CameraTarget.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Rendering;

namespace Belvefen.Zombies.Views
{
	/// <summary>
	/// A human player places the zombies an event card spawns: tap highlighted cells
	/// (or let the HUD automate it), then the HUD's done button ends the view.
	/// The player sets ZombieSpawnsRemaining and ValidLocations before adding it.
	/// </summary>
	internal class SpawnZombiesView : View
	{
		GameScreen gameScreen;
		Timer selectPulseTimer;
		/// <summary>
		/// The raw count as the caller set it; the class reads it through ZombieSpawnsRemaining,
		/// which caps it.
		/// </summary>
		int zombieSpawnsRemaining;

		/// <summary>
		/// The tile to look at when the view begins (the building just picked); else the first valid cell.
		/// </summary>
		public MapTile CameraTarget { get; set; }

		public List<Location> ValidLocations { get; set; }

		public int ZombieSpawnsRemaining
		{
			// Capped by the cells left: 3 spawns with 2 valid cells reads 2, and after both cells
			// are used it reads 0 though the field still holds 1.
			get { return Math.Min(zombieSpawnsRemaining, ValidLocations.Count); }
			set { zombieSpawnsRemaining = value; }
		}

		public override Vector2 PointOfInterest
		{
			get
			{
				if (ValidLocations.Count > 0)
				{
					// Projects the first valid cell's world position into screen coordinates
					// through the active camera.
					Vector3 position = gameScreen.MainViewport.Project(
						MapRenderer.GetCellPosition(ValidLocations[0]),
						gameScreen.CameraManager.ActiveCamera.Projection,
						gameScreen.CameraManager.ActiveCamera.View,
						Matrix.Identity);

					return new Vector2 { X = position.X, Y = position.Y };
				}

				return base.PointOfInterest;
			}
		}

		ZombiesGame ZombiesGame
		{
			get { return ZombiesGame.ActiveGame; }
		}

		public SpawnZombiesView(GameScreen gameScreen)
		{
			this.gameScreen = gameScreen;

			ValidLocations = new List<Location>();

			selectPulseTimer = new Timer(TimeSpan.FromSeconds(1.0));
			selectPulseTimer.Repeats = true;
		}

		public override void Begin()
		{
			base.Begin();

			if (CameraTarget != null)
			{
				gameScreen.FocusOnTile(CameraTarget, ZoomLevel.CellSelectionMedium);
			}
			else if (ValidLocations.Count > 0)
			{
				gameScreen.FocusOnCell(ValidLocations[0], ZoomMode.CellSelection);
			}
		}

		public override void End()
		{
			// Cleared so that the next Begin falls back to the first valid cell unless a new
			// target is set.
			CameraTarget = null;

			base.End();
		}

		public override bool HandleInput(Input input, GameTime gameTime)
		{
			if (GameScreen.IsFarZoom(gameScreen.CurrentZoomLevel))
			{
				return false;
			}

			foreach (GestureSample gesture in input[PlayerIndex.One].Gestures)
			{
				// A tap after the last spawn falls through, and the input is left unhandled.
				if (gesture.GestureType == GestureType.Tap && ZombieSpawnsRemaining > 0)
				{
					Ray ray = gameScreen.GetRay(gesture.Position);

					// Testing by index lets SpawnZombie remove that same entry; the first cell
					// whose box the ray crosses wins.
					for (int i = 0; i < ValidLocations.Count; i++)
					{
						if (MapRenderer.GetCellBoundingBox(ValidLocations[i]).Intersects(ray) != null)
						{
							ZombiesGame.PlayCue(AudioManager.SoundCue.SelectCell, TimeSpan.Zero);
							SpawnZombie(i);
							return true;
						}
					}
				}
			}

			return false;
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			selectPulseTimer.Update(gameTime);
		}

		public override void DrawAlpha3D(GameTime gameTime)
		{
			if (ZombieSpawnsRemaining == 0 || GameScreen.IsFarZoom(gameScreen.CurrentZoomLevel))
			{
				return;
			}

			// Lerp does not clamp, so as sin runs from -1 to 1 the alpha swings between 0.2 and
			// 0.5, one cycle per second.
			float alpha = MathHelper.Lerp(0.35f, 0.5f, (float)Math.Sin(MathHelper.TwoPi * selectPulseTimer.Progress));

			foreach (Location location in ValidLocations)
			{
				gameScreen.MapRenderer.HighlightCellLocation(location, Color.Red, alpha, false);
			}
		}

		/// <summary>
		/// Spawns the remaining zombies on random valid cells.
		/// </summary>
		public void Automate()
		{
			// Ends because each spawn removes a cell and lowers the count; with no valid cells the
			// capped count is already 0, so Random.Next is never called with 0.
			while (ZombieSpawnsRemaining > 0)
			{
				SpawnZombie(ZombiesGame.Random.Next(ValidLocations.Count));
			}
		}

		void SpawnZombie(int index)
		{
			ZombiesGame.Log.Add(ZombiesGame.CurrentPlayer, new SpawnZombieEvent(ValidLocations[index]));
			ValidLocations.RemoveAt(index);
			zombieSpawnsRemaining--;
		}
	}
}
