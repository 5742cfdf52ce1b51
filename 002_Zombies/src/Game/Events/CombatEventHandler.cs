/*
 * Handler signature taking a sender and combat event data.
 */
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Game.Events
{
	internal delegate void CombatEventHandler(object sender, CombatEventArgs e);
}
