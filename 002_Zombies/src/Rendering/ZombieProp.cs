/*
 * Draws a zombie token on the map with its pedestal, an optional per-animation overlay and an
 * optional fire particle emitter. When the token changes cell, it plays the move clip, turns
 * toward the new cell, and shifts itself and any human props in the old and new cells so tokens
 * sharing a cell sit side by side. The shift lives in offset, which eases toward desiredOffset in
 * Update and is added only while drawing and in bone positions. Every clip goes through
 * SetAnimation, which keeps the pedestal and the chosen overlay in step with the character. Idle
 * passes itself as the clip-end callback, so idle clips keep chaining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Framework.Particles;
using Belvefen.Zombies.Game;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Rendering
{
  class ZombieProp : AnimatedProp
  {
    /// <summary>
    /// Stored once so every idle clip hands the same delegate back as its completion callback,
    /// which makes Idle run again when the clip ends.
    /// </summary>
    public readonly Action IdleDelegate;

    MapRenderer mapRenderer;

    /// <summary>
    /// Current sideways shift within the cell; added to Position only during Draw.
    /// </summary>
    public Vector3 offset;
    Vector3 desiredOffset;
    AnimatedProp pedestal;
    /// <summary>
    /// The entry of effects that has a clip for the current animation, or null if none does.
    /// </summary>
    AnimatedProp effect;
    List<AnimatedProp> effects;

    ParticleEmitter fireEmitter;
    

    public ZombieToken Token { get; protected set; }
    public string CurrentAnimation { get; protected set; }
    public bool IsFireEmitterActive { get; protected set; }

		public const int MinSpawnTime = 1;
		public const int MaxSpawnTime = 1440;

    public static class Animation
    {
      public static string Attack = "attack";
      public static string Death = "death";
      public static string AlternateDeath = "death2";
      public static string Move = "move";
      public static string Idle = "idle1";
      public static string AlternateIdle = "idle2";
      
    }

		public ZombieProp(ZombieToken token, AnimatedProp character, AnimatedProp pedestal, MapRenderer mapRenderer)
			: base(character.Model, character.Texture)
		{
			this.mapRenderer = mapRenderer;
			if (token != null)
			{
				Token = token;
				Token.LocationChanged += Token_LocationChanged;
				// Passing the same cell twice gives a zero direction, which SlideOut turns into
				// (1,1), so humans already in the cell get pushed to one diagonal.
				SlideTokensOut(Token.Cell, Token.Cell);
				UpdatePosition();
			}

			this.pedestal = new AnimatedProp(pedestal.Model, pedestal.Texture);

			effects = new List<AnimatedProp>();
			// IdleDelegate must be set before Idle runs, because Idle passes it to SetAnimation as
			// the callback.
			IdleDelegate = Idle;
			Idle();
		}

    public override void Update(GameTime gameTime)
    {
      base.Update(gameTime);
      pedestal.Update(gameTime);
      if (effect != null)
      {
        effect.Update(gameTime);
      }

      if (offset != desiredOffset)
      {
        // Each frame moves the offset toward its target by MapRenderer.TokenSlideSpeed times the
        // elapsed milliseconds.
        offset = Vector3.Lerp(offset, desiredOffset, MapRenderer.TokenSlideSpeed * (float)gameTime.ElapsedGameTime.TotalMilliseconds);
      }

      if (fireEmitter != null)
      {
        // Uses the overridden bone lookup, so the fire follows the root bone including the slide
        // offset.
        fireEmitter.Parameters.Position.BaseValue = GetBoneWorldPosition("root");
      }
    }

    public override void Draw( Camera camera )
    {
      // The offset is added only for drawing and taken off again at the end, so the stored
      // Position stays the cell position.
      Position += offset;
      base.Draw( camera );

      pedestal.Heading = Heading;

      pedestal.Position = Position;
      pedestal.Texture = Texture;
      pedestal.DiffuseColor = DiffuseColor;
      pedestal.Alpha = Alpha;
      pedestal.Delay = Delay;
      pedestal.Draw( camera );

      if( effect != null )
      {
        // Blend and rasterizer states are saved and restored so the overlay's alpha blending and
        // no culling affect only the overlay.
        BlendState preBlend = GraphicsDevice.BlendState;
        RasterizerState preRasterizer = GraphicsDevice.RasterizerState;
        GraphicsDevice.BlendState = BlendState.AlphaBlend;
        GraphicsDevice.RasterizerState = RasterizerState.CullNone;

        effect.Heading = Heading;
        effect.Position = Position;
        effect.DiffuseColor = DiffuseColor;
        effect.Alpha = Alpha;
        effect.Delay = Delay;
        effect.Draw( camera );

        GraphicsDevice.BlendState = preBlend;
        GraphicsDevice.RasterizerState = preRasterizer;
      }

      Position -= offset;
    }

    public void AddEffect(AnimatedProp effect)
    {
      // A new prop is built from the model and texture, so this zombie's overlay gets its own
      // animation player.
      effects.Add( new AnimatedProp( effect.Model, effect.Texture ) );
    }

    public void Idle()
    {
      // Plain idling applies when there is no token, when neither game flag is set, or when the
      // owner is in combat; a running marbles or food-source cycle first plays its end clip, whose
      // callback returns here.
      if( Token == null || (!Token.Owner.Game.NoZombiesMove && !Token.Owner.Game.AlternateFoodSource) || Token.Owner.IsInCombat )
      {
        if( CurrentAnimation == "marbles_cycle" )
        {
          SetAnimation( "marbles_end", SkinnedModel.AnimationStyle.Instant, IdleDelegate );
        }
        else if( CurrentAnimation == "alternate_food_source_cycle" )
        {
          SetAnimation( "alternate_food_source_end", SkinnedModel.AnimationStyle.Instant, IdleDelegate );
        }
        else
        {
          // Random.Next(5) returns 0 to 4, so the alternate idle plays about one time in five.
          string animation = ZombiesGame.Random.Next( 5 ) == 0 ? Animation.AlternateIdle : Animation.Idle;
          SetAnimation( animation, SkinnedModel.AnimationStyle.Instant, IdleDelegate );
        }
      }
      else if( Token.Owner.Game.NoZombiesMove )
      {
        // The intro plays once; after that, each time the cycle ends it is restarted.
        if( CurrentAnimation == "marbles_intro" || CurrentAnimation == "marbles_cycle" )
        {
          SetAnimation( "marbles_cycle", SkinnedModel.AnimationStyle.Instant, IdleDelegate );
        }
        else
        {
          SetAnimation( "marbles_intro", SkinnedModel.AnimationStyle.Instant, IdleDelegate );
        }
      }
      else if( Token.Owner.Game.AlternateFoodSource )
      {
        if( CurrentAnimation == "alternate_food_source_intro" || CurrentAnimation == "alternate_food_source_cycle" )
        {
          SetAnimation( "alternate_food_source_cycle", SkinnedModel.AnimationStyle.Instant, IdleDelegate );
        }
        else
        {
          SetAnimation( "alternate_food_source_intro", SkinnedModel.AnimationStyle.Instant, IdleDelegate );
        }
      }


    }

    public void SetAnimation( string name, SkinnedModel.AnimationStyle style)
    {
      SetAnimation( name, style, null );
    }

    public void SetAnimation( string name, SkinnedModel.AnimationStyle style, Action callback )
    {
      CurrentAnimation = name;
      AnimationPlayer.StartClip( name, style, callback );
      pedestal.AnimationPlayer.StartClip( name, style );
      // The pedestal is moved to the character's current clip time so both stay in sync.
      pedestal.AnimationPlayer.Update( AnimationPlayer.CurrentTime, false );

      switch( name )
      {
        case "spawn":
          if( Token == null )
            ZombiesGame.ActiveGame.PlaySoundEvent( "zombie_spawn", null, Delay );
          else
            ZombiesGame.ActiveGame.PlaySoundEvent( "zombie_spawn", AudioEmitter, Delay );
          break;
      }

      // The first effect that has a clip with this name is used; other animations play with no
      // overlay.
      effect = null;
      foreach( AnimatedProp prop in effects )
      {
        if( prop.SkinningData.AnimationClips.ContainsKey( name ) )
        {
          effect = prop;
          break;
        }
      }
      if( effect != null )
      {
        effect.AnimationPlayer.StartClip( name, style );
        effect.AnimationPlayer.Update( AnimationPlayer.CurrentTime, false );
      }
    }

    #region "Brother from another mother!" motif

    public void SlideIn()
    {
      desiredOffset = Vector3.Zero;
    }

    public Vector3 SlideOut( Cell comingFromCell )
    {

      // The offset is worked out only while the token is centred, so repeated calls return the
      // same side until SlideIn resets it.
      if( desiredOffset == Vector3.Zero )
      {

        // Direction runs from the previous cell to this one, and a zero axis becomes 1. For
        // example, from (3,4) to (3,5) gives (0,1), then (1,1), so the offset is SharedCellOffset
        // on both X and Z.
        Vector2 direction = Token.Cell.Location.ToVector2() - comingFromCell.Location.ToVector2();

        if( direction.X == 0 )
          direction.X = 1;
        if( direction.Y == 0 )
          direction.Y = 1;

        desiredOffset = new Vector3( MapRenderer.SharedCellOffset * direction.X, 0, MapRenderer.SharedCellOffset * direction.Y );
      }

      return desiredOffset;
    }

    public void SlideSelfOut( Vector3 othersOffset )
    {
      desiredOffset = -othersOffset;
    }

    #endregion

    public override Vector3 GetBoneWorldPosition( string bone )
    {
      // Includes the slide offset, so anything attached to a bone matches where the model is
      // drawn.
      return base.GetBoneWorldPosition( bone ) + offset;
    }

    public void AddFireEmitter( ParticleEngine particleEngine )
    {
      // The flag stops a second emitter being created while one is already in the engine.
      if( IsFireEmitterActive == false )
      {
        fireEmitter = particleEngine.CreateEmitter( mapRenderer.FireEmitterParams );
        particleEngine.Emitters.Add( fireEmitter );
        IsFireEmitterActive = true;
      }
    }

    public void RemoveFireEmitter()
    {
      if( IsFireEmitterActive == true )
      {
        // Only detaches the emitter from the engine; the object stays in fireEmitter until Dispose
        // destroys it.
        fireEmitter.ParticleEngine.Emitters.Remove( fireEmitter );
        IsFireEmitterActive = false;
      }
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing )
      {
        if( Token != null )
        {
          Token.LocationChanged -= Token_LocationChanged;
          // Human props are slid back to centre only when the cell reports no zombie.
          if( !Token.Cell.HasZombie )
          {
            SlideTokensIn( Token.Cell );
          }
        }
        RemoveFireEmitter();

        if( fireEmitter != null )
        {
          fireEmitter.Destroy();
          fireEmitter = null;
        }
      }

      base.Dispose( disposing );
    }

    void UpdatePosition()
    {
      Position = GetDestination();
    }

    public Vector3 GetDestination()
    {
      return MapRenderer.GetPosition( Token );
    }

    void SlideTokensIn( Cell cell )
    {
      // If another zombie token is still in the cell, the humans stay slid out.
      foreach( Token token in cell.Tokens )
      {
        if( token is ZombieToken && token != Token )
        {
          return;
        }
      }
      foreach( Token token in cell.Tokens )
      {
        if( token is PlayerToken )
        {
          HumanProp prop = mapRenderer.GetProp( ( token as PlayerToken ).Owner );
          prop.SlideIn();
        }
      }
    }

    void SlideTokensOut( Cell cell, Cell comingFromCell )
    {
      // With several human tokens, othersOffset ends as the offset of the last one that has a
      // prop.
      bool othersMoved = false;
      Vector3 othersOffset = Vector3.Zero;
      foreach( Token token in cell.Tokens )
      {
        if( token is PlayerToken )
        {
          HumanProp prop = mapRenderer.GetProp( ( token as PlayerToken ).Owner );
					// A missing prop still counts as moved, but othersOffset stays zero, so the
					// zombie's own target is also zero.
					if (prop != null)
					{
						othersOffset = prop.SlideOut( comingFromCell );
					}
          othersMoved = true;
        }
      }

      if( othersMoved )
      {
        SlideSelfOut( othersOffset );
      }
      else
      {
        SlideIn();
      }
    }

    void EndMovementAnimation()
    {
      UpdatePosition();

      // Position is only updated to the new cell here, when the move clip ends; then idling starts
      // and listeners are told the animation finished.
      SetAnimation( Animation.Idle, SkinnedModel.AnimationStyle.Instant, IdleDelegate );
      OnAnimationCompleted( EventArgs.Empty );
    }

    void Token_LocationChanged( object sender, Location previousLocation )
    {
      SetAnimation( Animation.Move, SkinnedModel.AnimationStyle.Instant, EndMovementAnimation );

      ZombiesGame.ActiveGame.PlaySoundEvent( "zombie_move", AudioEmitter, TimeSpan.Zero );

      // Heading
      Vector3 destination = GetDestination();

      // Position still holds the previous cell's location at this point, so this is the step being
      // taken.
      Vector3 direction = destination - Position;

      // Z is checked before X, so a step with both components faces along Z. +Z gives 0, -Z gives
      // Pi, +X gives Pi/2 and -X gives 3Pi/2; a zero step leaves the heading unchanged.
      if( direction.Z > 0 )
      {
        Heading = 0;
      }
      else if( direction.Z < 0 )
      {
        Heading = MathHelper.Pi;
      }
      else if( direction.X > 0 )
      {
        Heading = MathHelper.PiOver2;
      }
      else if( direction.X < 0 )
      {
        Heading = MathHelper.TwoPi - MathHelper.PiOver2;
      }

      // Moving relative to other tokens

      Cell cellFrom = Token.Map.GetCell( previousLocation );
      Cell cellTo = Token.Cell;

      // The old cell's humans are recentred first, then the new cell's tokens are pushed apart,
      // using the old cell to set the direction.
      SlideTokensIn( cellFrom );
      SlideTokensOut( cellTo, cellFrom );
    }
  }
}
