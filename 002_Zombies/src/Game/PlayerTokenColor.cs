/*
 * The six colours a player token can take.
 */
namespace Belvefen.Zombies.Game
{
	public enum PlayerTokenColor
	{
		Red,
		Orange,
		Yellow,
		Green,
		Blue,
		Black
	}
}
