/*
 * Finds paths between map cells with the search in PathFinder, offering neighbours through open
 * walls and pricing each step by what the target cell holds. Callers may pass a list of locations
 * that limits where the search may step.
 */
using System.Collections.Generic;
namespace Belvefen.Zombies.Game.PathFinding
{
	internal class CellPathFinder : PathFinder
	{
		/// <summary>
		/// Limit set by the four-argument FindPath for the current search; null allows any walkable
		/// cell. It stays set after the search returns.
		/// </summary>
		private List<Location> reachableLocations;
		
		public CellPathFinder( Map map ) : base( map ) {}
		
		public override int FindPath( Location start, Location end, List<Location> path )
		{
			return FindPath( start, end, null, path );
		}
		
		public int FindPath( Location start, Location end, List<Location> reachableLocations, List<Location> path )
		{
			this.reachableLocations = reachableLocations;
			return base.FindPath( start, end, path );
		}
		
		protected override void GetWalkableAdjacentNodes( Node node, List<Node> walkable )
		{
			foreach( CardinalDirection direction in ZombiesGame.AllCardinalDirections )
			{
				Cell cell = map.GetCell( node.Location );
				if( !cell.HasWall( direction ) )
				{
					Location location = node.Location.GetAdjacent( direction );
					if( !IsClosed( location ) )
					{
						if( reachableLocations == null || reachableLocations.Contains( location ) )
						{
							Cell newCell = map.GetCell( location );
							if( newCell != null && newCell.IsWalkable )
							{
								// Biases add up, so stepping into a cell with a heart and an
								// aggressive zombie costs BaseCost + TokenBias + ZombieBias.
								int cost = Node.BaseCost;
								if( newCell.HasHeart || newCell.HasBullet ) cost += Node.TokenBias;
								if( newCell.HasAggressiveZombie ) cost += Node.ZombieBias;
								if( location == map.LocationOfInterest ) cost += Node.UserBias;
								Node child = Node.CreateNode( location, cost );
								child.Parent = node;
								child.EstimatedRemainingCost( destination );
								walkable.Add( child );
							}
						}
					}
				}
			}
		}
	}
}
