/*
 * Loads one named set of icon textures from the content folder at construction. The default and
 * small textures are loaded for every name, and the large on/off pair only for names not starting
 * with "player".
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies
{
    /// <summary>
    ///   Contains multiple sizes and states of icons containing token images
    ///   from the user interface.
    /// </summary>
    internal class TokenIcon
    {
        public Texture2D Default { get; protected set; }
        public Texture2D Small { get; protected set; }
        public Texture2D LargeOn { get; protected set; }
        public Texture2D LargeOff { get; protected set; }

        public TokenIcon(ContentManager content, string name)
        {
            Default = content.Load<Texture2D>(string.Format("icons/{0}", name));
            Small = content.Load<Texture2D>(string.Format("icons/{0}_mini", name));

            // For names starting with "player", LargeOn and LargeOff stay null, so callers must
            // not draw them.
            if (!name.StartsWith("player"))
            {
                LargeOn = content.Load<Texture2D>(string.Format("icons/{0}_lrg-on", name));
                LargeOff = content.Load<Texture2D>(string.Format("icons/{0}_lrg-off", name));
            }
        }
    }
}
