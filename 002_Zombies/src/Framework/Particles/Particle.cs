#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
#endregion

namespace Belvefen.Zombies.Framework.Particles
{
  /// <summary>
  /// Describes a single particle.
  /// </summary>
  public class Particle
  {
    #region Fields

    // Cached particle state.
    float rotationSpeed;
    float sizeDelta;
    Vector4 colorDelta;
    #endregion


    #region Properties

        /// <summary>
        /// The texture used for this particle.
        /// </summary>
        public Texture2D Texture;

        /// <summary>
        /// The position in local space.
        /// </summary>
        public Vector3 Position;

        /// <summary>
        /// The rotation angle, in radians.
        /// </summary>
        public float Rotation;

        /// <summary>
        /// The scale size multiplier.
        /// </summary>
        public float Size;

        /// <summary>
        /// The draw color.
        /// </summary>
        public Vector4 Color;

        /// <summary>
        /// The velocity vector.
        /// </summary>
        public Vector3 Velocity;

        /// <summary>
        /// The gravity vector.
        /// </summary>
        public Vector3 Gravity;

        /// <summary>
        /// The lifespan.
        /// </summary>
        public TimeSpan Lifespan;
        #endregion


        #region Public Methods

        /// <summary>
        /// Each random value is drawn once here. Size and color then change linearly so they reach
        /// their end values as Lifespan runs out.
        /// </summary>
        public void Initialize(EmitterParameters parameters)
        {
          Texture = parameters.Texture;
          this.Lifespan = parameters.Lifespan.GetValue();
          this.Position = parameters.Position.GetValue();
          this.Rotation = parameters.Rotation.GetValue();
          this.Velocity = parameters.Velocity.GetValue();
          this.Gravity = parameters.Gravity.GetValue();
          rotationSpeed = parameters.RotationSpeed.GetValue();

          float startSize = parameters.StartSize.GetValue();
          float endSize = parameters.EndSize.GetValue();

          this.Size = startSize;
          // Rate per second: start size 1, end size 3 and a 2 s lifespan give 1 per second.
          this.sizeDelta = (endSize - startSize) / (float)this.Lifespan.TotalSeconds;

          Vector4 startColor = parameters.StartColor.GetValue();
          Vector4 endColor = parameters.EndColor.GetValue();
          
          this.Color = startColor;
          this.colorDelta = (endColor - startColor) / (float)this.Lifespan.TotalSeconds;
        }

        /// <summary>
        /// Lifespan counts down by game time and can go below zero; nothing here removes the
        /// particle.
        /// </summary>
        public void Update(GameTime gameTime)
        {
          float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
          // Position moves with the velocity from before this update's gravity is added.
          Position += Velocity * elapsed;
          Size += sizeDelta * elapsed;
          Color += colorDelta * elapsed;
          Velocity += Gravity;
          Rotation += rotationSpeed * elapsed;
          Lifespan -= gameTime.ElapsedGameTime;
        }

    #endregion
  }
}
