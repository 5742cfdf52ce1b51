/*
 * View for choosing one tile out of ValidTiles by tapping it. Begin hides structures on valid
 * named-building tiles, tints valid tiles red and all other placed tiles dim, and switches to the
 * top-down zoom. A tap casts a ray from the screen point against each valid tile's floor box. On a
 * hit it focuses the camera there, sets the spawn view's camera target, ends the view and raises
 * BuildingSelectedEvent. ValidTiles must be set before Begin or input.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
#endregion

	using Belvefen.Zombies.Game;
namespace Belvefen.Zombies.Views
{
using Belvefen.Zombies.Rendering;
using Belvefen.Zombies.Framework;
	
	internal class PickBuildingView : Belvefen.Zombies.Game.View
	{
		static readonly Vector3 HighlightColor = Color.Red.ToVector3();
		GameScreen gameScreen;
		
		public List<MapTile> ValidTiles { get; set; }
		public BuildingSelectedEvent BuildingSelectedEvent { get; set; }

		private Belvefen.Zombies.Game.ZombiesGame ZombiesGame
		{
			get
			{
				return Belvefen.Zombies.Game.ZombiesGame.ActiveGame;
			}
		}
		
		public PickBuildingView(GameScreen gameScreen)
		{
			this.gameScreen = gameScreen;
		}
		
		public override void Begin()
		{
			base.Begin();
			
			DisableStructures();
			
			Belvefen.Zombies.Rendering.MapRenderer mapRenderer = XnaGame.MapRenderer;
			
			foreach (MapTile tile in ZombiesGame.Map.PlacedTiles)
			{
				if (!ValidTiles.Contains(tile))
				{
					mapRenderer.Tint(tile, MapTileProp.DimColor);
				}
				else
				{
					mapRenderer.Tint(tile, HighlightColor);
				}
			}
			
			gameScreen.SetZoom(ZoomLevel.TopDown);
		}
		
		public override void End()
		{
			foreach (MapTile tile in ZombiesGame.Map.PlacedTiles)
			{
				gameScreen.MapRenderer.ClearTint(tile);
				// Runs on every placed tile, including ones whose structures were never disabled.
				gameScreen.MapRenderer.EnableStructures(tile, DisableStructureReasons.PlacingTokens);
			}
			
			base.End();
		}
		
		public override bool HandleInput(Input input, GameTime gameTime)
		{
			foreach (var gesture in input[PlayerIndex.One].Gestures)
			{
				switch (gesture.GestureType)
				{					
				case GestureType.Tap:
					MapTile tile = GetSelectedTile(gesture.Position);
					
					if (tile == null)
					{
						// Only this gesture is skipped. The loop goes on to later gestures in the
						// same frame.
						continue;
					}
					
					gameScreen.FocusOnTile(tile);
					(ZombiesGame.CurrentPlayer as HumanPlayer).SpawnZombiesView.CameraTarget = tile;
					// Tints and structures are restored before the selection handler runs.
					End();
					// ray traced a hit thus notifying the human view that a building has been selected
					BuildingSelectedEvent.Invoke(tile);
					return true;
				}
			}
			
			return base.HandleInput(input, gameTime);
		}
		
		private void DisableStructures()
		{
			foreach (var tile in ValidTiles)
			{
				// Only named buildings have their structures hidden.
				if (!tile.TileData.IsNamedBuilding)
				{
					continue;
				}
				
				gameScreen.MapRenderer.DisableStructures(tile, DisableStructureReasons.PlacingTokens);
			}
		}
		
		private MapTile GetSelectedTile(Vector2 screenCoordinate)
		{
			Ray ray = gameScreen.GetRay(screenCoordinate);
			
			foreach (MapTile tile in ValidTiles)
			{
				// Tiles are tested in ValidTiles order, and the first box the ray hits wins,
				// whether or not it is nearest.
				BoundingBox bb = MapRenderer.GetTileFloorBoundingBox(tile.Location);
				
				if (bb.Intersects(ray).HasValue)
				{
					return tile;
				}
			}
			
			return null;
		}
	}
}
