/*
 * Tracks which kind of token is being placed: none, zombies, hearts or bullets.
 */
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Rendering;
using Belvefen.Zombies.Framework;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;

namespace Belvefen.Zombies.Views
{
	internal enum PlaceTokensState
	{
		None,
		Zombies,
		Hearts,
		Bullets
	}
}
