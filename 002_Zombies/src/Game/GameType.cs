/*
 * Enumerates the match types: pass-and-play, asynchronous multiplayer and survival horror.
 */
using Belvefen.Zombies.Rendering;
using Microsoft.Xna.Framework;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Tutorial;

namespace Belvefen.Zombies.Game
{
	internal enum GameType
	{
		PassAndPlay,
		AsynchronousMultiplayer,
		SurvivalHorror
	}
}
