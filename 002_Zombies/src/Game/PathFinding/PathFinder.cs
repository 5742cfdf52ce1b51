/*
 * Runs a best-first search over map locations. The start node enters the open list, each round the
 * first open node after sorting moves to the closed list, and subclasses add its walkable
 * neighbours through GetWalkableAdjacentNodes. The destination field is set before any expansion
 * so subclasses can estimate remaining cost against it. The open, closed and adjacent lists are
 * reused across calls and emptied before every return.
 */
using System;
using System.Collections.Generic;
namespace Belvefen.Zombies.Game.PathFinding
{
	internal abstract class PathFinder
	{
		protected Map map;
		protected Location destination;
		
		public PathFinder( Map map )
		{
			this.map = map;
		}
		
		/// <summary>
		/// Returns the shortest distance between 2 locations, and the path if the 'path' parameter is supplied.
		/// </summary>
		public virtual int FindPath( Location start, Location end, List<Location> path )
		{
			destination = end;
			open.Add( Node.CreateNode( start ) );
			
			while( open.Count > 0 )
			{
				// Sorting by Node's ordering puts the node to expand at index 0.
				open.Sort();
				Node searchNode = open[0];
				open.Remove( searchNode );
				closed.Add( searchNode );
				
				if( searchNode.Location.Equals( destination ) )
				{
					// Counts nodes including the start, so start equal to end gives 1 and a
					// one-step route gives 2; an unreachable end returns 0 instead.
					int pathLength = GetPathLength( searchNode );
					if( path != null )
					{
						// Collect the path node locations
						if( path.Capacity < pathLength )
							path.Capacity = pathLength;
						path.Clear();
						Node trace = searchNode;
						while( true )
						{
							path.Add( trace.Location );
							Node parentNode = trace.Parent;
							if( parentNode == null )
								break;
							trace = parentNode;
						}

						// Reverse the path list
						for( int i = 0; i < (path.Count/2); i++ )
						{
							Location temp = path[i];
							path[i] = path[path.Count-1-i];
							path[path.Count-1-i] = temp;
						}
					}
					
					CleanUp();
					return pathLength;
				}

				GetWalkableAdjacentNodes( searchNode, adjacent );
				for( int i = adjacent.Count-1; i >= 0; i-- )
				{
					Node current = adjacent[i];
					// A neighbour already open under Node's equality keeps whichever copy has the
					// lower movement cost, and the other copy is disposed.
					int index = open.IndexOf( current );
					if( index != -1 )
					{
						Node duplicateNode = open[index];
						if( current.CurrentMovementCost < duplicateNode.CurrentMovementCost )
						{
							duplicateNode.Dispose();
							open[index] = current;
						}
						else
							current.Dispose();
					}
					else
						open.Add( current );
				}
				adjacent.Clear();
			}
			
			CleanUp();
			return 0;
		}
		
		protected readonly List<Node> open = new List<Node>();
		protected readonly List<Node> closed = new List<Node>();
		protected readonly List<Node> adjacent = new List<Node>( 4 );

		protected bool IsClosed( Location location )
		{
			foreach( Node node in closed )
			{
				if( node.Location.Equals( location ) )
					return true;
			}
			return false;
		}
		
		protected abstract void GetWalkableAdjacentNodes( Node node, List<Node> walkable );
		
		private int GetPathLength( Node endingNode )
		{
			int pathLength = 1;
			for( Node temp = endingNode.Parent; temp != null; temp = temp.Parent )
				pathLength++;
			return pathLength;
		}

		private void CleanUp()
		{
			Dispose( open );
			Dispose( closed );
		}
		
		private void Dispose( List<Node> list )
		{
			foreach( Node node in list )
				node.Dispose();
			list.Clear();
		}
	}
}
