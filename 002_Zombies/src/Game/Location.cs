using System;
using Microsoft.Xna.Framework;

namespace Belvefen.Zombies.Game
{
    /// <summary>
    /// Represents a location in a two-dimensional grid.
    /// </summary>
    public struct Location : IComparable<Location>, IEquatable<Location>
    {
        public int Row;
        public int Column;

        /// <summary>
        /// Used for scoring in AI.
        /// </summary>
        public int Score;

        /// <summary>
        /// The starting location for a game.
        /// </summary>
        public static Location TownSquare
        {
            get { return new Location(0, 0); }
        }

        #region Adjacency Properties

        /// <summary>
        /// Rows grow southward, so north is one row lower.
        /// </summary>
        public Location North
        {
            get { return new Location(Row - 1, Column); }
        }

        public Location East
        {
            get { return new Location(Row, Column + 1); }
        }

        public Location West
        {
            get { return new Location(Row, Column - 1); }
        }

        public Location South
        {
            get { return new Location(Row + 1, Column); }
        }

        #endregion

        /// <summary>
        /// Constructs a new Location.
        /// </summary>
        /// <param name="row">The location's row.</param>
        /// <param name="col">The location's column.</param>
        public Location(int row, int col)
        {
            Row = row;
            Column = col;
            // Score takes no part in equality, hashing or ordering.
            Score = 0;
        }

        /// <summary>
        /// Gets the "Manhattan"-style distance between two locations, $d = \abs{r_2 - r_1}+ \abs{c_2 - c_1}.$
        /// </summary>
        /// <param name="value1">The first location.</param>
        /// <param name="value2">The second location.</param>
        /// <returns>The distance between the locations.</returns>
        public static int Distance(Location value1, Location value2)
        {
            // For example (1,2) and (4,0) are 3 + 2 = 5 apart.
            return Math.Abs(value2.Row - value1.Row) + Math.Abs(value2.Column - value1.Column);
        }

        /// <summary>
        /// Finds the primary <see cref="CardinalDirection"/> between two locations.
        /// </summary>
        /// <param name="value1">The origin location.</param>
        /// <param name="value2">The destination location.</param>
        /// <returns>The direction that location two is from location one.</returns>
        public static CardinalDirection Direction(Location value1, Location value2)
        {
            // Columns are checked first, so horizontal wins: from (0,0) to (3,1) gives East. Equal
            // locations give South.
            if (value2.Column < value1.Column)
                return CardinalDirection.West;
            if (value2.Column > value1.Column)
                return CardinalDirection.East;
            if (value2.Row < value1.Row)
                return CardinalDirection.North;
            return CardinalDirection.South;
        }

        /// <summary>
        /// Gets the location adjacent to this one in the specified direction.
        /// </summary>
        /// <param name="direction">The direction to find an adjacent location.</param>
        /// <returns>The location in <code>direction</code> from this location.</returns>
        public Location GetAdjacent(CardinalDirection direction)
        {
            switch (direction)
            {
                case CardinalDirection.North:
                    return North;
                case CardinalDirection.East:
                    return East;
                case CardinalDirection.West:
                    return West;
                case CardinalDirection.South:
                    return South;
                default:
                    // Thrown for any value outside the four directions.
                    throw new ArgumentOutOfRangeException("direction");
            }
        }

        /// <summary>
        /// Returns a Vector2 with the column in the X component and row in the Y component.
        /// </summary>
        /// <returns>This location encoded into a vector.</returns>
        public Vector2 ToVector2()
        {
            // X is the column and Y the row, the reverse of the constructor's order.
            return new Vector2(Column, Row);
        }

        public override string ToString()
        {
            return string.Format("{{Row:{0} Column:{1}}}", Row, Column);
        }

        public override bool Equals(object obj)
        {
            return obj is Location && Equals((Location)obj);
        }

        public override int GetHashCode()
        {
            // A plain sum, so (1,2) and (2,1) share a hash; equal locations still always hash
            // alike.
            return Row.GetHashCode() + Column.GetHashCode();
        }

        public int CompareTo(Location other)
        {
            // Row-major order: (0,5) sorts before (1,0).
            if (this.Row < other.Row)
                return -1;
            else if (this.Row > other.Row)
                return 1;
            else if (this.Column < other.Column)
                return -1;
            else if (this.Column > other.Column)
                return 1;
            return 0;
        }

        public bool Equals(Location other)
        {
            return Row == other.Row && Column == other.Column;
        }

        public static bool operator ==(Location value1, Location value2)
        {
            return value1.Equals(value2);
        }

        public static bool operator !=(Location value1, Location value2)
        {
            return !value1.Equals(value2);
        }
    }
}
