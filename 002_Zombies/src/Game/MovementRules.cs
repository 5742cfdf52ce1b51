/*
 * Chooses whether movement follows the human rules or the zombie rules.
 */
namespace Belvefen.Zombies.Game
{
	internal enum MovementRules
	{
		Human,
		Zombie
	}
}
