/*
 * Queues game events in order and hands them out one at a time through a read index, which Clear
 * resets together with the list.
 */
using System.Collections.Generic;
using Belvefen.Zombies.Game.Events;

namespace Belvefen.Zombies.Game
{
	internal class GameLog
	{
		List<GameEvent> events;
		int index;
		
		public bool HasEventPending
		{
			get { return this.index < this.events.Count; }
		}
		
		public GameLog()
		{
			this.events = new List<GameEvent>();
		}
		
		public void Add(Player owner, GameEvent gameEvent)
		{
			gameEvent.Owner = owner;
			this.events.Add(gameEvent);
		}
		
		/// <summary>
		/// Each call moves past the returned event, so check HasEventPending first, since reading
		/// past the end of the list throws.
		/// </summary>
		public GameEvent GetNextEvent()
		{
			return this.events[this.index++];
		}
		
		public void Clear()
		{
			this.events.Clear();
			this.index = 0;
		}
		
		public void Save(GameOverEventArgs e)
		{
		}
	}
}
