/*
 * One square of a tile's 3x3 grid, holding a back reference to its tile, four exit distances and
 * string attributes, all filled in by TileSetReader.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Belvefen.Zombies
{
	// Single cell
	public class CellData
	{
		// The parent tile
		public TileData Tile
		{
			get;
			protected set;
		}
		
		public int DistanceToNorthExit
		{
			get;
			set;
		}
		
		public int DistanceToEastExit
		{
			get;
			set;
		}
		
		public int DistanceToWestExit
		{
			get;
			set;
		}
		
		public int DistanceToSouthExit
		{
			get;
			set;
		}

		// Event card descriptors
		public Dictionary<string, string> Attributes
		{
			get;
			protected set;
		}
		
		// Ctor
		public CellData(TileData tile)
		{
			Tile = tile;

			// -1 marks a distance not yet set; TileSetReader overwrites each one.
			DistanceToNorthExit = -1;
			DistanceToEastExit = -1;
			DistanceToWestExit = -1;
			DistanceToSouthExit = -1;

			Attributes = new Dictionary<string, string>();
		}
		
		/// <summary>
		/// Joins only the attribute keys, e.g. "a,b"; no attributes gives "".
		/// </summary>
		public override string ToString ()
		{
			string desc = "";
			bool afterFirst = false;
			foreach(string key in this.Attributes.Keys)
			{
				desc += (afterFirst?",":"")+key;
				afterFirst = true;
			}
			return desc;
		}
	}
}
