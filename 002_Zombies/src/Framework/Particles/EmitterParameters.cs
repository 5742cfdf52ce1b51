/*
 * Bundles the settings for one particle emitter into a single value type: a texture, a blend state
 * and a duration, a set of EmitterProperty values for each particle attribute, and a particle cap.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Framework.Particles
{
	public struct EmitterParameters
	{
		public Texture2D Texture;
		public BlendState BlendState;
		public TimeSpan Duration;

		public EmitterProperty<int> EmitRate;
		public EmitterProperty<TimeSpan> Lifespan;
		public EmitterProperty<Vector3> Position;
		public EmitterProperty<float> Rotation;
		public EmitterProperty<Vector4> StartColor;
		public EmitterProperty<Vector4> EndColor;
		public EmitterProperty<float> StartSize;
		public EmitterProperty<float> EndSize;
		public EmitterProperty<Vector3> Velocity;
		public EmitterProperty<Vector3> Gravity;
		public EmitterProperty<float> RotationSpeed;

		/// <summary>
		/// This is a plain int, so an unset struct leaves the cap at zero.
		/// </summary>
		public int MaxParticles;
	}
}
