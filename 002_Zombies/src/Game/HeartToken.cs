/*
 * A heart token that adds nothing to the Token base behaviour.
 */
namespace Belvefen.Zombies.Game
{
    class HeartToken : Token
    {
        public HeartToken(Map map) : base(map) { }
    }
}
