/*
 * Pairs a grid Location with the rotations a tile may take there and a score. Equality, hashing
 * and ordering all use only the location, so entries for the same cell with different rotations or
 * scores count as equal.
 */
using System;
using System.Collections.Generic;

namespace Belvefen.Zombies.Game
{
    class ValidTileLocation : IComparable<ValidTileLocation>
    {
        public Location TileLocation { get; protected set; }
        public List<CardinalDirection> Rotations { get; protected set; }
        public int Score { get; set; }

        public ValidTileLocation(Location tileLocation)
        {
            TileLocation = tileLocation;
            // Capacity 4, one slot per cardinal direction.
            Rotations = new List<CardinalDirection>(4);
            Score = 0;
        }

        public override bool Equals(object obj)
        {
            if (obj is ValidTileLocation)
            {
                ValidTileLocation other = (ValidTileLocation)obj;
                return other.TileLocation == TileLocation;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return TileLocation.GetHashCode();
        }

        public int CompareTo(ValidTileLocation other)
        {
            return TileLocation.CompareTo(other.TileLocation);
        }
    }
}
