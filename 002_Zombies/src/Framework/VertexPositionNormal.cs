/*
 * Declares a vertex format holding a position and a normal, with a matching declaration so the
 * graphics device can read buffers of these vertices.
 */
namespace Belvefen.Zombies.Framework
{
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.Graphics;
  using System.Runtime.InteropServices;

  [StructLayout(LayoutKind.Sequential)]
	struct VertexPositionNormal : IVertexType
  {
    /// <summary>
    /// Two Vector3 fields of 12 bytes each, so 24 bytes per vertex; the normal starts at byte
    /// offset 12.
    /// </summary>
    public const int SizeInBytes = 24;
    public Vector3 Position;
    public Vector3 Normal;
    public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
        new VertexElement(0, VertexElementFormat.Vector3,VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0));
    VertexDeclaration IVertexType.VertexDeclaration
    {
      get
      {
        return VertexPositionNormal.VertexDeclaration;
      }
    }
  }
}
