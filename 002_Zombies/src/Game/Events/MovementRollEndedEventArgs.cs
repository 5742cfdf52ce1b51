/*
 * Reports, when a movement roll ends, whether movement was skipped.
 */
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Game.Events
{
    internal struct MovementRollEndedEventArgs
    {
        public bool MovementSkipped { get; private set; }

        /// <summary>
        /// A struct must chain to this() before it can assign an auto-property.
        /// </summary>
        public MovementRollEndedEventArgs(bool movementSkipped)
            : this()
        {
            this.MovementSkipped = movementSkipped;
        }
    }
}
