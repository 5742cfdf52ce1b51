/*
 * Describes a vertex that holds only a two-float texture coordinate at offset 0, which makes each
 * vertex 8 bytes, and gives that layout to XNA through IVertexType.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Framework
{
    struct VertexTexture : IVertexType
    {
        public const int SizeInBytes = 8;
        public Vector2 TextureCoordinate;
		public static VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)
        );
 
        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }
    }
}
