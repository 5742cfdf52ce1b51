/*
 * Holds the player, target player and event card for an activated-card event. Protected setters
 * stop outside code from changing them.
 */
namespace Belvefen.Zombies.Game.Events
{
    class ActivatedCardEventArgs
    {
        public EventCard Card { get; protected set; }
        public Player Player { get; protected set; }
        public Player Target { get; protected set; }

        public ActivatedCardEventArgs(Player player, Player target, EventCard card)
        {
            Card = card;
            Target = target;
            Player = player;
        }
    }
}
