/*
 * Declares a hint handler and its event data: a screen position that is set once, at construction.
 */
using Microsoft.Xna.Framework;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Microsoft.Xna.Framework.Content;
using Belvefen.Zombies.Rendering;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace Belvefen.Zombies
{
	internal delegate void HintEventHandler(object sender, HintEventArgs e);

	struct HintEventArgs
	{
		public Vector2 ScreenPosition { get; private set; }

		/// <summary>
		/// Chains to this() so the struct's fields are assigned before the property setter runs.
		/// </summary>
		public HintEventArgs(Vector2 screenPosition)
			: this()
		{
			ScreenPosition = screenPosition;
		}
	}
}
