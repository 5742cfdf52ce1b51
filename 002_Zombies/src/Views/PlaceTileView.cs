/*
 * Runs the tile-placing step of a turn. Begin sorts ValidLocations, which must already be
 * assigned, switches to the top-down zoom, centres on the valid spot nearest the current player's
 * token, and opens the side view, where a camera orbits the tile's 3D prop under its title. Human
 * taps on highlighted spots place, move or rotate a temporary tile, and computer turns go through
 * Automate. End commits the placement and logs a PlacedTileEvent, or, when there was no valid
 * spot, returns the camera to the player and logs a DiscardTileEvent once the side view has ended.
 */
namespace Belvefen.Zombies.Views {
	using System;
	using System.Collections.Generic;
	using Belvefen.Zombies.Framework;
	using Belvefen.Zombies.Game;
	using Belvefen.Zombies.Rendering;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Input.Touch;
	
	class PlaceTileView : View {
		public MapTile Tile { get; set; }
		
		public bool IsPlaced {
			get { return location != -1; }
		}
		
		/// <summary>
		/// Projects the first valid location to screen coordinates with the active camera. Because
		/// Begin sorts ValidLocations, this is the first entry in sort order. An empty list falls
		/// back to the base point.
		/// </summary>
		public override Vector2 PointOfInterest {
			get {
				if (ValidLocations.Count > 0) {
					var position = gameScreen.MainViewport.Project(MapRenderer.GetTilePosition(ValidLocations[0].TileLocation), gameScreen.CameraManager.ActiveCamera.Projection, gameScreen.CameraManager.ActiveCamera.View, Matrix.Identity);
					return new Vector2() { X = position.X, Y = position.Y };
				}
				return base.PointOfInterest;
			}
		}
		
		public MapTileProp SideViewTileProp { get; protected set; }
		public float CameraHeading { get; protected set; }
		public ZoomLevel InitialZoomLevel { get; protected set; }
		public List<ValidTileLocation> ValidLocations { get; set; }
		
		public const int TitleOffset = 360;
		const float RotationSpeed = 0.3f;
		const int SideViewWidth = 380;
		
		GameScreen gameScreen;
		
		/// <summary>
		/// Index into ValidLocations, or -1 from Begin until a spot is chosen; rotation is an index
		/// into that entry's Rotations, not a direction.
		/// </summary>
		int location;
		int rotation;
		
		string title;
		Vector2 titlePosition;
		
		enum RotateTipState {
			FadingIn,
			FadingOut,
			Off,
			On
		}
		
		/// <summary>
		/// The four timers loop the rotate hint through FadingIn 0.5 s, On 0.5 s, FadingOut 1 s and
		/// Off 2 s. Each callback sets the next state and resets the next timer, so one cycle lasts
		/// 4 s.
		/// </summary>
		RotateTipState rotateTipState;
		Timer fadeInTimer;
		Timer onTimer;
		Timer fadeOutTimer;
		Timer offTimer;
		bool drawDragHint;
		
		Action<GameTime> updateSideViewDelegate;
		Action<GameTime> drawSideViewDelegate;
		
		ZombiesGame ZombiesGame { get { return ZombiesGame.ActiveGame; } }
		SideView SideView { get { return gameScreen.SideView; } }
		
		public PlaceTileView(GameScreen gameScreen) {
			this.gameScreen = gameScreen;
			
			fadeInTimer = new Timer(TimeSpan.FromSeconds(0.5)) { Callback = () => {
				rotateTipState = RotateTipState.On;
				onTimer.Reset();
			} };
			
			onTimer = new Timer(TimeSpan.FromSeconds(0.5)) { Callback = () => {
				rotateTipState = RotateTipState.FadingOut;
				fadeOutTimer.Reset();
			} };
			
			fadeOutTimer = new Timer(TimeSpan.FromSeconds(1)) { Callback = () => {
				rotateTipState = RotateTipState.Off;
				offTimer.Reset();
			} };
			
			offTimer = new Timer(TimeSpan.FromSeconds(2)) { Callback = () => {
				rotateTipState = RotateTipState.FadingIn;
				fadeInTimer.Reset();
			} };
			
			updateSideViewDelegate = UpdateSideView;
			drawSideViewDelegate = DrawSideView;
		}
		
