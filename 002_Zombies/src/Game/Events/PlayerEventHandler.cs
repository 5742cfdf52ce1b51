/*
 * Handler signature taking a sender and player event data.
 */
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Game.Events
{
	internal delegate void PlayerEventHandler(object sender, PlayerEventArgs e);
}
