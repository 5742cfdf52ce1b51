/*
 * Provides a shared blend state under which draws write to no colour channel.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Rendering
{
    internal static class CustomBlendState
    {
        public static readonly BlendState ColorWriteDisabled = new BlendState { ColorWriteChannels = ColorWriteChannels.None };
    }
}
