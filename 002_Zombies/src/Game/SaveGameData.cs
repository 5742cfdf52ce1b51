/*
 * Holds a full saved game and a lighter summary of it. The summary carries the version, rule set,
 * turn count, last-played time and player details.
 */
using System;
using System.Collections.Generic;
using Belvefen.Zombies.Tutorial;

namespace Belvefen.Zombies.Game
{
	public struct SaveGameData
	{
		/// <summary>
		/// A struct cannot be null, so this flag marks whether the data holds a real save.
		/// </summary>
		public bool IsValid;

		public string Name;
		public int RandomSeed;
		public int DiceRolled;
		public int TurnCount;

		public List<PlayerSaveData> Players;
		public List<Phase> Phases;
		public List<MapTileSaveData> Map;
		public List<ZombieSaveData> Zombies;
		public List<string> MapDeck;
		public List<string> EventDeck;
		public List<string> EventDiscard;

		public int CurrentPlayer;
	}

	public struct SaveGameInfo
	{
		public bool IsValid;
		public string Version;
		public string Name;
		public string RuleSet;
		public int TurnCount;
		public DateTime LastPlayed;
		public List<PlayerInfo> Players;
	}
}