		public override void Begin() {
			base.Begin();
			
			// Restart the hint loop at FadingIn and pause the other three timers.
			rotateTipState = RotateTipState.FadingIn;
			fadeInTimer.Reset();
			onTimer.Paused = true;
			fadeOutTimer.Paused = true;
			offTimer.Paused = true;
			
			ValidLocations.Sort();
			location = -1;
			rotation = 0;
			CameraHeading = 0;
			// Saved before forcing TopDown, because the discard path in End returns to this zoom.
			InitialZoomLevel = gameScreen.CurrentZoomLevel;
			
			gameScreen.SetZoom(ZoomLevel.TopDown);
			
			if (ValidLocations.Count > 0) {
				gameScreen.FocusOnTile(ValidLocations[FindClosestLocation()].TileLocation);
			}
			
			var cameraSetting = gameScreen.CameraSettings[(int)ZoomLevel.TileSideView];
			
			SideView.Background = SideView.TileBackground;
			SideView.Width = SideViewWidth;
			SideView.SetCamera(cameraSetting.Offset, Vector3.Zero, cameraSetting.Up);
			SideView.Begin(updateSideViewDelegate, drawSideViewDelegate);
			SideViewTileProp = XnaGame.MapRenderer.CreateTileProp(Tile, true, SideView.ParticleEngine);
			title = XnaGame.Text[Tile.Name].ToUpper();
			Vector2 titleSize = gameScreen.FontLarge.MeasureString(title);
			// 190 is half of SideViewWidth (380). The title is centred on that line, shifted by a
			// quarter of the border width.
			titlePosition = new Vector2(190 + SideView.Border.Width / 4 - titleSize.X / 2, TitleOffset);
			
			drawDragHint = true;
		}
		
		public override void End() {
			// The structures that PlaceTile or Automate hid under the Override reason are shown
			// again, the temporary tile is removed, and the placement is logged.
			if (ValidLocations.Count > 0) {
				XnaGame.MapRenderer.EnableStructures(Tile, DisableStructureReasons.Override);
				ZombiesGame.Map.RemoveTemporaryTile(Tile, false);
				
				ZombiesGame.Log.Add(ZombiesGame.CurrentPlayer, new PlacedTileEvent(Tile));
			}
			else {
				gameScreen.PoiEnabled = true;
				gameScreen.FocusOnToken(ZombiesGame.CurrentPlayer.Token, InitialZoomLevel);
				// Subscribe before ending so the discard is logged when the side view raises
				// Ended. The handler unsubscribes itself, so it logs once.
				SideView.Ended += SideView_Ended_Discard;
				SideView.End();
			}
			
			base.End();
		}
		
		public override bool HandleInput(Framework.Input input, GameTime gameTime) {
			// Input is swallowed while a non-human player takes its turn.
			if (!(ZombiesGame.CurrentPlayer is HumanPlayer)) {
				return true;
			}
			
			foreach (var gesture in input[Microsoft.Xna.Framework.PlayerIndex.One].Gestures) {
				if (gesture.GestureType == GestureType.Tap) {
					var selection = GetSelectedLocation(gesture.Position);
					if (selection != null) {
						// The first tap places the tile facing north. A tap on another spot moves
						// the tile there with rotation reset to the first facing, and a tap on the
						// current spot cycles its facing. The rotate sound plays only when there
						// is more than one facing to cycle.
						if (!IsPlaced) {
							PlaceTile(selection.TileLocation, CardinalDirection.North);
						}
						else if (selection != ValidLocations[location]) {
							location = ValidLocations.IndexOf(selection);
							rotation = 0;
							UpdateTile();
							ZombiesGame.PlaySoundEvent("place_tile");
						}
						else {
							RotateTile();
							if (ValidLocations[location].Rotations.Count > 1) {
								ZombiesGame.PlaySoundEvent("rotate_tile");
							}
						}
						return true;
					}
				}
			}
			
			var touches = input[Microsoft.Xna.Framework.PlayerIndex.One].CurrentTouchState;
			// A single-finger drag hides the drag hint for the rest of this placement, and Begin
			// turns it back on.
			if (touches.Count == 1) {
				if (touches[0].State == TouchLocationState.Moved) {
					drawDragHint = false;
				}
			}
			
			return base.HandleInput(input, gameTime);
		}
		
