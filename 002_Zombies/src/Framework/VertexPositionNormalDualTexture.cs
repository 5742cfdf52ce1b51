using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Framework
{
    /// <summary>
    /// Vertex structure that stores 3D position, surface normal, and two sets of texture coordinates.
    /// </summary>
    struct VertexPositionNormalDualTexture : IVertexType
    {
        /// <summary>
        /// Vertex's 3D position.
        /// </summary>
        public Vector3 Position;

        /// <summary>
        /// Vertex's surface normal.
        /// </summary>
        public Vector3 Normal;

        /// <summary>
        /// Vertex's primary texture coordinate, relative to the diffuse texture.
        /// </summary>
        public Vector2 TextureCoordinate;

        /// <summary>
        /// Vertex's secondary texture coodinate, for optional use.
        /// </summary>
        public Vector2 TextureCoordinate2;

        /// <summary>
        /// Size of this vertex structure, in bytes.
        /// </summary>
        public const int SizeInBytes = 40;
  
        /// <summary>
        /// VertexDeclaration object, which contains information about the vertex elements. 
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
            new VertexElement(32, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1)
        );

        // Implement IVertexType
        VertexDeclaration IVertexType.VertexDeclaration { get { return VertexDeclaration; } }
    }
}
