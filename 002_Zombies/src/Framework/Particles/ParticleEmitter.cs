/*
 * Simulates and renders one group of camera-facing particles. Initialize installs the parameters
 * and activates the emitter; each Update emits new particles up to the cap, advances and retires
 * old ones and refits BoundingBox; Draw then turns each live particle into a textured, tinted quad
 * written into the engine's shared vertex array and buffer. Retired particles go onto a stack
 * shared by every emitter, and CreateParticle reuses them before allocating new ones. IsActive
 * drops to false once a nonzero Duration has passed and every particle has died.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Framework.Particles
{
	public class ParticleEmitter : IDisposable
	{
		public EmitterParameters Parameters;

		public readonly ParticleEngine ParticleEngine;
		/// <summary>
		/// Scratch corners of one quad, shared by all emitters and overwritten for each particle in
		/// Draw.
		/// </summary>
		private static Vector3 [] verts = new Vector3 [4];
		
		private readonly List<Particle> liveParticles;
		/// <summary>
		/// Static pool, so a particle that dies in one emitter can be reused by any other emitter.
		/// </summary>
		private static readonly Stack<Particle> deadParticles = new Stack<Particle>();

		private BasicEffect effect;

		public BoundingBox BoundingBox;

		private TimeSpan age;
		public bool IsActive { get; protected set; }

		public ParticleEmitter(ParticleEngine particleEngine)
		{
			this.ParticleEngine = particleEngine;

			this.BoundingBox = new BoundingBox();

			this.liveParticles = new List<Particle>();

			// Cloned so that setting this emitter's texture, view and projection leaves the
			// engine's effect and other emitters untouched.
			this.effect = (BasicEffect) particleEngine.BasicEffect.Clone();
			this.effect.TextureEnabled = true;

			this.effect.VertexColorEnabled = true;
			this.effect.World = Matrix.Identity;

			this.effect.Alpha = 1f;
			this.effect.AmbientLightColor = Color.White.ToVector3();
			this.effect.DiffuseColor = Color.White.ToVector3();
		}

		public void Initialize(EmitterParameters parameters)
		{
			this.Parameters = parameters;
			this.age = TimeSpan.Zero;
			this.IsActive = true;
		}

		public void Destroy()
		{
			ParticleEngine.DestroyEmitter(this);
		}

		public void Dispose()
		{
			this.liveParticles.Clear();
			this.IsActive = false;
			this.effect.Dispose();
		}

		public void Update(GameTime gameTime)
		{
			// A zero Duration means the emitter keeps emitting with no end.
			if (this.age < this.Parameters.Duration || this.Parameters.Duration == TimeSpan.Zero)
			{
				if (this.liveParticles.Count < this.Parameters.MaxParticles)
				{
					// Tops up to the cap without going past it: with MaxParticles 100, 95 alive
					// and EmitRate giving 10, only 5 are emitted.
					int particlesToEmit = Math.Min(this.Parameters.MaxParticles - this.liveParticles.Count, this.Parameters.EmitRate.GetValue());
					this.EmitParticles(particlesToEmit);
				}
			}

			if (this.liveParticles.Count != 0)
			{
				// Seeds the box from a particle position, so the box can shrink when particles
				// move away instead of only growing.
				this.BoundingBox.Min = this.BoundingBox.Max = this.liveParticles[0].Position;

				// Walks backward so RemoveAt(i) doesn't shift particles that haven't been visited
				// yet.
				for (int i = this.liveParticles.Count - 1; i >= 0; i--)
				{
					Particle p = this.liveParticles[i];
					p.Update(gameTime);
					if (p.Lifespan > TimeSpan.Zero)
					{
						// Pads each position by half the particle size so the whole quad lies
						// inside the box.
						var padding = new Vector3(p.Size / 2);
						this.BoundingBox.Min = Vector3.Min(this.BoundingBox.Min, p.Position - padding);
						this.BoundingBox.Max = Vector3.Max(this.BoundingBox.Max, p.Position + padding);
					}
					else
					{
						this.liveParticles.RemoveAt(i);
						deadParticles.Push(p);
					}
				}
			}

			this.age += gameTime.ElapsedGameTime;
			// Turns off only after emission has ended and the last particle has died; a zero
			// Duration keeps the emitter active.
			if (this.Parameters.Duration != TimeSpan.Zero && this.age >= this.Parameters.Duration && this.liveParticles.Count == 0)
				this.IsActive = false;
		}

		public void Draw(Camera camera)
		{
			if (this.liveParticles.Count == 0) return;

			VertexPositionColorTexture[] vertices = ParticleEngine.Vertices;
			DynamicVertexBuffer vertexBuffer = ParticleEngine.VertexBuffer;

			Matrix world;
			Matrix worldInverted;
			Vector3 tempVec3 = new Vector3();

			for (int i = 0; i < this.liveParticles.Count; i++)
			{
				Particle currentParticle = this.liveParticles[i];
				Color particleColor = new Color(currentParticle.Color);

				// Six vertices per particle: triangles (0,1,2) and (0,2,3), which share corners 0
				// and 2.
				int verticesBase = i * 6;
				vertices[verticesBase + 0].Color = particleColor;
				vertices[verticesBase + 1].Color = particleColor;
				vertices[verticesBase + 2].Color = particleColor;
				vertices[verticesBase + 3].Color = particleColor;
				vertices[verticesBase + 4].Color = particleColor;
				vertices[verticesBase + 5].Color = particleColor;

				// Half the size gives the corners: Size 2 puts them at (1,1), (-1,1), (-1,-1) and
				// (1,-1).
				float sizeFactor = currentParticle.Size / 2;
				float negFactor = -sizeFactor;

				tempVec3.X = sizeFactor;
				tempVec3.Y = sizeFactor;
				verts[0] = tempVec3;

				tempVec3.X = negFactor;
				tempVec3.Y = sizeFactor;
				verts[1] = tempVec3;

				tempVec3.X = negFactor;
				tempVec3.Y = negFactor;
				verts[2] = tempVec3;

				tempVec3.X = sizeFactor;
				tempVec3.Y = negFactor;
				verts[3] = tempVec3;

				// Spins the quad in its own plane, then a billboard basis turns Forward toward the
				// camera with Right kept horizontal, and the translation moves the quad to the
				// particle.
				Matrix.CreateRotationZ(currentParticle.Rotation, out world);
				Matrix.CreateTranslation(ref currentParticle.Position, out worldInverted);
				worldInverted.Forward = Vector3.Normalize(camera.Position - currentParticle.Position);
				worldInverted.Right = Vector3.Normalize(Vector3.Cross(Vector3.Up, worldInverted.Forward));
				worldInverted.Up = Vector3.Cross(worldInverted.Forward, worldInverted.Right);
				Matrix.Multiply(ref world, ref worldInverted, out worldInverted);

				Vector3.Transform(verts, ref worldInverted, verts);

				vertices[verticesBase + 0].Position = verts[0];
				vertices[verticesBase + 1].Position = verts[1];
				vertices[verticesBase + 2].Position = verts[2];
				vertices[verticesBase + 3].Position = verts[3];
				vertices[verticesBase + 4].Position = verts[0];
				vertices[verticesBase + 5].Position = verts[2];
			}

			// Uploads only the vertices written this frame; Discard lets the driver supply fresh
			// memory instead of waiting on the previous draw.
			vertexBuffer.SetData(vertices, 0, this.liveParticles.Count * 6, SetDataOptions.Discard);

			GraphicsDevice device = this.ParticleEngine.GraphicsDevice;
			device.BlendState = this.Parameters.BlendState;
			device.SetVertexBuffer(vertexBuffer);

			this.effect.Texture = this.Parameters.Texture;
			this.effect.View = camera.View;
			this.effect.Projection = camera.Projection;
			
			this.effect.CurrentTechnique.Passes[0].Apply();
			// Two triangles per particle.
			device.DrawPrimitives(PrimitiveType.TriangleList, 0, this.liveParticles.Count * 2);

			// Leaves no vertex buffer bound after this draw.
			device.SetVertexBuffer(null);
		}

		private void EmitParticles(int count)
		{
			for (int i = 0; i < count; i++)
				this.liveParticles.Add(this.CreateParticle());
		}

		private Particle CreateParticle()
		{
			Particle p;
			// Pops a pooled particle when one exists; Initialize resets it from the current
			// parameters in either case.
			if (deadParticles.Count > 0)
				p = deadParticles.Pop();
			else
				p = new Particle();
			p.Initialize(this.Parameters);
			return p;
		}
	}
}
