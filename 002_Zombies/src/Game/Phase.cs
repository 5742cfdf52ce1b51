/*
 * Lists each turn phase, from pending and turn start through combat, movement and zombie movement.
 */
namespace Belvefen.Zombies.Game
{
	public enum Phase
	{
		None,
		Pending,
		BeginTurn,
		ResumeTurn,
		PlaceTile,
		CheckCombat,
		ImpendingDoom,
		RollForCombat,
		Combat,
		DrawEventCards,
		RollForMovement,
		Movement,
		RollForZombieMovement,
		ZombieMovement,
		EndTurn,
		Dying,
		UsingEventCard
	}
}
