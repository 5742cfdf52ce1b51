/*
 * Holds the board: placed tiles kept sorted by Location for binary search, temporary tiles
 * searched linearly, and AllTiles covering both. Cell coordinates are global, three per tile axis,
 * and are converted to a tile plus a local 0..2 index before any cell is read. Movement reach
 * comes from a depth-first walk over cells, path lengths come from the cell and tile path finders,
 * and tile placement is checked by matching road cells along shared edges for each facing. Changes
 * are announced through the tile and token events.
 */
using System.IO;
using System.Xml;
using System.Collections.Generic;
using Belvefen.Zombies.Game.Events;
using Belvefen.Zombies.Game.PathFinding;
using Microsoft.Xna.Framework;
namespace Belvefen.Zombies.Game
{
	internal class Map
	{
		/// <summary>
		/// Kept sorted by Location through Insert, and GetTile's binary search relies on that
		/// order, so tiles should enter only through PlaceTile.
		/// </summary>
		public readonly List<MapTile> PlacedTiles;
		public readonly List<MapTile> TemporaryTiles;
		/// <summary>
		/// Placed and temporary tiles together, used by name lookup and by GetValidTileLocations.
		/// </summary>
		public readonly List<MapTile> AllTiles;
		
		private CellPathFinder cellPathFinder;
		private TilePathFinder tilePathFinder;
		
		/// <summary>
		/// Measured in tile coordinates over placed tiles only; e.g. tiles at columns -1 and 2 give
		/// X = -1 and Width = 2 - (-1) + 1 = 4. Empty when nothing is placed.
		/// </summary>
		public Rectangle Bounds
		{
			get
			{
				if (PlacedTiles.Count == 0) { return Rectangle.Empty; }
				
				int left = int.MaxValue;
				int right = int.MinValue;
				int top = int.MaxValue;
				int bottom = int.MinValue;
				
				foreach (MapTile tile in PlacedTiles)
				{
					left = System.Math.Min(left, tile.Location.Column);
					right = System.Math.Max(right, tile.Location.Column);
					top = System.Math.Min(top, tile.Location.Row);
					bottom = System.Math.Max(bottom, tile.Location.Row);
				}
				return new Rectangle { X = left, Y = top, Width = right - left + 1, Height = bottom - top + 1 };
			}
		}
		
		public Location LocationOfInterest { get; set; }
		
		public event TileEventHandler TilePlaced;
		public event TileEventHandler TemporaryTilePlaced;
		public event TileEventHandler TemporaryTileRemoved;
		public event TokenEventHandler TokenPlaced;
		public event TokenEventHandler TokenRemoved;
		
		
		public Map()
		{
			this.PlacedTiles = new List<MapTile>(30);
			this.TemporaryTiles = new List<MapTile>();
			this.AllTiles = new List<MapTile>();
			this.cellPathFinder = new CellPathFinder(this);
			this.tilePathFinder = new TilePathFinder(this);
		}
		
		public void Save()
		{
		}
		
		/// <summary>
		/// Each Tile element's name, row, col and facing attributes become a new tile from the
		/// tileset placed through PlaceTile; facing is parsed case-insensitively, and int.Parse
		/// throws on a malformed number.
		/// </summary>
		public void Load(Stream stream, TileSet tileset)
		{
			using (XmlReader reader = XmlReader.Create(stream))
			{
				while(reader.Read())
				{
					if (reader.IsStartElement() == false) { continue; }
					
					switch(reader.Name)
					{
					case "Tile":
						string name = reader["name"];
						string row = reader["row"];
						string col = reader["col"];
						string facing = reader["facing"];
						
						TileData data = tileset.Tiles[name];
						Location loc = new Location(int.Parse(row), int.Parse(col));
						CardinalDirection dir = (CardinalDirection)System.Enum.Parse(typeof(CardinalDirection), facing, true);
						
						PlaceTile(new MapTile(data), loc, dir);
						break;
					}
				}
			}
		}
		
