/*
 * Animates a map marker: the Position and Alpha setters only record a target and start a timer,
 * and each Update eases the shown value toward it. A marker that stays on screen fades out after
 * 1.5 seconds, and one that leaves the screen fades back in.
 */
namespace Belvefen.Zombies {
	using System;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;
	
	class PoiMarker {
		public string Name { get; protected set; }
		public Texture2D Icon { get; protected set; }
		
		/// <summary>
		/// The getter returns the eased value, so reading right after setting still gives the old
		/// position.
		/// </summary>
		public Vector2 Position {
			get => _position;
			set {
				destPosition = value;
				movementDuration = TimeSpan.FromMilliseconds(250);
			}
		}

		public float Alpha {
			get => _alpha;
			set {
				if (_alpha != value) {
					// The 800 ms fade restarts only for a new target or once the last fade has run
					// out, so setting the same target every frame does not keep resetting it.
					if (destAlpha != value || fadeTimer.TotalMilliseconds <= 0) {
						destAlpha = value;
						fadeTimer = TimeSpan.FromMilliseconds(800);
					}
				}
			}
		}

		public bool IsOnscreen {
			get => _onscreen;
			set {
				if (_onscreen != value) {
					_onscreen = value;
					if (_onscreen) {
						onscreenTimeout = OnScreenTimeout;
					}
					else {
						Alpha = 1;
					}
				}
			}
		}

		Vector2 _position;
		float _alpha = 1;
		bool _onscreen;
		Vector2 destPosition;
		float destAlpha;
		TimeSpan movementDuration;
		TimeSpan fadeTimer;
		TimeSpan onscreenTimeout;
		
		static readonly TimeSpan OnScreenTimeout = TimeSpan.FromSeconds(1.5);
		
		public PoiMarker(string name, Texture2D icon) {
			Name = name;
			Icon = icon;
		}
		
		public void Update(GameTime gameTime) {
			if (IsOnscreen && onscreenTimeout > TimeSpan.Zero) {
				onscreenTimeout -= gameTime.ElapsedGameTime;
				if (onscreenTimeout <= TimeSpan.Zero) {
					Alpha = 0;
				}
			}
			
			UpdateAlpha(gameTime);
			if (movementDuration > TimeSpan.Zero) {
				movementDuration -= gameTime.ElapsedGameTime;
				// 16 ms into a 250 ms move, 234 ms remain, so fraction is 0.585 and the marker
				// closes 41.5% of the remaining gap this frame.
				float fraction = (float)(movementDuration.TotalMilliseconds / 400);
				_position = Vector2.Lerp(destPosition, _position, fraction);
			}
		}
		
		public void UpdateAlpha(GameTime gameTime) {
			if (fadeTimer > TimeSpan.Zero) {
				fadeTimer -= gameTime.ElapsedGameTime;
				float fraction = (float)(fadeTimer.TotalMilliseconds / 800);
				_alpha = MathHelper.Lerp(destAlpha, _alpha, fraction);
			}
		}
	}
}
