/*
 * Handler signature taking a sender and played-card event data.
 */
using Belvefen.Zombies.Game;


namespace Belvefen.Zombies.Game.Events
{
	internal delegate void PlayedCardEventHandler(object sender, PlayedCardEventArgs e);
}
