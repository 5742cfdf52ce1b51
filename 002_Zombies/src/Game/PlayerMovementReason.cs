/*
 * Records why a player moved: by their own choice, through death, or by an event card.
 */
namespace Belvefen.Zombies.Game
{
	internal enum PlayerMovementReason
	{
		Self,
		Death,
		EventCard
	}
}
