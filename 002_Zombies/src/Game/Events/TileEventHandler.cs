/*
 * Handler signature taking a sender and tile event data.
 */
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Game.Events
{
	internal delegate void TileEventHandler(object sender, TileEventArgs e);
}
