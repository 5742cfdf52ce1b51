/*
 * Handler signature taking a sender and phase event data.
 */
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Game.Events
{
	internal delegate void PhaseEventHandler(object sender, PhaseEventArgs e);
}
