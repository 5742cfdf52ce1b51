/*
 * Rebuilds a SkinningData from a content stream in a fixed order: a bone count, then each bone's
 * name, parent index, bind pose and inverse bind pose; then a clip count, then each clip's name,
 * duration, keyframes and extra keyed values. Reads must follow the writer's order exactly, as the
 * fields carry no markers between them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SkinnedModel
{
    /// <summary>
    /// Reads SkinningData as the content pipeline's SkinningDataWriter writes it.
    /// </summary>
    public class SkinningDataReader : ContentTypeReader<SkinningData>
    {
        protected override SkinningData Read(ContentReader input, SkinningData existingInstance)
        {
            int boneCount = input.ReadInt32();
            var bindPose = new Matrix[boneCount];
            var inverseBindPose = new Matrix[boneCount];
            var hierarchy = new int[boneCount];
            var names = new string[boneCount];
            for(int bone = 0; bone < boneCount; bone++)
            {
                names[bone] = input.ReadString();
                hierarchy[bone] = input.ReadInt32();
                bindPose[bone] = input.ReadMatrix();
                inverseBindPose[bone] = input.ReadMatrix();
            }

            int clipCount = input.ReadInt32();
            var clips = new Dictionary<string, AnimationClip>(clipCount);
            for(int c = 0; c < clipCount; c++)
            {
                string name = input.ReadString();
                // Durations and keyframe times are stored as 64-bit tick counts of 100 ns each, so
                // 10,000,000 reads as one second.
                var duration = TimeSpan.FromTicks(input.ReadInt64());

                var keyframes = new Keyframe[input.ReadInt32()];
                for(int k = 0; k < keyframes.Length; k++)
                {
                    int bone = input.ReadInt32();
                    var time = TimeSpan.FromTicks(input.ReadInt64());
                    keyframes[k] = new Keyframe(bone, time, input.ReadMatrix());
                }

                var opaqueData = new Dictionary<string, object>();
                int opaqueCount = input.ReadInt32();
                for(int o = 0; o < opaqueCount; o++)
                {
                    string key = input.ReadString();
                    // ReadObject picks the value's type reader from the stream, so values may
                    // differ in type; a repeated key keeps the last one read.
                    opaqueData[key] = input.ReadObject<object>();
                }

                // Two clips with the same name make Add throw an ArgumentException.
                clips.Add(name, new AnimationClip(duration, keyframes, opaqueData));
            }

            return new SkinningData(clips, bindPose, inverseBindPose, hierarchy, names);
        }
    }
}
