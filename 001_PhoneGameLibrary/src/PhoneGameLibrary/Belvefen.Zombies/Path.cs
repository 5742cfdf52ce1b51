/*
 * Plays a keyframe array against game time. Update adds elapsed time and moves the index forward
 * while elapsed milliseconds exceed the current keyframe's timestamp. At the end it wraps when
 * Loop is set, or otherwise stays on the last keyframe and raises PathCompleted.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies {
	public class Path<T> where T : IKeyframe {
		[ContentSerializerIgnore]
		private TimeSpan mElapsed;

		[ContentSerializer]
		public T[] Keyframes;

		[ContentSerializerIgnore]
		public bool Loop;

		[ContentSerializerIgnore]
		private int index;

		[ContentSerializerIgnore]
		public TimeSpan Elapsed {
			get { return mElapsed; }
			set {
				mElapsed = value;
				// Setting the time restarts the index at the first keyframe, so the next Update
				// scans forward again to the right frame.
				index = 0;
			}
		}

		[ContentSerializerIgnore]
		public T CurrentKeyframe {
			get { return Keyframes[(int)MathHelper.Clamp(index, 0, Keyframes.Length - 1)]; }
		}

		[ContentSerializerIgnore]
		public TimeSpan Duration {
			get { return TimeSpan.FromMilliseconds(Keyframes[Keyframes.Length - 1].Timestamp); }
		}

		public event EventHandler PathCompleted;

		public void Update(GameTime gameTime) {
			mElapsed += gameTime.ElapsedGameTime;

			while (mElapsed.TotalMilliseconds > CurrentKeyframe.Timestamp) {
				index++;

				if (index >= Keyframes.Length) {
					if (Loop) {
						// Keeps the overshoot: with a 1000 ms duration and 1030 ms elapsed, the
						// next lap starts 30 ms in.
						mElapsed -= Duration;
						index = 0;
					} else {
						// Time keeps growing past the last timestamp, so each later Update reaches
						// here again and raises PathCompleted again.
						index = Keyframes.Length - 1;
						OnPathCompleted(EventArgs.Empty);
						return;
					}
				}
			}
		}

		protected virtual void OnPathCompleted(EventArgs e) {
			EventHandler handler = PathCompleted;
			if (handler != null)
				handler(this, e);
		}
	}
}
