/*
 * Handler signature taking a sender and game-over event data.
 */
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Game.Events
{
	internal delegate void GameOverEventHandler(object sender, GameOverEventArgs e);
}
