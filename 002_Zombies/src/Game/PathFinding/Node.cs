/*
 * A pooled path-search node. CreateNode takes an instance from a static stack of disposed nodes or
 * makes a new one, and Dispose clears its fields and pushes it back, so a node must not be used
 * after Dispose. Cost is the movement cost so far plus a distance estimate set by
 * EstimatedRemainingCost. CompareTo orders nodes by that total, while Equals compares only their
 * locations.
 */
using System.Collections.Generic;

namespace Belvefen.Zombies.Game.PathFinding
{
    class Node : System.IEquatable<Node>, System.IComparable<Node>, System.IDisposable
    {
        public Location Location { get; protected set; }

        public Node Parent
        {
            get { return _parent;  }
            // Setting the parent recomputes the cost so far as the parent's cost plus this node's
            // own cost; a parent at 200 with nodeCost 100 gives 300. The value must not be null,
            // because Parent is read right after it is assigned.
            set
            {
                _parent = value;
                this.CurrentMovementCost = (Parent.CurrentMovementCost + nodeCost);
            }
        }

        public int CurrentMovementCost { get; protected set; }
        public int RemainingMovementCost { get; protected set; }

        public int Cost { get { return CurrentMovementCost + RemainingMovementCost; } }

        public const int BaseCost = 100;
        public const int TokenBias = -10;
        public const int ZombieBias = 1;
        public const int UserBias = -10;

        private Node _parent;
        private int nodeCost;

        private Node() { }

        /// <summary>
        /// nodeCost is 0 here, whether the node is new or taken from the pool after Dispose cleared
        /// it.
        /// </summary>
        public static Node CreateNode(Location location)
        {
            Node n = GetNode();
            n.Location = location;
            return n;
        }

        public static Node CreateNode(Location location, int movementCost)
        {
            Node n = GetNode();
            n.Location = location;
            n.nodeCost = movementCost;
            return n;
        }

        public void Dispose()
        {
            _parent = null;
            nodeCost = 0;
            Location = new Location(0, 0);
            CurrentMovementCost = 0;
            RemainingMovementCost = 0;

            dead_pool.Push(this);
        }

        public void EstimatedRemainingCost(Location destination)
        {
            // The estimate is BaseCost per unit of Location.Distance, so a distance of 3 gives
            // 300.
            this.RemainingMovementCost = BaseCost * Location.Distance(this.Location, destination);
        }

        public bool Equals(Node other)
        {
            return this.Location.Equals(other.Location);
        }

        public int CompareTo(Node other)
        {
            return this.Cost.CompareTo(other.Cost);
        }

        public override string ToString()
        {
            return this.Location.ToString();
        }

        /// <summary>
        /// This stack is static, so a single pool is shared by every caller of CreateNode and
        /// Dispose.
        /// </summary>
        static Stack<Node> dead_pool = new Stack<Node>();

        private static Node GetNode()
        {
            Node n;
            if (dead_pool.Count > 0)
                n = dead_pool.Pop();
            else
                n = new Node();

            return n;
        }
    }
}
