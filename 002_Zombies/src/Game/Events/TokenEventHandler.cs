/*
 * Handler signature taking a sender and token event data.
 */
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Game.Events
{
	internal delegate void TokenEventHandler(object sender, TokenEventArgs e);
}
