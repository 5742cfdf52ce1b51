/*
 * Abstract base for a model drawn in the world, holding a transform, audio emitter and colour
 * state. Heading, pitch, roll, position and scale mark a cached World matrix dirty, and World is
 * rebuilt only when read. Texture, alpha and the colours are pushed into the model's effects
 * through abstract Apply methods that subclasses implement. The constructor turns off the effects'
 * directional lights and sets defaults, and DrawMesh issues the draw calls once a subclass has set
 * the effect matrices.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Framework
{
	internal abstract class Prop : IDisposable
	{
		/// <summary>
		/// Shared by every Prop. It is taken from the first constructed prop's model, so that model
		/// needs at least one mesh with one part.
		/// </summary>
		static protected GraphicsDevice GraphicsDevice;
		private float _heading;
		private float _pitch;
		private float _roll;
		private Vector3 _position;
		private float _scale;
		private Matrix _world = Matrix.Identity;
		private bool _isWorldDirty = true;
		private Texture2D _texture;
		private Vector3 _ambientLightColor;
		private Vector3 _diffuseColor;
		private float _alpha;
		
		public Model Model
		{
			get;
			protected set;
		}
		
		public Texture2D Texture
		{
			get
			{
				return _texture;
			}
			set
			{
				_texture = value;
				// In the constructor this runs the subclass ApplyTexture before the subclass
				// constructor body, so overrides may only rely on base state.
				ApplyTexture();
			}
		}
		
		public AudioEmitter AudioEmitter
		{
			get;
			protected set;
		}
		
		public float Heading
		{
			get { return _heading; }
			set 
			{
				if (_heading != value) 
				{
					_heading = value;
					_isWorldDirty = true;
				}
			}
		}
		
		public float Pitch
		{
			get { return _pitch; }
			set 
			{
				if (_pitch != value) 
				{
					_pitch = value;
					_isWorldDirty = true;
				}
			}
		}
		
		public float Roll
		{
			get { return _roll; }
			set 
			{
				if (_roll != value) 
				{
					_roll = value;
					_isWorldDirty = true;
				}
			}
		}
		
		public Vector3 Position
		{
			get { return _position; }
			set 
			{
				if (_position != value)
				{
					_position = value;
					_isWorldDirty = true;
				}
			}
		}
		
		public float Scale
		{
			get { return _scale; }
			set
			{
				if (_scale != value)
				{
					_scale = value;
					_isWorldDirty = true;
				}
			}
		}
		
		public Matrix World
		{
			get
			{
				if (_isWorldDirty)
				{
					// Angles are radians. With XNA's row vectors the model is scaled first, then
					// rotated about X, Y and Z, then translated.
					_world = Matrix.CreateScale(_scale) * Matrix.CreateRotationX(_pitch) * Matrix.CreateRotationY(_heading) * Matrix.CreateRotationZ(_roll) * Matrix.CreateTranslation(_position);
					// The flag is cleared before World is read again below, so those nested reads
					// return the cached matrix and do not recurse.
					_isWorldDirty = false;
					AudioEmitter.Forward = World.Forward;
					AudioEmitter.Up = World.Up;
					AudioEmitter.Position = World.Translation;
				}
				return _world;
			}
			protected set
			{
				// A matrix set here skips the emitter update. It is replaced as soon as any
				// transform property changes.
				_world = value;
				_isWorldDirty = false;
			}
		}
		
		public Vector3 AmbientLightColor
		{
			get { return _ambientLightColor; }
			set
			{
				if (_ambientLightColor != value)
				{
					_ambientLightColor = value;
					ApplyAmbientLightColor();
				}
			}
		}
		
		public Vector3 DiffuseColor
		{
			get { return _diffuseColor; }
			set
			{
				// Unlike the other colour setters, this one applies even when the value is
				// unchanged.
				_diffuseColor = value;
				ApplyDiffuseColor();
			}
		}
		
		public float Alpha
		{
			get { return _alpha; }
			set
			{
				if (_alpha != value)
				{
					_alpha = value;
					ApplyAlpha();
				}
			}
		}
		
		public float DistanceSquared
		{
			set;
			get;
		}
		
		public Prop(Model model, Texture2D texture)
		{
			if (GraphicsDevice == null)
			{
				// The device is read through the first mesh part's vertex buffer, so it is set
				// once from whichever model comes first.
				GraphicsDevice = model.Meshes[0].MeshParts[0].VertexBuffer.GraphicsDevice;
			}
			
			Model = model;
			Texture = texture;
			AudioEmitter = new AudioEmitter();
			
			foreach (ModelMesh mesh in model.Meshes)
			{
				foreach (Effect effect in mesh.Effects)
				{
					// The cast throws if an effect does not implement IEffectLights. SetFog and
					// DisableFog rely on the same kind of cast to IEffectFog.
					IEffectLights iel = (IEffectLights)effect;
					
					// we want to apply our own lights to each mesh. if this is disabled then no lighting
					// calculations are made by XNA thus whatever color we assign to our mesh will not be
					// rendered. by disabling the directional lights the ambient color and diffuse color
					// calucations are performed in the vertex shader.
					// NOTE: you can experiment with ambient and / or specular lighting instead by enabling
					// XNA's integrated lighting.
					iel.DirectionalLight0.Enabled = false;
					iel.DirectionalLight1.Enabled = false;
					iel.DirectionalLight2.Enabled = false;
				}
			}
			
			// The backing fields start at zero, so these setters see a change and apply white.
			AmbientLightColor = Color.White.ToVector3();
			DiffuseColor = Color.White.ToVector3();
			
			Alpha = 1.0f;
			// Without this, _scale stays 0 and World would shrink the model to nothing.
			Scale = 1f;
			
			// init state
			ApplyAmbientLightColor();
			// These calls push the current values into the effects whether or not the setters
			// above found a change.
			ApplyDiffuseColor();
			ApplyAlpha();
		}
		
		public abstract void Update(GameTime gameTime);
		
		public abstract void Draw(Camera camera);
		
		public void DrawMesh(ModelMesh mesh)
		{
			// note: i do not share material or effect instances per above (due to matrices)
			// thus mesh parts will always be one until tweaking is required.
			ModelMeshPart part = mesh.MeshParts[0];			
			Effect effect = part.Effect;
			
			int passes = effect.CurrentTechnique.Passes.Count;
			
			// Every pass of the current technique rebinds the part's buffers and redraws the whole
			// part.
			for (int i = 0; i < passes; ++i)
			{
				effect.CurrentTechnique.Passes[i].Apply();
				
				// VertexOffset is passed with the buffer, so the start vertex in
				// DrawIndexedPrimitives is 0 relative to it.
				GraphicsDevice.SetVertexBuffer(part.VertexBuffer, part.VertexOffset);
				GraphicsDevice.Indices = part.IndexBuffer;
				GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, part.NumVertices, part.StartIndex, part.PrimitiveCount);				
			}
		}
		
		public virtual void SetFog(Vector3 color, float start, float end)
		{
			foreach (ModelMesh mesh in Model.Meshes)
			{
				foreach (Effect effect in mesh.Effects)
				{
					IEffectFog fog = (IEffectFog)effect;
					fog.FogColor = color;
					fog.FogStart = start;
					fog.FogEnd = end;
					fog.FogEnabled = true;
				}
			}
		}
		
		public void DisableFog()
		{
			foreach (ModelMesh mesh in Model.Meshes)
			{
				foreach (Effect effect in mesh.Effects)
				{
					IEffectFog fog = (IEffectFog)effect;
					fog.FogEnabled = false;
				}
			}
		}
		
		public void CopyPosition(Prop prop)
		{
			// Scale is not copied, only orientation and position.
			Heading = prop.Heading;
			Pitch = prop.Pitch;
			Roll = prop.Roll;
			Position = prop.Position;
		}
		
		protected abstract void ApplyTexture();
		
		protected abstract void ApplyAlpha();
		
		protected abstract void ApplyAmbientLightColor();
		
		protected abstract void ApplyDiffuseColor();
		
		~Prop()
		{
			// Runs only if Dispose was never called, since Dispose suppresses finalization.
			Dispose(false);
		}
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// Does nothing here. A subclass that holds resources overrides it and frees managed ones
		/// only when disposing is true.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
