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
	/// A human player's movement: the roll (the HUD's die), then picking a reachable cell
	/// (the path is shown with arrows), then walking the path one logged step at a time.
	/// The player drives the state: SelectingDestination when it may move, Moving to take the
	/// next step (after each step the view waits in WaitingForMovement).
	/// </summary>
	internal class MovementView : View
	{
		GameScreen gameScreen;
		List<Location> path;
		int pathIndex;
		Timer selectPulseTimer;

		Action LogMovementDelegate;

		MovementViewState _state;
		public MovementViewState State
		{
			get
			{
				return _state;
			}

			set
			{
				// Assigning the current state does nothing; BeginState runs only on a change.
				if (_state == value)
				{
					return;
				}

				_state = value;

				BeginState(_state);
			}
		}

		/// <summary>
		/// True while the picked path still has steps to walk.
		/// </summary>
		public bool HasDestination
		{
			// Index 0 is the start cell. A 3-cell path gives two steps, with pathIndex going
			// 0→1→2. An empty path gives Count − 1 = −1, so false.
			get { return pathIndex < path.Count - 1; }
		}

		public override Vector2 PointOfInterest
		{
			get
			{
				// The first selectable location other than the player's own cell; enumeration
				// order decides which.
				foreach (Location location in Player.SelectableLocations)
				{
					if (location == Player.Token.Location)
					{
						continue;
					}

					Vector3 position = gameScreen.MainViewport.Project(
						MapRenderer.GetCellPosition(location),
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

		Player Player
		{
			get { return ZombiesGame.CurrentPlayer; }
		}

		bool IsMovementPhase
		{
			get { return Player.CurrentPhase == Phase.Movement; }
		}

		public MovementView(GameScreen gameScreen)
		{
			this.gameScreen = gameScreen;

			path = new List<Location>();

			selectPulseTimer = new Timer(TimeSpan.FromSeconds(1.0));
			selectPulseTimer.Repeats = true;

			LogMovementDelegate = LogMovement;
		}

		public override void Begin()
		{
			// The HUD reads the state when Began is raised.
			State = MovementViewState.RollingForMovement;
			path.Clear();
			pathIndex = 0;

			base.Begin();
		}

		public override void End()
		{
			path.Clear();
			pathIndex = 0;

			base.End();
		}

		public void StartMovingToDestination()
		{
			if (State == MovementViewState.SelectingDestination && HasDestination)
			{
				State = MovementViewState.Moving;
			}
		}

		public override bool HandleInput(Input input, GameTime gameTime)
		{
			// Taps count only while choosing, in the movement phase, and not at far zoom.
			if (State != MovementViewState.SelectingDestination || !IsMovementPhase ||
				GameScreen.IsFarZoom(gameScreen.CurrentZoomLevel))
			{
				return false;
			}

			foreach (GestureSample gesture in input[PlayerIndex.One].Gestures)
			{
				if (gesture.GestureType == GestureType.Tap)
				{
					Location? selection = GetSelectedLocation(gesture.Position);
					if (selection != null)
					{
						ZombiesGame.PlayCue(AudioManager.SoundCue.SelectCell, TimeSpan.Zero);

						// Fills `path` in place, so each new tap replaces the previous route.
						ZombiesGame.Map.GetCellPath(Player.Token.Location, selection.Value, Player.ReachableLocations, path);
						return true;
					}
				}
			}

			return false;
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			selectPulseTimer.Update(gameTime);

			// Take the next step; combat on the way suspends the movement phase.
			if (State == MovementViewState.Moving && IsMovementPhase && HasDestination)
			{
				// The state changes before the step so the next Update doesn't start another one.
				// Only setting Moving again continues the walk.
				State = MovementViewState.WaitingForMovement;
				pathIndex++;
				gameScreen.MapRenderer.GetProp(Player).AnimateMovement(path, pathIndex, LogMovementDelegate);
			}
		}

		public override void DrawAlpha3D(GameTime gameTime)
		{
			if (!IsMovementPhase || GameScreen.IsFarZoom(gameScreen.CurrentZoomLevel))
			{
				return;
			}

			if (State == MovementViewState.SelectingDestination)
			{
				// Sine ranges from −1 to 1, so alpha pulses between 0.2 and 0.5, once per second.
				float alpha = MathHelper.Lerp(0.35f, 0.5f, (float)Math.Sin(MathHelper.TwoPi * selectPulseTimer.Progress));

				foreach (Location location in Player.SelectableLocations)
				{
					gameScreen.MapRenderer.HighlightCellLocation(location, Color.White, alpha, false);
				}

				if (HasDestination)
				{
					gameScreen.MapRenderer.HighlightCellLocation(path[path.Count - 1], Color.Yellow, 0.5f, false);
				}
			}

			gameScreen.MapRenderer.HighlightPath(path, pathIndex);
		}

		void BeginState(MovementViewState state)
		{
			switch (state)
			{
			case MovementViewState.SelectingDestination:
				path.Clear();
				pathIndex = 0;
				gameScreen.FocusOnToken(Player.Token, ZoomMode.CellSelection);
				break;
			}
		}

		/// <summary>
		/// A step's animation has finished: log it; the game moves the token and lets the player move on.
		/// </summary>
		void LogMovement()
		{
			ZombiesGame.Log.Add(Player, new PlayerMovementEvent(Player, path[pathIndex], PlayerMovementReason.Self));

			// After the last step the prop is snapped onto the cell and idled. Clearing the path
			// makes HasDestination false.
			if (pathIndex == path.Count - 1)
			{
				HumanProp prop = gameScreen.MapRenderer.GetProp(Player);
				prop.Position = MapRenderer.GetCellPosition(path[pathIndex]);
				prop.Idle();

				path.Clear();
				pathIndex = 0;
			}
		}

		Location? GetSelectedLocation(Vector2 screenCoordinate)
		{
			Ray ray = gameScreen.GetRay(screenCoordinate);

			// If cell boxes overlap along the ray, the first in enumeration order wins.
			foreach (Location location in Player.SelectableLocations)
			{
				if (MapRenderer.GetCellBoundingBox(location).Intersects(ray) != null)
				{
					return location;
				}
			}

			return null;
		}
	}
}
