/*
 * Wraps a single map tile so it can be passed as event data.
 */
namespace Belvefen.Zombies.Game.Events
{
	struct TileEventArgs
	{
		public MapTile Tile { get; private set; }

		public TileEventArgs(MapTile tile)
			: this()
		{
			Tile = tile;
		}
	}

}
