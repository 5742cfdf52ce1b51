/*
 * One map tile holding a name, counts and a 3x3 grid of cells that each point back to it.
 */
using Microsoft.Xna.Framework;

namespace Belvefen.Zombies
{
	public class TileData
	{
		public string Name
		{
			get;
			protected set;
		}
		
		public int Zombies
		{
			get;
			set;
		}
		
		public int Life
		{
			get;
			set;
		}
		
		public int Bullets
		{
			get;
			set;
		}
		
		public bool IsNamedBuilding
		{
			get;
			set;
		}

		public CellData[,] Cells
		{
			get;
			protected set;
		}

		public TileData(string name)
		{
			Name = name;
			
			// Indexed [x, y]; TileSetReader fills the cells in the same row-by-row order.
			Cells = new CellData[3,3];
			
			for(int y = 0; y < 3; y++)
			for(int x = 0; x < 3; x++)
				Cells[x,y] = new CellData(this);
			
			IsNamedBuilding = false;
			Zombies = 0;
			Bullets = 0;
			Life = 0;
		}
		
		public override string ToString()
		{
			// Gives e.g. "A Z-2 L-1 B-0": zombies, life, then bullets.
			return string.Format("{0} Z-{1} L-{2} B-{3}", Name, Zombies, Life, Bullets);
		}
	}
}
