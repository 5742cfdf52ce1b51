/*
 * Represents one square of a 3x3 map tile. It reads its rules from the attribute keys of its
 * CellData and holds the tokens standing on it. It also turns its tile-local row and column into
 * global cell coordinates. Wall lookups are rotated by the owning tile's facing, and the token
 * queries scan Tokens for the first token of a given type.
 */
using System.Collections.Generic;

namespace Belvefen.Zombies.Game
{
	internal class Cell
	{
		public MapTile Tile { get; protected set; }
		public List<Token> Tokens { get; protected set; } 
		public CellData CellData { get; set; }
		/// <summary>
		/// Row and Column index the tile's 3x3 grid, with (1, 1) as the centre, as IsCenterCell
		/// shows.
		/// </summary>
		public int Row { get; protected set; }
		public int Column { get; protected set; }
		/// <summary>
		/// Each tile spans three global cells per axis, centred on its tile coordinate times 3, so
		/// local index 0..2 becomes an offset of -1..+1; e.g. tile row 2 with cell row 0 gives 2*3
		/// + (0 - 1) = 5.
		/// </summary>
		public Location Location { get { return new Location(this.Tile.Location.Row * 3 + (this.Row - 1), this.Tile.Location.Column * 3 + (this.Column - 1)); } }
		
		public bool IsCenterCell { get { return this.Row == 1 && this.Column == 1; } }
		public bool IsSpawnable { get { return this.CellData.Attributes.ContainsKey("spawnable"); } }
		public bool IsWalkable { get { return this.CellData.Attributes.ContainsKey("walkable"); } }
		public bool IsRoad { get { return this.CellData.Attributes.ContainsKey("road"); } }
		public bool IsInterior { get { return this.CellData.Attributes.ContainsKey("interior"); } }
		/// <summary>
		/// Exterior means walkable and not flagged interior, so a cell with neither key is neither
		/// interior nor exterior.
		/// </summary>
		public bool IsExterior { get { return this.IsInterior == false && this.IsWalkable; } }
		public bool HasFlare { get { return this.CellData.Attributes.ContainsKey("flare"); } }
		
		/// <summary>
		/// Only the first ZombieToken on the cell is checked, and a dead zombie's token does not
		/// count.
		/// </summary>
		public bool HasZombie 
		{ 
			get 
			{ 
				ZombieToken token = this.GetToken<ZombieToken>();
				if (token == null) { return false; }
				
				Zombie zombie = token.Owner;
				return zombie.IsDead == false;
			} 
		}
		
		/// <summary>
		/// Same test as HasZombie, but also false whenever the zombie's game has
		/// AlternateFoodSource set.
		/// </summary>
		public bool HasAggressiveZombie
		{
			get
			{
				ZombieToken token = this.GetToken<ZombieToken>();
				if (token == null) { return false; }
				
				Zombie zombie = token.Owner;
				return zombie.IsDead == false && zombie.Game.AlternateFoodSource == false;
			}
		}
		
		public bool HasPlayer
		{
			get { return this.GetToken<PlayerToken>() != null; }
		}
		
		public bool HasHeart
		{
			get { return this.GetToken<HeartToken>() != null; }
		}
		
		public bool HasBullet
		{
			get { return this.GetToken<BulletToken>() != null; }
		}
		
		
		public Cell(MapTile tile, int row, int col)
		{
			this.Row = row;
			this.Column = col;
			this.Tile = tile;
			this.Tokens = new List<Token>();
		}
		
		/// <summary>
		/// Wall keys are stored in the tile's unrotated frame, so the world direction is mapped to
		/// a tile-local key by the tile's facing; e.g. for a tile facing East, a wall on the world
		/// north side is read from "wall-w". An unhandled facing or direction yields false.
		/// </summary>
		public bool HasWall(CardinalDirection direction)
		{
			switch(this.Tile.Facing)
			{
			case CardinalDirection.North: switch(direction)
				{
				case CardinalDirection.North: return this.CellData.Attributes.ContainsKey("wall-n");
				case CardinalDirection.East: return this.CellData.Attributes.ContainsKey("wall-e");
				case CardinalDirection.West: return this.CellData.Attributes.ContainsKey("wall-w");
				case CardinalDirection.South: return this.CellData.Attributes.ContainsKey("wall-s");
				}
				break;
			case CardinalDirection.East: switch(direction)
				{
				case CardinalDirection.North: return this.CellData.Attributes.ContainsKey("wall-w");
				case CardinalDirection.East: return this.CellData.Attributes.ContainsKey("wall-n");
				case CardinalDirection.West: return this.CellData.Attributes.ContainsKey("wall-s");
				case CardinalDirection.South: return this.CellData.Attributes.ContainsKey("wall-e");
				}
				break;
			case CardinalDirection.West: switch(direction)
				{
				case CardinalDirection.North: return this.CellData.Attributes.ContainsKey("wall-e");
				case CardinalDirection.East: return this.CellData.Attributes.ContainsKey("wall-s");
				case CardinalDirection.West: return this.CellData.Attributes.ContainsKey("wall-n");
				case CardinalDirection.South: return this.CellData.Attributes.ContainsKey("wall-w");
				}
				break;
			case CardinalDirection.South: switch(direction)
				{
				case CardinalDirection.North: return this.CellData.Attributes.ContainsKey("wall-s");
				case CardinalDirection.East: return this.CellData.Attributes.ContainsKey("wall-w");
				case CardinalDirection.West: return this.CellData.Attributes.ContainsKey("wall-e");
				case CardinalDirection.South: return this.CellData.Attributes.ContainsKey("wall-n");
				}
				break;
			}
			
			return false;
		}
		
		public bool ContainsAttribute(string attribute)
		{
			return this.CellData.Attributes.ContainsKey(attribute);
		}
		
		/// <summary>
		/// A null player never matches; otherwise any PlayerToken whose Owner is that player
		/// counts.
		/// </summary>
		public bool ContainsPlayer(Player player)
		{
			if (player == null) { return false; }
			
			foreach (Token token in this.Tokens)
			{
				if (token is PlayerToken && ((PlayerToken)token).Owner == player) { return true; }
			}
			
			return false;
		}
		
		/// <summary>
		/// Returns the first token in list order that is a T, subclasses included, or null when
		/// there is none.
		/// </summary>
		public T GetToken<T>() where T : Token
		{
			foreach (Token token in this.Tokens)
			{
				if (token is T) { return token as T; }
			}
			
			return null;
		}
		
		
		public override string ToString()
		{
			return string.Format("{0} ({1}, {2})", this.Tile, this.Row, this.Column);
		}
	}
}
