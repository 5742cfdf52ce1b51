/*
 * A token owned by a zombie and placed on that zombie's game map.
 */
namespace Belvefen.Zombies.Game
{
    class ZombieToken : Token
    {
        public Zombie Owner { get; protected set; }

        public ZombieToken(Zombie owner) : base(owner.Game.Map) { Owner = owner; }
    }
}
