/*
 * Handler signature taking a sender and event-card event data.
 */
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Game.Events
{
	internal delegate void EventCardEventHandler(object sender, EventCardEventArgs e);
}
