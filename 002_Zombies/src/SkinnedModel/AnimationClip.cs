using System;
using System.Collections.Generic;

namespace SkinnedModel
{
    /// <summary>
    /// One animation: the keyframes of all bones sorted by time, and its length.
    /// </summary>
    public class AnimationClip
    {
        public AnimationClip(TimeSpan duration, Keyframe[] keyframes, Dictionary<string, object> opaqueData)
        {
            Duration = duration;
            Keyframes = keyframes;
            OpaqueData = opaqueData ?? new Dictionary<string, object>();
        }

        public TimeSpan Duration { get; private set; }

        public Keyframe[] Keyframes { get; private set; }

        /// <summary>
        /// Extra values per clip, e.g. "RandomStartTime" (bool).
        /// </summary>
        public Dictionary<string, object> OpaqueData { get; private set; }
    }
}
