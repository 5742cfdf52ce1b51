/*
 * Handler signature taking a sender and activated-card event data.
 */
namespace Belvefen.Zombies.Game.Events
{
	internal delegate void ActivatedCardEventHandler(object sender, ActivatedCardEventArgs e);
}
