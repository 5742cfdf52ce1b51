/*
 * Extends standard model processing by collecting the skeleton's per-bone data and animation clips
 * into SkinningData, then attaching it to the processed model's Tag. Bones are flattened depth
 * first. Every per-bone array, and every keyframe's bone index, uses that order, so the arrays
 * line up index for index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using SkinnedModel;

namespace Belvefen.Zombies.ContentPipeline
{
    /// <summary>
    /// A ModelProcessor that also turns the skeleton and its animations into SkinningData, stored in the
    /// model's Tag as a Dictionary&lt;string, object&gt; under "SkinningData" (AnimatedProp reads it so).
    /// </summary>
    [ContentProcessor(DisplayName = "Skinned Model Processor - Zombies")]
    public class SkinnedModelProcessor : ModelProcessor
    {
        public override ModelContent Process(NodeContent input, ContentProcessorContext context)
        {
            var skeleton = MeshHelper.FindSkeleton(input);
            if (skeleton == null)
                throw new InvalidContentException("The skinned model has no skeleton.", input.Identity);

            var bones = MeshHelper.FlattenSkeleton(skeleton);
            var bindPose = bones.Select(b => b.Transform).ToArray();
            // Inverse of each bone's absolute transform, mapping model space back into that bone's
            // own space in the bind pose.
            var inverseBindPose = bones.Select(b => Matrix.Invert(b.AbsoluteTransform)).ToArray();
            // Parent index per bone. The root bone's parent is not a bone in the list, so IndexOf
            // gives -1 for it.
            var hierarchy = bones.Select(b => bones.IndexOf(b.Parent as BoneContent)).ToArray();
            var names = bones.Select(b => b.Name).ToArray();

            var clips = new Dictionary<string, AnimationClip>();
            // Only clips attached to the skeleton's root bone are read.
            foreach (var animation in skeleton.Animations.Values)
            {
                var keyframes = new List<Keyframe>();
                foreach (var channel in animation.Channels)
                {
                    // Channels are matched to bones by name; a channel naming no bone aborts
                    // processing.
                    int bone = Array.IndexOf(names, channel.Key);
                    if (bone < 0)
                        throw new InvalidContentException(string.Format("Clip {0} animates unknown bone {1}.", animation.Name, channel.Key), input.Identity);
                    foreach (var keyframe in channel.Value)
                        keyframes.Add(new Keyframe(bone, keyframe.Time, keyframe.Transform));
                }
                var opaqueData = animation.OpaqueData.ToDictionary(p => p.Key, p => p.Value);
                // Channels are merged into one list and sorted by time. OrderBy is stable, so
                // keyframes that share a time keep their channel order.
                clips.Add(animation.Name, new AnimationClip(animation.Duration,
                    keyframes.OrderBy(k => k.Time).ToArray(), opaqueData));
            }

            var model = base.Process(input, context);
            model.Tag = new Dictionary<string, object> { { "SkinningData", new SkinningData(clips, bindPose, inverseBindPose, hierarchy, names) } };
            return model;
        }
    }
}
