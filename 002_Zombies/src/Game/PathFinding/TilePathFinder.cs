/*
 * Offers neighbours to PathFinder over map tiles: a step is allowed only along a road leaving the
 * current tile, into an existing tile not yet closed, and every step costs Node.BaseCost.
 */
namespace Belvefen.Zombies.Game.PathFinding
{
	internal class TilePathFinder : PathFinder
	{
		public TilePathFinder( Map map ) : base( map ) {}
		
		protected override void GetWalkableAdjacentNodes( Node node, System.Collections.Generic.List<Node> walkable )
		{
			foreach( CardinalDirection direction in ZombiesGame.AllCardinalDirections )
			{
				MapTile tile = map.GetTile( node.Location );
				if( tile.HasRoad( direction ) )
				{
					Location location = node.Location.GetAdjacent( direction );
					if( !IsClosed( location ) )
					{
						MapTile newTile = map.GetTile( location );
						if( newTile != null )
						{
							Node child = Node.CreateNode( location, Node.BaseCost );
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
