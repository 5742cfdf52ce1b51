using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies
{
	// This class represents a set of tiles read in from a content file
	public class TileSet
	{
		// The tiles in current set
		public Dictionary<string, TileData> Tiles
		{
			get;
			protected set;
		}
		
		public string Name
		{
			get;
			protected set;
		}
		
		// Ctor
		public TileSet(string name)
		{
			Name = name;
			Tiles = new Dictionary<string, TileData>();
		}
	}
	
	// This class knows how to read a tileset instance out of XNB file
    public class TileSetReader : Microsoft.Xna.Framework.Content.ContentTypeReader<TileSet>
    {
        /// <summary>
        /// Fields are read in the exact order the content file was written, so moving any read
        /// misaligns everything after it.
        /// </summary>
        protected override TileSet Read(ContentReader input, TileSet existingInstance)
        {
			// Create empty instance
			TileSet ts = new TileSet(input.ReadString());
    		
			// Read in all tiles
			int tile_count = input.ReadInt32();
			for(int t = 0; t < tile_count; t++)
			{
				TileData tile = new TileData(input.ReadString());
				
				// These values are stored as 16-bit integers and widened to int.
				tile.Bullets = input.ReadInt16();
				tile.Life = input.ReadInt16();
				tile.Zombies = input.ReadInt16();
				tile.IsNamedBuilding = input.ReadBoolean();
				
				int cy, cx;
				
				// Read in cell configurations
				for(cy = 0; cy < 3; cy++)
				for(cx = 0; cx < 3; cx++)
				{
					// Cells are stored row by row (y outer, x inner) but indexed [x, y].
					CellData cell = tile.Cells[cx, cy];
					
					// Exit distances are stored in north, east, west, south order, not clockwise.
					cell.DistanceToNorthExit = input.ReadInt16();
					
					cell.DistanceToEastExit = input.ReadInt16();

					cell.DistanceToWestExit = input.ReadInt16();

					cell.DistanceToSouthExit = input.ReadInt16();
					
					int attrib_count = input.ReadInt16();
					for(int a = 0; a < attrib_count; a++)
					{
						string key, value;
						
						key = input.ReadString();
						value = input.ReadString();
						
						cell.Attributes.Add(key, value);
					}
				}
				
				// A repeated tile name makes Dictionary.Add throw, which aborts the whole load.
				ts.Tiles.Add(tile.Name, tile);
			}
			
            return ts;
        }
    }
}
