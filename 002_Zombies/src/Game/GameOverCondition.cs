/*
 * Enumerates the ways a game can end, including a trial ending.
 */
namespace Belvefen.Zombies.Game
{
	internal enum GameOverCondition
	{
		Helipad,
		ZombieKills,
		ZombieGenocide,
		Defeat,
		TrialEnded
	}
}
