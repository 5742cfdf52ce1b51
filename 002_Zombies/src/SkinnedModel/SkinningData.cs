using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SkinnedModel
{
    /// <summary>
    /// The skeleton and animation clips of a skinned model, stored in its Tag under "SkinningData".
    /// All bone arrays have one entry per bone; a bone's parent comes before it.
    /// </summary>
    public class SkinningData
    {
        public SkinningData(Dictionary<string, AnimationClip> animationClips, Matrix[] bindPose,
                            Matrix[] inverseBindPose, int[] skeletonHierarchy, string[] names)
        {
            AnimationClips = animationClips;
            BindPose = bindPose;
            InverseBindPose = inverseBindPose;
            SkeletonHierarchy = skeletonHierarchy;
            Names = names;
        }

        public Dictionary<string, AnimationClip> AnimationClips { get; private set; }

        public Matrix[] BindPose { get; private set; }

        public Matrix[] InverseBindPose { get; private set; }

        public int[] SkeletonHierarchy { get; private set; }

        public string[] Names { get; private set; }
    }
}
