/*
 * Animated prop that starts either a looping "idle" clip with no callback or any named clip with a
 * chosen style and callback; a static shadow prop is shared by every instance.
 */
using Belvefen.Zombies.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Rendering
{
    internal class TokenProp : AnimatedProp
    {
        public static StaticProp Shadow;

        public TokenProp(Model model, Texture2D texture) : base(model, texture){}

        public void Idle()
        {
            AnimationPlayer.StartClip("idle", SkinnedModel.AnimationStyle.Looped, null);
        }

        public void SetAnimation(string name, SkinnedModel.AnimationStyle style, System.Action callback)
        {
            AnimationPlayer.StartClip(name, style, callback);
        }
    }

}
