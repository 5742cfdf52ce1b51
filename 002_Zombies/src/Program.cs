/*
 * Runs the game and disposes it once Run returns.
 */
namespace Belvefen.Zombies
{
    public static class Program
    {
        public static void Main()
        {
            using (var game = new XnaGame())
                game.Run();
        }
    }
}