		public override void Update(GameTime gameTime) {
			base.Update(gameTime);
			
			fadeInTimer.Update(gameTime);
			onTimer.Update(gameTime);
			fadeOutTimer.Update(gameTime);
			offTimer.Update(gameTime);
			
			// At 0.3 radians per second the side-view camera completes an orbit in about 21 s (2π
			// / 0.3). The stored offset is scaled by 1.5 to hold the camera farther out.
			CameraHeading += (float)(RotationSpeed * gameTime.ElapsedGameTime.TotalSeconds);
			var cameraSetting = gameScreen.CameraSettings[(int)ZoomLevel.TileSideView];
			var cameraRotation = Microsoft.Xna.Framework.Matrix.CreateRotationY(CameraHeading);
			var cameraOffset = Vector3.Transform(cameraSetting.Offset, cameraRotation);
			var cameraUp = Vector3.Transform(cameraSetting.Up, cameraRotation);
			SideView.SetCamera(cameraOffset * 1.5f, Vector3.Zero, cameraUp);
		}
		
		public override void DrawAlpha3D(GameTime gameTime) {
			base.DrawAlpha3D(gameTime);
			
			// The loop variable shadows the field, hence this.location. Every valid spot except
			// the chosen one is highlighted.
			foreach (var location in ValidLocations) {
				if (!IsPlaced || location != ValidLocations[this.location]) {
					gameScreen.MapRenderer.HighlightTileLocation(location.TileLocation, Color.Gray, Color.White);
				}
			}
		}
		
		public override void Draw2D(GameTime gameTime) {
			base.Draw2D(gameTime);
			
			if (ZombiesGame.CurrentPlayer is ComputerPlayer) {
				return;
			}
			
			if (drawDragHint) {
				string hintText = XnaGame.Text["hint"], dragText = XnaGame.Text["hint-drag"];
				var hintSize = gameScreen.Font.MeasureString(hintText);
				var dragSize = gameScreen.Font.MeasureString(dragText);
				// The hint texts are centred on x = 93, so a 60-pixel-wide string starts at x =
				// 63.
				gameScreen.SpriteBatch.DrawStrokedString(gameScreen.Font, hintText, new Vector2(93 - (int)(hintSize.X / 2), 126), Color.White, Color.Black, 2);
				gameScreen.SpriteBatch.Draw(gameScreen.HintDrag, new Vector2(32, 138), Color.White);
				gameScreen.SpriteBatch.DrawStrokedString(gameScreen.Font, dragText, new Vector2(93 - (int)(dragSize.X / 2), 170), Color.Gray, Color.Black, 2);
			}
			
			// The rotate hint sits over the placed tile only when it has more than one facing. Its
			// opacity follows the timer loop, rising 0→1 while fading in and falling 1→0 while
			// fading out.
			if (IsPlaced && ValidLocations[location].Rotations.Count > 1) {
				var position = gameScreen.MainViewport.Project(MapRenderer.GetTilePosition(Tile.Location), gameScreen.CameraManager.ActiveCamera.Projection, gameScreen.CameraManager.ActiveCamera.View, Matrix.Identity);
				float opacity = 0;
				switch (rotateTipState) {
					case RotateTipState.FadingIn:
						opacity = fadeInTimer.Progress;
						break;
					case RotateTipState.FadingOut:
						opacity = 1 - fadeOutTimer.Progress;
						break;
					case RotateTipState.On:
						opacity = 1;
						break;
					case RotateTipState.Off:
						opacity = 0;
						break;
				}
				gameScreen.SpriteBatch.Draw(gameScreen.HintRotate, new Vector2(position.X - gameScreen.HintRotate.Width / 2, position.Y - gameScreen.HintRotate.Height / 2), Color.White * opacity);
			}
		}
		
		/// <summary>
		/// Wraps backward: with 3 locations, index 0, or -1 when unplaced, goes to 2. The rotation
		/// starts at the last facing in the list.
		/// </summary>
		public void PreviousLocation() {
			if (location > 0) location--;
			else location = ValidLocations.Count - 1;
			rotation = ValidLocations[location].Rotations.Count - 1;
			UpdateTile();
		}
		
		/// <summary>
		/// Wraps from the last index to 0, and goes from -1 to 0, with the rotation reset to the
		/// first facing.
		/// </summary>
		public void NextLocation() {
			if (location < ValidLocations.Count - 1) location++;
			else location = 0;
			rotation = 0;
			UpdateTile();
		}
		
