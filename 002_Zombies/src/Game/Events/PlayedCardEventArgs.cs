using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Game.Events
{
	/// <summary>
	/// Event data for a <see cref="Card" /> being played.
	/// </summary>
	internal class PlayedCardEventArgs
	{		
		public EventCard Card { get; protected set; }
		public Player Player { get; protected set; }
		/// <summary>
		/// Target is set independently of Player. Protected setters mean only this class or its
		/// subclasses can change either property.
		/// </summary>
		public Player Target { get; protected set; }
		
		/// <summary>
		/// Creates a new instance of the <see cref="PlayedCardEventArgs" /> class.
		/// </summary>
		public PlayedCardEventArgs(Player player, Player target, EventCard card)
		{
			this.Player = player;
			this.Target = target;
			this.Card = card;
		}
	}
}
