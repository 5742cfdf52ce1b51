/*
 * A camera path whose keyframes give the camera position, look target and up vector at a
 * timestamp.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies
{
    public class CameraPath : Path<CameraPath.Keyframe>
    {
        public class Keyframe : IKeyframe
        {
            /// <summary>
            /// The setter is protected, but the content serializer can still fill it when loading.
            /// </summary>
            [ContentSerializer]
            public float Timestamp { get; protected set; }

            [ContentSerializer]
            public Vector3 Position;

            [ContentSerializer]
            public Vector3 Target;

            [ContentSerializer]
            public Vector3 Up;
        }
    }
}
