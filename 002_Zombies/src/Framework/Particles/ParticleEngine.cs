using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Framework.Particles
{
	/// <summary>
	/// Owns the emitters of one scene and the vertex buffer they fill when drawing.
	/// </summary>
	public class ParticleEngine : IDisposable
	{
		// Largest particle count one emitter may have alive (blood explosions scale with the combat roll).
		public const int MaxParticlesPerEmitter = 1000;

		public static readonly Random Random = new Random();

		public GraphicsDevice GraphicsDevice { get; private set; }
		public BasicEffect BasicEffect { get; private set; }
		public VertexPositionColorTexture[] Vertices { get; private set; }
		public DynamicVertexBuffer VertexBuffer { get; private set; }
		public List<ParticleEmitter> Emitters { get; private set; }

		public ParticleEngine(GraphicsDevice graphicsDevice)
		{
			GraphicsDevice = graphicsDevice;
			BasicEffect = new BasicEffect(graphicsDevice);
			Emitters = new List<ParticleEmitter>();

			// Emitters only write position and colour: the quad corners' texture coordinates are fixed,
			// in the order the emitter writes them: (+,+) (-,+) (-,-) (+,-) (+,+) (-,-).
			Vertices = new VertexPositionColorTexture[MaxParticlesPerEmitter * 6];
			for (int i = 0; i < Vertices.Length; i += 6)
			{
				Vertices[i + 0].TextureCoordinate = new Vector2(1, 0);
				Vertices[i + 1].TextureCoordinate = new Vector2(0, 0);
				Vertices[i + 2].TextureCoordinate = new Vector2(0, 1);
				Vertices[i + 3].TextureCoordinate = new Vector2(1, 1);
				Vertices[i + 4].TextureCoordinate = new Vector2(1, 0);
				Vertices[i + 5].TextureCoordinate = new Vector2(0, 1);
			}

			VertexBuffer = new DynamicVertexBuffer(graphicsDevice, VertexPositionColorTexture.VertexDeclaration, Vertices.Length, BufferUsage.WriteOnly);
		}

		/// <summary>
		/// Creates an emitter; the caller adds it to Emitters when it should start.
		/// </summary>
		public ParticleEmitter CreateEmitter(EmitterParameters parameters)
		{
			var emitter = new ParticleEmitter(this);
			emitter.Initialize(parameters);
			return emitter;
		}

		public void DestroyEmitter(ParticleEmitter emitter)
		{
			Emitters.Remove(emitter);
			emitter.Dispose();
		}

		public void Update(GameTime gameTime)
		{
			for (int i = Emitters.Count - 1; i >= 0; i--)
			{
				ParticleEmitter emitter = Emitters[i];
				emitter.Update(gameTime);

				// Spent emitters (finite duration, no live particles) are dropped.
				if (!emitter.IsActive)
				{
					Emitters.RemoveAt(i);
					emitter.Dispose();
				}
			}
		}

		public void Draw(Camera camera)
		{
			if (Emitters.Count == 0)
			{
				return;
			}

			DepthStencilState depthStencilState = GraphicsDevice.DepthStencilState;
			RasterizerState rasterizerState = GraphicsDevice.RasterizerState;

			// Particles are tested against the scene but do not hide each other.
			GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
			GraphicsDevice.RasterizerState = RasterizerState.CullNone;

			foreach (ParticleEmitter emitter in Emitters)
			{
				emitter.Draw(camera);
			}

			GraphicsDevice.DepthStencilState = depthStencilState;
			GraphicsDevice.RasterizerState = rasterizerState;
		}

		public void Dispose()
		{
			foreach (ParticleEmitter emitter in Emitters)
			{
				emitter.Dispose();
			}
			Emitters.Clear();

			VertexBuffer.Dispose();
			BasicEffect.Dispose();
		}
	}
}