		/// <summary>
		/// Inserts at the sorted position and adds to AllTiles. If a game is running and the tile
		/// is new, it is queued on every human player's NewTiles before TilePlaced is raised.
		/// </summary>
		public void PlaceTile(MapTile tile, Location location, CardinalDirection facing)
		{
			tile.Location = location;
			tile.Facing = facing;
			
			this.Insert(this.PlacedTiles, tile);
			this.AllTiles.Add(tile);
			
			if (ZombiesGame.ActiveGame != null && tile.IsNew)
			{
				foreach (Player player in ZombiesGame.ActiveGame.Players)
				{
					if (player is HumanPlayer)
					{
						player.NewTiles.Add(tile);
					}
				}
			}
			
			OnTilePlaced(new TileEventArgs(tile));
		}
		
		/// <summary>
		/// Temporary tiles go only to TemporaryTiles and AllTiles, never the sorted list; silent
		/// suppresses the event.
		/// </summary>
		public void PlaceTemporaryTile(MapTile tile, Location location, CardinalDirection facing, bool silent)
		{
			tile.Location = location;
			tile.Facing = facing;
			this.TemporaryTiles.Add(tile);
			this.AllTiles.Add(tile);
			
			if (silent == false) { OnTemporaryTilePlaced(new TileEventArgs(tile)); }
		}
		
		public void RemoveTemporaryTile(MapTile tile, bool silent)
		{
			this.TemporaryTiles.Remove(tile);
			this.AllTiles.Remove(tile);
			
			if (silent == false) { OnTemporaryTileRemoved(new TileEventArgs(tile)); }
		}
		
		/// <summary>
		/// Only sets the token's location and raises TokenPlaced; this method adds nothing to any
		/// cell's Tokens itself.
		/// </summary>
		public void PlaceToken(Token token, Location location)
		{
			token.Location = location;
			OnTokenPlaced(new TokenEventArgs(token));
		}
		
		/// <summary>
		/// The cell is found from the token's current location, so this must run before that
		/// location changes.
		/// </summary>
		public void RemoveToken(Token token)
		{
			Cell cell = this.GetCell(token.Location);
			cell.Tokens.Remove(token);
			
			OnTokenRemoved(new TokenEventArgs(token));
		}
		
		public MapTile GetTile(string name)
		{
			// Returns the first match in AllTiles insertion order, compared with ordinal string
			// equality.
			foreach (MapTile tile in this.AllTiles)
			{
				if (tile.Name.Equals(name)) { return tile; }
			}
			
			return null;
		}
		
		/// <summary>
		/// Binary search over the sorted PlacedTiles first, then a linear scan of TemporaryTiles;
		/// null when neither holds the location.
		/// </summary>
		public MapTile GetTile(Location tileLocation)
		{
			int min = 0;
			int max = this.PlacedTiles.Count;
			int i = (max + min) / 2;
			MapTile tile;
			
			while (min < max)
			{
				tile = PlacedTiles[i];
				int compare = tileLocation.CompareTo(tile.Location);
				
				if (compare < 0) { max = i; }
				else if (compare > 0) { min = i + 1; }
				else
				{ 
					return tile;
				}
				
				i = (max + min) / 2;
			}
			
	
			foreach (MapTile temporaryTile in this.TemporaryTiles)
			{
				if (temporaryTile.Location.Equals(tileLocation)) { return temporaryTile; }
			}
			
			
			return null;
		}
		
		/// <summary>
		/// Converts a global cell location to local indices; e.g. global row 2 lies in tile row 1,
		/// giving 2 - 3 + 1 = 0, the tile's top row. Null when no tile covers the cell.
		/// </summary>
		public Cell GetCell(Location cellLocation)
		{	
			MapTile tile = GetTileFromCellLocation(cellLocation);
			if (tile == null) { return null; }
			
			var row = cellLocation.Row - (tile.Location.Row * 3) + 1;
			var col = cellLocation.Column - (tile.Location.Column * 3) + 1;
			
			return tile.Cells[row][col];
		}
		
