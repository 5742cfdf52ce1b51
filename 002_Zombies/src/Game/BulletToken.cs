/*
 * A token kind with no behaviour beyond the shared Token base.
 */
namespace Belvefen.Zombies.Game
{
    class BulletToken : Token
    {
        public BulletToken(Map map) : base(map) { }
    }
}
