/*
 * Saved state of one placed map tile, including where its hearts and bullets sit.
 */
using System.Collections.Generic;

namespace Belvefen.Zombies.Game
{
	public struct MapTileSaveData
	{
		public string Name;
		public int PlacedBy;
		public int TurnPlaced;
		public Location Location;
		public CardinalDirection Facing;
		public List<Location> Hearts;
		public List<Location> Bullets;
	}
}