		/// <summary>
		/// Shifts each coordinate one step away from zero, then divides by 3 truncating toward
		/// zero, undoing Cell.Location's -1..+1 offset: row 1 gives 2/3 = 0, row 2 gives 3/3 = 1,
		/// row -1 gives -2/3 = 0, row -2 gives -3/3 = -1.
		/// </summary>
		public MapTile GetTileFromCellLocation(Location cellLocation)
		{
	
			if (cellLocation.Row < 0) { cellLocation.Row = cellLocation.Row - 1; }
			else { cellLocation.Row = cellLocation.Row + 1; }
			
			if (cellLocation.Column < 0) { cellLocation.Column = cellLocation.Column - 1; }
			else { cellLocation.Column = cellLocation.Column + 1; }
			
			return 	this.GetTile(new Location
			             {
			             	Row = (int)(cellLocation.Row / 3f),
			             	Column = (int)(cellLocation.Column / 3f)
			             });
		}
		
		/// <summary>
		/// Checks the four neighbours of every tile, temporary ones included; AddValidLocations
		/// skips occupied spots and spots already listed.
		/// </summary>
		public List<ValidTileLocation> GetValidTileLocations(MapTile tile)
		{
			var locations = new List<ValidTileLocation>();
			
			foreach (MapTile placed in AllTiles)
			{
				AddValidLocations(placed.Location.North, tile, locations);
				AddValidLocations(placed.Location.East, tile, locations);
				AddValidLocations(placed.Location.West, tile, locations);
				AddValidLocations(placed.Location.South, tile, locations);
			}
			
			return locations;
		}
		
		public List<Location> GetReachableCells(MovementRules movementRules, Location startingLocation, int movement)
		{
			var results = new List<Location>();
			GetReachableCells(movementRules, startingLocation, movement, results);
			return results;
		}
		
		/// <summary>
		/// During the search Score holds the movement still left. The final loop turns it into
		/// movement spent, so the start scores 0, and with movement 3 a neighbour left with 2
		/// scores 1. The start cell's walls decide which first steps are tried.
		/// </summary>
		public void GetReachableCells(MovementRules movementRules, Location startingLocation, int movement, List<Location> list)
		{
			startingLocation.Score = movement;
			list.Add(startingLocation);
			
			Cell cell = this.GetCell(startingLocation);
			foreach (CardinalDirection direction in ZombiesGame.AllCardinalDirections)
			{
				if (cell.HasWall(direction)) { continue; }
				
				this.Move(movementRules, startingLocation, direction, movement, list);
			}
			
			for(int i = 0; i < list.Count; i++)
			{
				Location location = list[i];
				location.Score = movement - location.Score;
				list[i] = location;
			}
		}
		
		public void GetCellPath(Location start, Location end, List<Location> reachableLocations, List<Location> path)
		{
			this.cellPathFinder.FindPath(start, end, reachableLocations, path);
		}
		
		public int GetCellPathLength(Location start, Location end)
		{
			return this.cellPathFinder.FindPath(start, end, null);
		}
		
		public void GetTilePath(Location start, Location end, List<Location> path)
		{
			path.Clear();
			this.tilePathFinder.FindPath(start, end, path);
		}
		
		public int GetTilePathLength(Location start, Location end)
		{
			return this.tilePathFinder.FindPath(start, end, null);
		}
		
		/// <summary>
		/// With a tile path of two or more tiles, the length is three cells for each tile strictly
		/// between the ends, plus each end cell's stored distance to the exit toward its
		/// neighbouring tile; e.g. four tiles with exit distances 1 and 2 give 2*3 + 1 + 2 = 9.
		/// Otherwise, as when both cells share a tile, a full cell path search is used.
		/// </summary>
		public int GetShortestPath(Location start, Location end)
		{
			MapTile startTile = this.GetTileFromCellLocation(start);
			MapTile endTile = this.GetTileFromCellLocation(end);
			
			// temp_tile_path is a static scratch list shared by all maps; it is cleared on both
			// exits so the next call starts empty.
			this.GetTilePath(startTile.Location, endTile.Location, temp_tile_path);
			if (temp_tile_path.Count >= 2)
			{
				int length = (temp_tile_path.Count - 2) * 3;
				
				length += this.GetPathOffTile(start, startTile, Location.Direction(temp_tile_path[0], temp_tile_path[1]));
				length += this.GetPathOffTile(end, endTile, Location.Direction(temp_tile_path[temp_tile_path.Count-1], temp_tile_path[temp_tile_path.Count-2]));
				
				temp_tile_path.Clear();
				return length;
			}
			
			temp_tile_path.Clear();
			return this.GetCellPathLength(start, end);
		}
		
