/*
 * Pairs a player with a zombie as combat event data. Private setters keep both fixed after
 * construction.
 */
namespace Belvefen.Zombies.Game.Events
{
    struct CombatEventArgs
    {
        public Player Player { get; private set; }
        public Zombie Zombie { get; private set; }

        public CombatEventArgs(Player player, Zombie zombie)
            : this()
        {
            this.Player = player;
            this.Zombie = zombie;
        }
    }
}
