/*
 * Handler signature taking a sender and message event data.
 */
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Game.Events
{
	internal delegate void MessageEventHandler(object sender, MessageEventArgs e);
}