		/// <summary>
		/// Exit distances are stored in the tile's unrotated frame, so the world direction is
		/// mapped through the facing the same way as Cell.HasWall; -1 when nothing matches.
		/// </summary>
		private int GetPathOffTile(Location start, MapTile tile, CardinalDirection direction)
		{
			CellData data = this.GetCell(start).CellData;
			
			switch (tile.Facing)
			{
			case CardinalDirection.North: switch (direction)
				{
				case CardinalDirection.North: return data.DistanceToNorthExit;
				case CardinalDirection.East: return data.DistanceToEastExit;
				case CardinalDirection.West: return data.DistanceToWestExit;
				case CardinalDirection.South: return data.DistanceToSouthExit;
				}
				break;
			case CardinalDirection.East: switch (direction)
				{
				case CardinalDirection.North: return data.DistanceToWestExit;
				case CardinalDirection.East: return data.DistanceToNorthExit;
				case CardinalDirection.West: return data.DistanceToSouthExit;
				case CardinalDirection.South: return data.DistanceToEastExit;
				}
				break;
			case CardinalDirection.West: switch (direction)
				{
				case CardinalDirection.North: return data.DistanceToEastExit;
				case CardinalDirection.East: return data.DistanceToSouthExit;
				case CardinalDirection.West: return data.DistanceToNorthExit;
				case CardinalDirection.South: return data.DistanceToWestExit;
				}
				break;
			case CardinalDirection.South: switch (direction)
				{
				case CardinalDirection.North: return data.DistanceToSouthExit;
				case CardinalDirection.East: return data.DistanceToWestExit;
				case CardinalDirection.West: return data.DistanceToEastExit;
				case CardinalDirection.South: return data.DistanceToNorthExit;
				}
				break;
			}
			
			return -1;
		}
		
		
		
		/// <summary>
		/// Scratch buffer for AddValidLocations, with four slots, one for each possible facing.
		/// </summary>
		private CardinalDirection[] validRotations = new CardinalDirection[4];
		
		
		protected virtual void OnTilePlaced(TileEventArgs e)
		{
			if (TilePlaced != null)
			{
				TilePlaced(this, e);
			}
		}
		
		protected virtual void OnTemporaryTilePlaced(TileEventArgs e)
		{
			if (TemporaryTilePlaced != null)
			{
				TemporaryTilePlaced(this, e);
			}
		}
		
		protected virtual void OnTemporaryTileRemoved(TileEventArgs e)
		{
			if (TemporaryTileRemoved != null)
			{
				TemporaryTileRemoved(this, e);
			}
		}
		
		protected virtual void OnTokenPlaced(TokenEventArgs e)
		{
			if (TokenPlaced != null)
			{
				TokenPlaced(this, e);
			}
		}
		
		protected virtual void OnTokenRemoved(TokenEventArgs e)
		{
			if (TokenRemoved != null)
			{
				TokenRemoved(this, e);
			}
		}
		
		
		
