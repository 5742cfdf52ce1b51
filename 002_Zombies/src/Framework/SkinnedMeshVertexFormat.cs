/*
 * Pairs the struct's sequentially laid out fields with a VertexDeclaration whose byte offsets must
 * match them, so vertex buffers of this struct are read correctly.
 */
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace Belvefen.Zombies.Framework
{
    /// <summary>
    /// Vertex format for skinned meshes: position, bone blend indices and weights,
    /// normal and texture coordinate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SkinnedMeshVertexFormat : IVertexType
    {
        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }

        /// <summary>
        /// This is the sum of the element sizes: 12 position + 4 blend indices + 16 weights + 12
        /// normal + 8 texture coordinate = 52.
        /// </summary>
        public const int SizeInBytes = 52;

        public Vector3 Position;
        public Byte4 BlendIndices;
        public Vector4 BlendWeight;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;

        /// <summary>
        /// Offsets follow field order under sequential layout, and each is the previous offset plus
        /// the previous element's size, e.g. 16 + 16 = 32 for Normal.
        /// </summary>
        public static VertexDeclaration VertexDeclaration = new VertexDeclaration
        (
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Byte4, VertexElementUsage.BlendIndices, 0),
            new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0),
            new VertexElement(32, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(44, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)
        );
    }
}
