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
	/// The player begins it when its movement roll starts and calls Move whenever the game
	/// lets it move on; it ends itself when the game ends the movement.
	/// </summary>
	internal class MovementView : View
	{
		GameScreen gameScreen;
		List<Location> path;
		int pathIndex;
		Timer selectPulseTimer;

		EventHandler ZombiesGame_MovementEndedDelegate;
		Action LogMovementDelegate;

		public MovementViewState State { get; protected set; }

		/// <summary>
		/// True once a cell other than the player's own is picked and the player can set off.
		/// </summary>
		public bool HasDestination
		{
			get { return State == MovementViewState.SelectingDestination && path.Count > 1; }
		}

		public override Vector2 PointOfInterest
		{
			get
			{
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

			ZombiesGame_MovementEndedDelegate = ZombiesGame_MovementEnded;
			LogMovementDelegate = LogMovement;
		}

		public override void Begin()
		{
			// The HUD reads the state when Began is raised.
			State = MovementViewState.RollingForMovement;
			path.Clear();

			ZombiesGame.MovementEnded += ZombiesGame_MovementEndedDelegate;

			base.Begin();
		}

		public override void End()
		{
			ZombiesGame.MovementEnded -= ZombiesGame_MovementEndedDelegate;
			path.Clear();

			base.End();
		}

		/// <summary>
		/// Called by the player after its movement roll and after each step while movement remains:
		/// a path being walked goes on (from Update), otherwise the next destination is picked.
		/// </summary>
		public void Move()
		{
			if (State == MovementViewState.Moving)
			{
				return;
			}

			path.Clear();
			pathIndex = 0;
			Player.CalculateReachableLocations();
			State = MovementViewState.SelectingDestination;

			gameScreen.FocusOnToken(Player.Token, ZoomMode.CellSelection);
		}

		public void StartMovingToDestination()
		{
			if (!HasDestination)
			{
				return;
			}

			pathIndex = 0;
			State = MovementViewState.Moving;
		}

		public override bool HandleInput(Input input, GameTime gameTime)
		{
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

						path.Clear();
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

			// Walk on once the game has moved the token to the last logged step, while the
			// movement phase runs (combat on the way suspends it).
			if (State == MovementViewState.Moving && IsMovementPhase && Player.Token.Location == path[pathIndex])
			{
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
				float alpha = MathHelper.Lerp(0.35f, 0.5f, (float)Math.Sin(MathHelper.TwoPi * selectPulseTimer.Progress));

				foreach (Location location in Player.SelectableLocations)
				{
					gameScreen.MapRenderer.HighlightCellLocation(location, Color.White, alpha, false);
				}

				if (path.Count > 1)
				{
					gameScreen.MapRenderer.HighlightCellLocation(path[path.Count - 1], Color.Yellow, 0.5f, false);
				}
			}

			gameScreen.MapRenderer.HighlightPath(path, pathIndex);
		}

		void LogMovement()
		{
			ZombiesGame.Log.Add(Player, new PlayerMovementEvent(Player, path[pathIndex], PlayerMovementReason.Self));

			if (pathIndex == path.Count - 1)
			{
				HumanProp prop = gameScreen.MapRenderer.GetProp(Player);
				prop.Position = MapRenderer.GetCellPosition(path[pathIndex]);
				prop.Idle();

				// The game calls Move again if movement remains.
				path.Clear();
			}
			else
			{
				State = MovementViewState.Moving;
			}
		}

		Location? GetSelectedLocation(Vector2 screenCoordinate)
		{
			Ray ray = gameScreen.GetRay(screenCoordinate);

			foreach (Location location in Player.SelectableLocations)
			{
				if (MapRenderer.GetCellBoundingBox(location).Intersects(ray) != null)
				{
					return location;
				}
			}

			return null;
		}

		void ZombiesGame_MovementEnded(object sender, EventArgs e)
		{
			End();
		}
	}
}
