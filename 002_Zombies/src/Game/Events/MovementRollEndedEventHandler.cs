/*
 * Handler signature taking a sender and movement-roll-ended data.
 */
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Game.Events
{
	internal delegate void MovementRollEndedEventHandler(object sender, MovementRollEndedEventArgs e);
}