		/// <summary>
		/// Tries each facing by setting newTile.Facing, which is left at the last facing tried. A
		/// facing is valid when, against every existing neighbour, the three cells along the shared
		/// edge agree pairwise on being road, and at least one road pair connects across some edge.
		/// A spot with no valid facing is not added.
		/// </summary>
		private void AddValidLocations(Location location, MapTile newTile, List<ValidTileLocation> validTileLocations)
		{
			if (this.GetTile(location) != null) { return; }
			
			foreach (ValidTileLocation valid in validTileLocations)
			{
				if (valid.TileLocation.Equals(location)) { return; }
			}
				
			bool isValidRotation;
			bool atLeastOneMatch;
			MapTile tile;
			
			int validCount = 0;
			
			foreach (CardinalDirection dir in ZombiesGame.AllCardinalDirections)
			{
				newTile.Facing = dir;
				isValidRotation = true;
				atLeastOneMatch = false;
				
				foreach (CardinalDirection dir2 in ZombiesGame.AllCardinalDirections)
				{
					tile = this.GetTile(location.GetAdjacent(dir2));
					if (tile == null) { continue; }
					
					// r walks along the shared edge, and dir2 picks which row or column of each
					// tile faces the other, with North as the default case.
					for (int r = 0; r < 3; r++)
					{
						Cell cell, cell2;
						
						switch (dir2)
						{
						case CardinalDirection.South: 
							cell = newTile.Cells[2][r];
							cell2 = tile.Cells[0][r];
							break;
						case CardinalDirection.East: 
							cell = newTile.Cells[r][2];
							cell2 = tile.Cells[r][0];
							break;
						case CardinalDirection.West: 
							cell = newTile.Cells[r][0];
							cell2 = tile.Cells[r][2];
							break;
						default:
							cell = newTile.Cells[0][r];
							cell2 = tile.Cells[2][r];
							break;
						}
						
						atLeastOneMatch |= cell.IsRoad && cell2.IsRoad;
						
						if (cell.IsRoad != cell2.IsRoad) 
						{ 
							isValidRotation = false;
							break; 
						}					
					}
					
					if (isValidRotation == false) 
					{
						break; 
					}
				}
				
				if (isValidRotation)
				{
					if (atLeastOneMatch)
					{
						this.validRotations[validCount++] = dir;
					}
				}
			}			
			
			if (validCount > 0)
			{
				var validTile = new ValidTileLocation(location);
				for (int i = 0; i < validCount; i++)
				{
					validTile.Rotations.Add(this.validRotations[i]);
				}
				
				validTileLocations.Add(validTile);
			}
		}
		
		/// <summary>
		/// Stops at missing or unwalkable cells and, under zombie rules, at cells holding a living
		/// zombie. A cell reached again with more movement left has its entry replaced by the
		/// better score. The walk never turns straight back, checks only the current cell's walls
		/// before each further step, and goes on from every reached cell until movement reaches
		/// zero.
		/// </summary>
		private void Move(MovementRules movementRules, Location startingLocation, CardinalDirection initialDirection, int movementRemaining, List<Location> reachableLocations)
		{    
			Location location = startingLocation.GetAdjacent(initialDirection);
			
			Cell cell = this.GetCell(location);
			if (cell == null || cell.IsWalkable == false) { return; }
			if (movementRules == MovementRules.Zombie && cell.HasZombie) { return; }
			
			movementRemaining--;
			
			int index = reachableLocations.IndexOf(location);
			if (index < 0)
			{
				location.Score = movementRemaining;
				reachableLocations.Add(location);
			}
			else if (movementRemaining > reachableLocations[index].Score)
			{
				reachableLocations.Remove(location);
				location.Score = movementRemaining;
				reachableLocations.Add(location);
			}
			
			if (movementRemaining == 0) { return; }
			
			foreach (CardinalDirection direction in ZombiesGame.AllCardinalDirections)
			{
				if (direction.IsOpposite(initialDirection)) { continue; }
				if (cell.HasWall(direction)) { continue; }
				
				this.Move(movementRules, location, direction, movementRemaining, reachableLocations);
			}
			
		}
		
		/// <summary>
		/// Binary search for the sorted position; on an equal location it stops and inserts before
		/// the existing tile.
		/// </summary>
		private void Insert(IList<MapTile> list, MapTile tile)
		{
			int min = 0;
			int max = list.Count;
			int i = (max + min) / 2;
			Location location = tile.Location;
			
			while (min < max)
			{
				MapTile existingTile = list[i];
				int compare = location.CompareTo(existingTile.Location);
				
				if (compare < 0) { max = i; }
				else if (compare > 0) { min = i + 1; }
				else { break; }
				
				i = (max + min) / 2;
			}
			
			list.Insert(i, tile);
		}
		
		private static List<Location> temp_tile_path = new List<Location>();
	}
}
