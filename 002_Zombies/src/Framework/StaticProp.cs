using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Framework
{
	// a "prop" is a piece of scenery that will be used in a minimum of
	// two locations.  this prop object represents a base class for use
	// by all prop types.  to create different a different behavioral
	// form a prop, make subclasses of this class.
	internal class StaticProp : Prop
	{
		/// <summary>
		/// Scenery with no per-frame behavior. Every effect in its model must be a BasicEffect,
		/// because each foreach casts to it and throws otherwise.
		/// </summary>
		public StaticProp(Model model, Texture2D texture) : base(model, texture)
		{
		}
		
		public override void Update(Microsoft.Xna.Framework.GameTime gameTime)
		{
		}
		
		public override void Draw(Camera camera)
		{
			Matrix view = camera.View;
			Matrix projection = camera.Projection;
			
			// basic effect (from builtin content) is pretty simple. assigning a texture
			// will allow basic texture mapping, Alpha allows for an alpha standard alpha
			// channel blend to support fades, AmbientLightColor is a color we apply in
			// addition to the texture colors, and DiffuseColor is an overall color
			// attenuation.
			
			// loop through the meshes in my model
			foreach (ModelMesh mesh in Model.Meshes)
			{
				// set the world view projection matrix
				foreach (BasicEffect effect in mesh.Effects)
				{
					// Reading World may rebuild the matrix and move the AudioEmitter. It is reused
					// from the cache after the first effect.
					effect.World = World;
					effect.View = view;
					effect.Projection = projection;
				}
				
				// optimized custom method
				DrawMesh(mesh);
			}
		}
		
		protected override void ApplyTexture()
		{
			foreach (ModelMesh mesh in Model.Meshes)
			{
				foreach (BasicEffect effect in mesh.Effects)
				{					
					// Texturing is switched on even when Texture is null.
					effect.TextureEnabled = true;
					effect.Texture = Texture;
				}
			}
		}
		
		protected override void ApplyAlpha()
		{
			foreach (ModelMesh mesh in Model.Meshes)
			{
				foreach (BasicEffect effect in mesh.Effects)
				{
					effect.Alpha = Alpha;
				}
			}
		}
		
		protected override void ApplyAmbientLightColor()
		{
			foreach (ModelMesh mesh in Model.Meshes)
			{
				foreach (BasicEffect effect in mesh.Effects)
				{
					effect.AmbientLightColor = AmbientLightColor;
				}
			}
		}
		
		protected override void ApplyDiffuseColor()
		{
			foreach (ModelMesh mesh in Model.Meshes)
			{
				foreach (BasicEffect effect in mesh.Effects)
				{
					effect.DiffuseColor = DiffuseColor;
				}
			}
		}
	}
}
