/*
 * Two shared depth-stencil states: IgnoreDepth passes every depth test, and DepthEqual passes only
 * where depth equals the stored value.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Rendering
{
  static class CustomDepthStencilState
  {
    public static readonly DepthStencilState IgnoreDepth = new DepthStencilState() { DepthBufferFunction = CompareFunction.Always };
    public static readonly DepthStencilState DepthEqual = new DepthStencilState() { DepthBufferFunction = CompareFunction.Equal };

  }
}