		public void RotateTile() {
			// With 4 facings, index 3 goes to 0, and with a single facing the index stays 0. Only
			// Facing changes, and the camera is not refocused.
			rotation = (rotation + 1) % ValidLocations[location].Rotations.Count;
			Tile.Facing = ValidLocations[location].Rotations[rotation];
		}
		
		public void PlaceTile(Location tileLocation, CardinalDirection facing) {
			// If no entry matches tileLocation, or facing is not among its Rotations, location or
			// rotation keep their previous values.
			for (int i = 0; i < ValidLocations.Count; ++i) {
				var loc = ValidLocations[i];
				if (loc.TileLocation == tileLocation) {
					location = i;
					for (int j = 0; j < loc.Rotations.Count; ++j) {
						if (loc.Rotations[j] == facing) {
							rotation = j;
							break;
						}
					}
					break;
				}
			}
			
			ZombiesGame.Map.PlaceTemporaryTile(Tile, ValidLocations[location].TileLocation, ValidLocations[location].Rotations[rotation], false);
			// This is the Override reason that End re-enables.
			XnaGame.MapRenderer.DisableStructures(Tile, DisableStructureReasons.Override);
			UpdateTile();
			ZombiesGame.PlaySoundEvent("place_tile");
		}
		
		public void Automate() {
			// Picks the spot nearest the player and a random facing, then ends the view at once.
			location = FindClosestLocation();
			rotation = ZombiesGame.Random.Next(0, ValidLocations[location].Rotations.Count);
			ZombiesGame.Map.PlaceTemporaryTile(Tile, ValidLocations[location].TileLocation, ValidLocations[location].Rotations[rotation], false);
			XnaGame.MapRenderer.DisableStructures(Tile, DisableStructureReasons.Override);
			UpdateTile();
			ZombiesGame.PlaySoundEvent("place_tile");
			End();
		}
		
		void UpdateTile() {
			var tileLocation = ValidLocations[location];
			Tile.Location = tileLocation.TileLocation;
			Tile.Facing = tileLocation.Rotations[rotation];
			// Copies the chosen entry and facing onto Tile and recentres the camera on it.
			gameScreen.FocusOnTile(Tile);
		}
		
		void UpdateSideView(GameTime gameTime) {
			SideViewTileProp.Update(gameTime);
		}
		
		void DrawSideView(GameTime gameTime) {
			float fogStart = MapRenderer.GetFogStart(SideView.Camera);
			
			// The prop stays at the origin with heading 0, and the turning comes from the camera
			// orbit set in Update.
			SideViewTileProp.Position = Vector3.Zero;
			SideViewTileProp.Heading = 0;
			SideViewTileProp.SetFog(MapRenderer.FogColor, fogStart, fogStart + MapRenderer.FogRange);
			SideViewTileProp.Draw(SideView.Camera);
			
			gameScreen.SpriteBatch.Begin();
			gameScreen.SpriteBatch.DrawStrokedString(gameScreen.FontLarge, title, titlePosition, Color.White, Color.Black, 1);
			gameScreen.SpriteBatch.End();
		}
		
		int FindClosestLocation() {
			var playerLocation = ZombiesGame.CurrentPlayer.Token.Tile.Location;
			int closestIndex = 0;
			int closestDistance = int.MaxValue;
			for (int i = 0; i < ValidLocations.Count; i++) {
				var location = ValidLocations[i];
				int distance = Location.Distance(location.TileLocation, playerLocation);
				// Strict < keeps the first of equally near spots, so ties go to the earlier entry
				// in sort order. An empty list yields 0.
				if (distance < closestDistance) {
					closestDistance = distance;
					closestIndex = i;
				}
			}
			return closestIndex;
		}
		
		ValidTileLocation GetSelectedLocation(Vector2 screenCoordinate) {
			var ray = gameScreen.GetRay(screenCoordinate);
			// Returns the first box the ray hits in list order, not the nearest hit along the ray.
			foreach (var vloc in ValidLocations) {
				BoundingBox boundingBox = MapRenderer.GetTileFloorBoundingBox(vloc.TileLocation);
				if (boundingBox.Intersects(ray) != null) {
					return vloc;
				}
			}
			return null;
		}
		
		void SideView_Ended_Discard(object sender, EventArgs e) {
			SideView.Ended -= SideView_Ended_Discard;
			ZombiesGame.Log.Add(ZombiesGame.CurrentPlayer, new DiscardTileEvent());
		}
	}
}
