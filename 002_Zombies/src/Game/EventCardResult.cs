/*
 * Lists the outcomes of an attempt to play an event card, and holds the saved state of one card:
 * its key, flags, counters, owner and targets.
 */
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies.Game
{
	public enum EventCardResult
	{
		Played,
		NotPlayed,
		TooManyPlays,
		AlreadyInPlay,
		WrongLocation,
		RequiresTargetPlayer,
		OutOfPhase
	}

	public struct EventCardSaveData
	{
		public string Key;
		public bool WasActivated;
		public bool WasPlayed;
		public bool Discard;

		public int Counters;

		public int Owner;
		public int TargetPlayer;
		public string TargetCard;
	}
}
