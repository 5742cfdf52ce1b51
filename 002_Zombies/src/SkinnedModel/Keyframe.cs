using System;
using Microsoft.Xna.Framework;

namespace SkinnedModel
{
    /// <summary>
    /// The position of one bone, relative to its parent, at one point in time of a clip.
    /// </summary>
    public class Keyframe
    {
        private Matrix transform;

        public Keyframe(int bone, TimeSpan time, Matrix transform)
        {
            Bone = bone;
            Time = time;
            this.transform = transform;
        }

        public int Bone { get; private set; }

        public TimeSpan Time { get; private set; }

        public void GetTransform(ref Matrix transform)
        {
            transform = this.transform;
        }
    }
}
