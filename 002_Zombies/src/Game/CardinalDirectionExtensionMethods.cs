/*
 * Tests whether two cardinal directions face each other, pairing North with South and East with
 * West.
 */
using System;
using Microsoft.Xna.Framework;

namespace Belvefen.Zombies.Game
{
    static class CardinalDirectionExtensionMethods
    {
        public static bool IsOpposite(this CardinalDirection direction,
            CardinalDirection otherDirection)
        {
            switch (direction) {
                case CardinalDirection.North:
                    return otherDirection == CardinalDirection.South;
                case CardinalDirection.South:
                    return otherDirection == CardinalDirection.North;
                case CardinalDirection.East:
                    return otherDirection == CardinalDirection.West;
                case CardinalDirection.West:
                    return otherDirection == CardinalDirection.East;
                default:
                    // Only the first argument is range-checked: an undefined value here throws,
                    // while an undefined otherDirection simply yields false.
                    throw new ArgumentOutOfRangeException("direction");
            }
        }
    }
}
