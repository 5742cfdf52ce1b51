/*
 * Handler signature passing the sender and the location held before the change.
 */
namespace Belvefen.Zombies.Game
{
	internal delegate void LocationChangedEventHandler(object sender, Location previous);
}
