/*
 * Water surface that scrolls its texture. Each frame it shifts the V coordinate of a CPU copy of
 * the vertices, and on draw it uploads that copy to a dynamic vertex buffer. The vertex array,
 * buffer and frame stamp are static, so every water prop shares the geometry read from the first
 * instance's model.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Rendering
{
	using Belvefen.Zombies.Framework;
	
	internal class WaterProp : StaticProp
	{
		const float WaterSpeed = 0.001f;
		static DynamicVertexBuffer vertexBuffer;
		static VertexPositionNormalTexture[] vertices;
		static TimeSpan movedAt = TimeSpan.MinValue;
		
		public WaterProp(Model model, Texture2D texture) : base(model, texture)
		{
			ModelMeshPart part = model.Meshes[0].MeshParts[0];
			
			// Later instances reuse the first model's vertices, so all water props must share that
			// mesh layout.
			if (vertices == null)
			{
				vertices = new VertexPositionNormalTexture[part.NumVertices];
				part.VertexBuffer.GetData<VertexPositionNormalTexture>(vertices);
			}
			
			if (vertexBuffer == null)
			{
				vertexBuffer = new DynamicVertexBuffer(GraphicsDevice, typeof(VertexPositionNormalTexture), part.NumVertices, BufferUsage.WriteOnly);
			}
		}
		
		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);
			
			// the vertices are shared by every water prop: they move once a frame
			if (gameTime.TotalGameTime == movedAt) return;
			movedAt = gameTime.TotalGameTime;
			
			// move texture by WaterSpeed * elapsed time.
			float amount = (float)(WaterSpeed * gameTime.ElapsedGameTime.TotalMilliseconds);
			
			// WaterSpeed is per millisecond. At 60 fps, 16.67 ms moves V by about 0.0167, one
			// texture unit per second.
			for (int i = 0; i < vertices.Length; ++i)
			{
				vertices[i].TextureCoordinate.Y -= amount;
			}
		}
		
		public override void Draw(Camera camera)
		{
			ModelMeshPart part = Model.Meshes[0].MeshParts[0];
			
			// Discard replaces the buffer contents on every draw, so each water prop re-uploads
			// the shared vertices.
			vertexBuffer.SetData<VertexPositionNormalTexture>(vertices, 0, vertices.Length, SetDataOptions.Discard);
			GraphicsDevice.SetVertexBuffer(vertexBuffer);
			GraphicsDevice.Indices = part.IndexBuffer;
			
			// set effect
			BasicEffect effect = part.Effect as BasicEffect;
			effect.World = World;
			effect.View = camera.View;
			effect.Projection = camera.Projection;
			// Only the first pass is applied. The vertex buffer is bound without the part's
			// VertexOffset.
			effect.CurrentTechnique.Passes[0].Apply();
			
			GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount);
		}
	}
}
