/*
 * Saved state of one player: hand and in-play cards, board location, resources and statistics,
 * per-turn flags, and tutorial settings.
 */
using System.Collections.Generic;
using Belvefen.Zombies.Tutorial;

namespace Belvefen.Zombies.Game
{
	public struct PlayerSaveData
	{
		/// <summary>
		/// Each card is stored as EventCardSaveData, not as a live card object.
		/// </summary>
		public List<EventCardSaveData> Hand;
		public List<EventCardSaveData> CardsInPlay; 

		public Location Location;

		public int Hearts;
		public int Bullets;
		public int Trophies;
		public int TotalKills;
		public int Deaths;
		public int ZombiesKilled;
		public int TokensCollected;
		public int HeartsUsed;
		public int BulletsUsed;
		public bool HasPlayedEventCard;
		public int TurnsSinceLastDiscard;

		public int MovementRemaining;
		public int ZombiesLeftToMove;

		public bool SkipTurn;
		public bool SkipMovementPhase;
		public bool IsClaustrophobic;

		public bool CardTipsEnabled;
		public bool TutorialTipsEnabled;
		public List<TutorialTip> CompletedTips;
	}
}
