/*
 * Declares a sound-request handler and its event data, which carries no fields.
 */
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;

namespace Belvefen.Zombies.Game
{
	internal delegate void PlaySoundEventHandler(object sender, PlaySoundEventArgs e);

	internal class PlaySoundEventArgs : System.EventArgs
	{
	}
}
