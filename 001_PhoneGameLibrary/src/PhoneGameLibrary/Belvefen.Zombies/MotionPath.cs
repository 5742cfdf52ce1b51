/*
 * Keyframe path whose frames hold a position, a rotation and a timestamp, all read by the content
 * serializer, while the Path base does the timing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies {
	public class MotionPath : Path<MotionPath.Keyframe> {
		public class Keyframe : IKeyframe {
			[ContentSerializer]
			public Vector3 Position;

			[ContentSerializer]
			public Vector3 Rotation;

			[ContentSerializer]
			public float Timestamp { get; protected set; }
		}
	}
}
