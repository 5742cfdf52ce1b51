/*
 * A coloured token on a map. The owner constructor takes the map from the player, while the
 * map-only constructor leaves Owner null.
 */
namespace Belvefen.Zombies.Game
{
    class PlayerToken : Token
    {
        public Player Owner { get; protected set; }
        public PlayerTokenColor Color { get; protected set; }
        
        public PlayerToken(Map map, PlayerTokenColor color) : base(map) { Color = color; }
        public PlayerToken(Player owner, PlayerTokenColor color) : this(owner.Map, color) { Owner = owner; }
    }
}
