using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Game
{
	/// <summary>
	/// Represents a tile on the map that actually resides at a <see cref="Location" />.
	/// <para>See <see cref="TileData" /> for the actual contents of the tile.</para>
	/// </summary>
	internal class MapTile
	{
		#region Constants

		/// <summary>
		/// The number of cells on a tile.
		/// </summary>
		/// <seealso cref="Cells" />
		public const int CellCount = 9;

		//
		// Certain places are named
		//
		public const string TownSquare = "town_square";
		/// <summary>
		/// IsHelipad compares Name against this constant, so it must equal the tile data's name.
		/// </summary>
		public const string CivilianHelipad = "helipad_civilian";
		public const string ArmySurplusStore = "army_surplus_store";
		public const string DrugStore = "drug_store";
		public const string FireStation = "fire_station";
		public const string FloristShop = "florist_shop";
		public const string GasStation = "gas_station";
		public const string HardwareStore = "hardware_store";
		public const string Hospital = "hospital";
		public const string LawnAndGardenStore = "lawn_and_garden_store";
		public const string PoliceStation = "police_station";
		public const string SkateShop = "skate_shop";
		public const string SportingGoodsStore = "sporting_goods_store";
		public const string ToyStore = "toy_store";

		//
		// General types
		//
		public const string Corner = "corner";
		public const string Crossroads = "crossroads";
		public const string Straight = "straight";
		public const string TJunction = "t_junction";

		#endregion

		private Location _location;
		private CardinalDirection _facing;

		/// <summary>
		/// Gets the <see cref="TileData" /> that describes the cells on this tile.
		/// </summary>
		public TileData TileData { get; protected set; }

		/// <summary>
		/// Gets the name of this tile.
		/// </summary>
		public string Name
		{
			get { return TileData.Name; }
		}

		/// <summary>
		/// Gets the <see cref="Location" /> of this tile on the map.
		/// </summary>
		public Location Location
		{
			get { return _location; }
			// Map keeps PlacedTiles sorted by Location, so moving a placed tile leaves that list
			// out of order. The event fires even when the value is unchanged.
			set
			{
				_location = value;
				OnLocationChanged(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Gets the <see cref="Cell" /> on this tile that contains the collectable item.
		/// </summary>
		public Cell FlareCell { get; protected set; }

		/// <summary>
		/// Gets or sets the <see cref="Player" /> who placed this tile.
		/// </summary>
		public Player PlacedBy { get; set; }

		/// <summary>
		/// Gets or sets the number of the turn in which the tile was placed.
		/// </summary>
		/// <remarks>
		/// This is used primarily to determine whther a tile is new, that is, has
		/// been placed this turn.
		/// </remarks>
		public int TurnPlaced { get; set; }

		/// <summary>
		/// Gets or sets the direction this tile is facing.
		/// <para>
		/// Eight tiles are placeable without facing changes: 3 corners and 5 t-junctions. All others
		/// can be made to face in any compass direction.
		/// </para>
		/// </summary>
		public CardinalDirection Facing
		{
			get { return _facing; }
			// Always rebuilds from TileData rather than from the current cells, so setting the
			// same facing twice gives the same layout. The Cell objects stay in place; only their
			// CellData is swapped.
			set
			{
				_facing = value;

				//
				// Here we re-architect the cells on this tile to adhere to the direction
				// we're facing. For example, if a tile has a hospital in the NW cell and the
				// player wants to make it face east, then this code will shuffle the cells
				// so that the hospital cell is now in the NE cell.
				//
				switch ( _facing )
				{
					case CardinalDirection.North :
						for ( var c = 0; c < 3; ++c )
						{
							for ( var r = 0; r < 3; ++r )
							{
								Cells[ c ][ r ].CellData = TileData.Cells[ r, c ];
							}
						}
						break;

					case CardinalDirection.South :
						for ( var c = 0; c < 3; ++c )
						{
							for ( var r = 0; r < 3; ++r )
							{
								Cells[ c ][ r ].CellData = TileData.Cells[ 2 - r, 2 - c ];
							}
						}
						break;

					// For example, facing East, Cells[0][0] takes TileData.Cells[0, 2] and
					// Cells[0][2] takes TileData.Cells[2, 2].
					case CardinalDirection.East :
						for ( var c = 0; c < 3; ++c )
						{
							for ( var r = 0; r < 3; ++r )
							{
								Cells[ c ][ r ].CellData = TileData.Cells[ c, 2 - r ];
							}
						}
						break;

					case CardinalDirection.West :
						for ( var c = 0; c < 3; ++c )
						{
							for ( var r = 0; r < 3; ++r )
							{
								Cells[ c ][ r ].CellData = TileData.Cells[ 2 - c, r ];
							}
						}
						break;
				}

				//
				// The collectable item moved with its cell data.
				//
				for ( var c = 0; c < 3; ++c )
				{
					for ( var r = 0; r < 3; ++r )
					{
						if ( Cells[ c ][ r ].HasFlare )
						{
							FlareCell = Cells[ c ][ r ];
						}
					}
				}

				OnFacingChanged(EventArgs.Empty);
			}
		}

		/// <summary>
		/// Gets the <see cref="Cell" />s for this tile.
		/// <para>There are 3 by 3.</para>
		/// </summary>
		public Cell[][] Cells { get; protected set; }

		/// <summary>
		/// Gets whether or not this tile is new; placed this turn.
		/// </summary>
		public bool IsNew
		{
			// A tile stays new while fewer than Players.Count turns have passed since TurnPlaced.
			// With 3 players and TurnPlaced 5 it is new at TurnCount 5, 6 and 7. Tiles with no
			// PlacedBy are never new; for the others ActiveGame must be set.
			get
			{
				if ( PlacedBy != null )
				{
					var game = ZombiesGame.ActiveGame;

					if ( game.TurnCount < TurnPlaced + game.Players.Count )
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Gets the <see cref="Cell" /> in the center of this tile.
		/// </summary>
		public Cell Center
		{
			get { return Cells[ 1 ][ 1 ]; }
		}

		/// <summary>
		/// Gets whether or not this is a civillian helipad.
		/// <para>Usefull for finding the helipad cell for movement</para>
		/// </summary>
		public bool IsHelipad
		{
			get { return Name.Equals( CivilianHelipad ); }
		}

		/// <summary>
		/// Gets the number of edges of this tile that have a road.
		/// </summary>
		public int ValidExits
		{
			// Counts edges, not road cells, so the result is 0 to 4.
			get
			{
				var ret = 0;

				if ( HasRoad(CardinalDirection.East) )
				{
					++ret;
				}

				if ( HasRoad(CardinalDirection.West) )
				{
					++ret;
				}

				if ( HasRoad(CardinalDirection.South) )
				{
					++ret;
				}

				if ( HasRoad(CardinalDirection.North) )
				{
					++ret;
				}

				return ret;
			}
		}

		/// <summary>
		/// Gets whether or not any building cells on this tile has a player in it.
		/// <para>Always returns false for unnamed tiles.</para>
		/// </summary>
		public bool HasPlayerInside
		{
			get
			{
				// Only interior cells of named buildings count.
				if ( TileData.IsNamedBuilding == false )
				{
					return false;
				}

				for ( var c = 0; c < 3; ++c )
				{
					for ( var r = 0; r < 3; ++r )
					{
						var cell = Cells[ c ][ r ];

						if ( cell.IsInterior && cell.HasPlayer )
						{
							return true;
						}
					}
				}

				return false;
			}
		}

		public int Score { get; set; }

		/// <summary>
		/// Occurs when the location of this tile on the map changes.
		/// </summary>
		public event EventHandler LocationChanged;

		/// <summary>
		/// Occurs when the facing for this tile has changed.
		/// </summary>
		public event EventHandler FacingChanged;

		/// <summary>
		/// Creates a new instance of <see cref="MapTile" />.
		/// </summary>
		/// <param name="tileData">The <see cref="TileData" /> describing the tile contents.</param>
		public MapTile(TileData tileData)
		{
			TileData = tileData;

			//
			// Allocate the cells
			//
			Cells = new Cell[ 3 ][];

			// Cells start in the North layout. Facing's field keeps its default and its setter is
			// not run here. Each Cell keeps the indices it was created with while rotation swaps
			// its CellData.
			for ( var c = 0; c < Cells.Length; ++c )
			{
				Cells[ c ] = new Cell[ 3 ];

				for ( var r = 0; r < Cells[ c ].Length; ++r )
				{
					//
					// Create the cell and initialize it with the cell data
					// from the tile data.
					//
					Cells[ c ][ r ] = new Cell(this, c, r);
					Cells[ c ][ r ].CellData = TileData.Cells[ r, c ];

					//
					// Find the cell with the collectable item.
					//
					if ( Cells[ c ][ r ].HasFlare )
					{
						FlareCell = Cells[ c ][ r ];
					}
				}
			}
		}

		/// <summary>
		/// Returns whther or not any cells on this tile on <paramref name="edge" />
		/// contains a road.
		/// </summary>
		/// <param name="edge">The <see cref="CardinalDirection" /> of the tile to search.</param>
		/// <returns>True if the tile contains a road along <paramref name="edge" />, otherwise false.</returns>
		public bool HasRoad(CardinalDirection edge)
		{
			// The first index is the row: North reads Cells[0][*] and West reads Cells[*][0].
			switch ( edge )
			{
				case CardinalDirection.North :
					for ( var i = 0; i < 3; ++i )
					{
						if ( Cells[ 0 ][ i ].IsRoad )
						{
							return true;
						}
					}
					break;

				case CardinalDirection.South :
					for ( var i = 0; i < 3; ++i )
					{
						if ( Cells[ 2 ][ i ].IsRoad )
						{
							return true;
						}
					}
					break;

				case CardinalDirection.West :
					for ( var i = 0; i < 3; ++i )
					{
						if ( Cells[ i ][ 0 ].IsRoad )
						{
							return true;
						}
					}
					break;

				case CardinalDirection.East :
					for ( var i = 0; i < 3; ++i )
					{
						if ( Cells[ i ][ 2 ].IsRoad )
						{
							return true;
						}
					}
					break;
			}

			return false;
		}

		/// <summary>
		/// <see cref="Object.ToString" />
		/// </summary>
		public override string ToString()
		{
			return Name;
		}
		/// <summary>
		/// Raises the <see cref="LocationChanged" /> event.
		/// </summary>
		protected virtual void OnLocationChanged(EventArgs e)
		{
			var handler = LocationChanged;
			if ( handler != null )
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// Raises the <see cref="FacingChanged" /> event.
		/// </summary>
		protected virtual void OnFacingChanged(EventArgs e)
		{
			var handler = FacingChanged;
			if ( handler != null )
			{
				handler(this, e);
			}
		}
	}
}
