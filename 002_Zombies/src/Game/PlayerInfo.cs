/*
 * Describes one player by name, brain, colours and signed-in flag, and is also used in save
 * summaries.
 */
using Microsoft.Xna.Framework;

namespace Belvefen.Zombies.Game
{
	public struct PlayerInfo
	{
		public string Name;
		public Brain Brain;
		public Color Color;
		public PlayerTokenColor TokenColor;
		public bool IsSignedInGamer;
	}
}
