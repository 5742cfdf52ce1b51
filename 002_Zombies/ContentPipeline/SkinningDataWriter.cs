/*
 * Serializes SkinningData in a fixed order that the runtime reader must consume in step. First
 * comes the bone count, then each bone's name, parent index, bind matrix and inverse bind matrix.
 * Then come the clips, each with its keyframes and opaque data.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;
using SkinnedModel;

namespace Belvefen.Zombies.ContentPipeline
{
    /// <summary>
    /// Writes SkinningData as SkinnedModel.SkinningDataReader reads it.
    /// </summary>
    [ContentTypeWriter]
    public class SkinningDataWriter : ContentTypeWriter<SkinningData>
    {
        protected override void Write(ContentWriter output, SkinningData value)
        {
            output.Write(value.Names.Length);
            // The four per-bone arrays are indexed together, so all must be at least as long as
            // Names.
            for (int bone = 0; bone < value.Names.Length; bone++)
            {
                output.Write(value.Names[bone]);
                output.Write(value.SkeletonHierarchy[bone]);
                output.Write(value.BindPose[bone]);
                output.Write(value.InverseBindPose[bone]);
            }

            output.Write(value.AnimationClips.Count);
            foreach (KeyValuePair<string, AnimationClip> pair in value.AnimationClips)
            {
                output.Write(pair.Key);
                // Durations and keyframe times are written as TimeSpan ticks, a long.
                output.Write(pair.Value.Duration.Ticks);
                output.Write(pair.Value.Keyframes.Length);
                foreach (var keyframe in pair.Value.Keyframes)
                {
                    var transform = new Matrix();
                    // GetTransform fills the matrix passed by ref.
                    keyframe.GetTransform(ref transform);
                    output.Write(keyframe.Bone);
                    output.Write(keyframe.Time.Ticks);
                    output.Write(transform);
                }
                output.Write(pair.Value.OpaqueData.Count);
                foreach (var data in pair.Value.OpaqueData)
                {
                    output.Write(data.Key);
                    // WriteObject records each value with its type, so opaque values of different
                    // types can share one clip.
                    output.WriteObject(data.Value);
                }
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "SkinnedModel.SkinningDataReader, SkinnedModel";
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return "SkinnedModel.SkinningData, SkinnedModel";
        }
    }
}
