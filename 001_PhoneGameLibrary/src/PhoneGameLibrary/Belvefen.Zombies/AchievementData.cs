/*
 * Holds one achievement's key, display text, gamer point value and secret flag.
 */
namespace Belvefen.Zombies
{
    public struct AchievementData
    {
        public string Key;
        public string Name;
        public string Description;
        public int GamerPoints;
        public bool IsSecret;
    }
}
