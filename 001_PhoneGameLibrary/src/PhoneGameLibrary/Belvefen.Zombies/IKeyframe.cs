/*
 * Keyframe contract: a keyframe exposes only its timestamp, as a float.
 */
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies
{
    public interface IKeyframe
    {
        float Timestamp { get; }
    }
}
