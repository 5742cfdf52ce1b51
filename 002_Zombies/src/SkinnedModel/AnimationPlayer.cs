using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace SkinnedModel
{
    /// <summary>
    /// The animation player is in charge of decoding bone position
    /// matrices from an animation clip. It updates once per frame,
    /// and maintains a copy of the current matrices, which can be read
    /// through GetBoneTransforms, GetWorldTransforms and GetSkinTransforms.
    /// </summary>
    public class AnimationPlayer
    {
        /// <summary>
        /// One instance is shared by all players and used only for random start offsets.
        /// </summary>
        private static readonly System.Random Random = new System.Random();

        #region Fields


        // Information about the currently playing animation clip.
        private AnimationClip currentClipValue;
        private TimeSpan currentTimeValue;
        private int currentKeyframe;

        // Current animation transform matrices.
        private Matrix[] boneTransforms;
        private Matrix[] worldTransforms;
        private Matrix[] skinTransforms;

        // Time of the keyframe last applied to each bone.
        private TimeSpan[] appliedKeyframeTimes; 

        // Backlink to the bind pose and skeleton hierarchy data.
        private SkinningData skinningData;

        private TimeSpan elapsed;
        private bool isDirty;

        private AnimationStyle animationStyle;
        private Action animationCompleteCallback;

        #endregion

        #region Public Properties

        public bool IsPaused { get; set; }
        public bool Updated { get; set; }
        /// <summary>
        /// This is the pending completion callback; it is null once it has run or been cancelled.
        /// </summary>
        public Action Callback { get { return animationCompleteCallback; } }

        #endregion

        #region Events

        public event EventHandler AnimationCompleted;

        public event EventHandler AnimationLooped;

        #endregion

        /// <summary>
        /// Constructs a new animation player.
        /// </summary>
        public AnimationPlayer(SkinningData skinningData)
        {
            if (skinningData == null)
                throw new ArgumentNullException("skinningData");

            this.skinningData = skinningData;

            // InverseBindPose and SkeletonHierarchy are read with the same bone indices, so they
            // must be at least this long.
            boneTransforms = new Matrix[skinningData.BindPose.Length];
            worldTransforms = new Matrix[skinningData.BindPose.Length];
            skinTransforms = new Matrix[skinningData.BindPose.Length];
            appliedKeyframeTimes = new TimeSpan[skinningData.BindPose.Length];
        }


        /// <summary>
        /// Starts decoding the specified animation clip.
        /// </summary>
        public void StartClip(
            string name,
            AnimationStyle style )
        {
            StartClip( name, style, null );
        }

        /// <summary>
        /// Starts decoding the specified animation clip.
        /// </summary>
        public void StartClip(
            string name,
            AnimationStyle style,
            Action callback)
        {
            // A callback still pending from the previous clip runs here before being replaced,
            // even though that clip never completed.
            CallAnimationCompleteCallback();

            this.animationCompleteCallback = callback;
            
            AnimationClip clip;
            if(!skinningData.AnimationClips.TryGetValue( name, out clip ))
            {
                // By this point the old callback has already run and the new one is stored.
                throw new Exception( string.Format( "Animation {0} not found.", name ) );
            }

            bool randomStartTime = false;
            if(clip.OpaqueData.ContainsKey("RandomStartTime"))
            {
                // The entry must hold a bool; any other value makes this cast throw.
                randomStartTime = (bool) clip.OpaqueData["RandomStartTime"];
            }

            currentClipValue = clip;
            // NextDouble is below 1, so the start stays under Duration, as UpdateBoneTransforms
            // requires; for example, a 1000 ms clip starts at 999 ms at most.
            currentTimeValue = randomStartTime 
                ? TimeSpan.FromMilliseconds( (clip.Duration.TotalMilliseconds - 1) * Random.NextDouble() ) 
                : TimeSpan.Zero;

            currentKeyframe = 0;

            animationStyle = style;
            // This must be cleared before the Update call below, which returns early while paused.
            this.IsPaused = false;

            // Initialize bone transforms to the bind pose.
            skinningData.BindPose.CopyTo(boneTransforms, 0);

            // No keyframe applied yet (a random start time reads the keyframes at time 0 too)
            for(int Index = 0; Index < appliedKeyframeTimes.Length; Index += 1)
            {
                appliedKeyframeTimes[Index] = TimeSpan.MinValue;
            }

            // This sets elapsed to the start time, and the next call builds the bone, world and
            // skin matrices at once. isDirty stays set, so the next Get call recomputes again.
            Update( currentTimeValue, false );

            Update();
        }


        /// <summary>
        /// Advances the current animation position.
        /// </summary>
        public void Update(TimeSpan time, bool relativeToCurrentTime)
        {
            // A paused player neither advances elapsed nor marks the matrices dirty.
            if(IsPaused)
            {
                return;
            }

            // Matrices are recomputed lazily: this flag makes the next Get call run Update().
            isDirty = true;

            if(relativeToCurrentTime)
            {
                elapsed += time;

                if(elapsed >= currentClipValue.Duration)
                {
                    switch(animationStyle)
                    {
                    case AnimationStyle.Single:
                        // Later Update calls return early until StartClip clears IsPaused, so the
                        // final pose holds.
                        IsPaused = true;
                        // One tick short of Duration keeps the final pose inside the range
                        // UpdateBoneTransforms accepts.
                        elapsed = currentClipValue.Duration - TimeSpan.FromTicks(1);
                        OnAnimationCompleted(EventArgs.Empty);
                        break;

                    case AnimationStyle.Repeat:
                        // This fires once per call even if several durations passed. It also runs
                        // and clears the pending callback on the first loop.
                        OnAnimationLooped(EventArgs.Empty);
                        // This wraps elapsed into [0, Duration); for example, 2.5 s on a 1 s clip
                        // becomes 0.5 s.
                        while(elapsed >= currentClipValue.Duration)
                        {
                            elapsed -= currentClipValue.Duration;
                        }
                        break;
                    }
                }
            }
            else
            {
                elapsed = time;
                if(elapsed >= currentClipValue.Duration)
                {
                    // Absolute times at or past the end are clamped to the last tick, as in the
                    // Single case.
                    elapsed = currentClipValue.Duration - TimeSpan.FromTicks(1);
                }
            }
        }

        public void CancelCallback()
        {
            // This drops the pending callback without running it.
            animationCompleteCallback = null;
        }

        /// <summary>
        /// Helper used by the Update method to refresh the BoneTransforms data.
        /// </summary>
        private bool UpdateBoneTransforms(TimeSpan time)
        {
            if(currentClipValue == null)
                throw new InvalidOperationException(
                            "AnimationPlayer.Update was called before StartClip");

            // Valid times are [0, Duration); callers clamp to Duration minus one tick to stay
            // inside.
            if((time < TimeSpan.Zero) || (time >= currentClipValue.Duration))
                throw new ArgumentOutOfRangeException("time");

            bool bonesChanged = false;

            Keyframe[] keyframes = currentClipValue.Keyframes;

            // If we have to roll backwards, just reset everything. 
            // Rolling backwards should only happen if we're transitioning animations...
            if(time < currentTimeValue 
            || time == TimeSpan.Zero)
            {
                // Keyframes are only read forwards, so going backwards replays from the bind pose.
                // Time zero also takes this path, so restarting at zero rebuilds every bone.
                currentKeyframe = 0;
                skinningData.BindPose.CopyTo( boneTransforms, 0 );

                for(int Index = 0; Index < appliedKeyframeTimes.Length; Index += 1)
                {
                    // Zero marks the time-zero keyframes applied below as done, so the forward
                    // loop skips them instead of reapplying them.
                    appliedKeyframeTimes[Index] = TimeSpan.Zero;
                }

                // This pass is different in that we want to process *all* of the keyframes at time 0, 
                // not just the "current" one
                while(currentKeyframe < keyframes.Length)
                {
                    // Both loops assume keyframes are sorted by ascending Time; the first keyframe
                    // past the target time ends the scan.
                    Keyframe keyframe = keyframes[currentKeyframe];

                    // Stop when we've read up to the current time position.
                    if(keyframe.Time > TimeSpan.Zero)
                        break;

                    // Bones with no keyframe at time zero keep their bind pose.
                    keyframe.GetTransform( ref boneTransforms[keyframe.Bone] );
                    appliedKeyframeTimes[keyframe.Bone] = keyframe.Time;
                    bonesChanged = true;

                    // Move to next keyframe
                    currentKeyframe++;
                }
            }

            currentTimeValue = time;

            // Read keyframe matrices.
            while(currentKeyframe < keyframes.Length)
            {
                Keyframe keyframe = keyframes[currentKeyframe];

                // Stop when we've read up to the current time position.
                if(keyframe.Time > currentTimeValue)
                    break;

                // A keyframe already applied to this bone at the same time is skipped. If nothing
                // new is read, bonesChanged stays false and the world and skin passes are skipped.
                if(appliedKeyframeTimes[keyframe.Bone] != keyframe.Time)
                {
                    keyframe.GetTransform( ref boneTransforms[keyframe.Bone] );
                    appliedKeyframeTimes[keyframe.Bone] = keyframe.Time;
                    bonesChanged = true;
                }

                // Move to next keyframe
                currentKeyframe++;
            }

            return bonesChanged;
        }

        /// <summary>
        /// This is an exact element-wise float comparison with no tolerance.
        /// </summary>
        private static bool Equals(ref Matrix m1, ref Matrix m2)
        {
            return
                m1.M11 == m2.M11
                && m1.M22 == m2.M22
                && m1.M33 == m2.M33
                && m1.M44 == m2.M44
                && m1.M12 == m2.M12
                && m1.M13 == m2.M13
                && m1.M14 == m2.M14
                && m1.M21 == m2.M21
                && m1.M23 == m2.M23
                && m1.M24 == m2.M24
                && m1.M31 == m2.M31
                && m1.M32 == m2.M32
                && m1.M34 == m2.M34
                && m1.M41 == m2.M41
                && m1.M42 == m2.M42
                && m1.M43 == m2.M43;
        }

        private void UpdateWorldTransforms()
        {
            // Root bone.
            worldTransforms[0] = boneTransforms[0];

            // Child bones.
            for(int bone = 1; bone < worldTransforms.Length; bone++)
            {
                // Each parent index must be lower than its child's, so the parent's world
                // transform is already computed.
                int parentBone = skinningData.SkeletonHierarchy[bone];

                // The local transform comes first, then the parent's world transform, in XNA's
                // row-vector order.
                Matrix.Multiply( ref boneTransforms[bone], ref worldTransforms[parentBone], out worldTransforms[bone] );
            }
        }

        /// <summary>
        /// The skin transforms transform the bind pose of the model
        /// to the currently animated transform.
        /// </summary>
        private void UpdateSkinTransforms()
        {
            for(int bone = 0; bone < skinTransforms.Length; bone++)
            {
                // The inverse bind pose moves a vertex out of its bind position, then the animated
                // world transform places it.
                Matrix.Multiply( ref skinningData.InverseBindPose[bone], ref worldTransforms[bone], out skinTransforms[bone] );
            }
        }

        protected virtual void OnAnimationCompleted(EventArgs e)
        {
            CallAnimationCompleteCallback();

            if(AnimationCompleted != null)
            {
                AnimationCompleted( this, e );
            }
        }

        protected virtual void OnAnimationLooped(EventArgs e)
        {
            CallAnimationCompleteCallback();

            if(AnimationLooped != null)
            {
                AnimationLooped( this, e );
            }
        }

        private void CallAnimationCompleteCallback()
        {
            if(animationCompleteCallback == null)
            {
                return;
            }

            // The field is cleared before the call, so a callback that starts a new clip keeps its
            // new callback, and no callback can run twice.
            Action copy = animationCompleteCallback;
            animationCompleteCallback = null;
            copy();
        }

        /// <summary>
        /// Gets the current bone transform matrices, relative to their parent bones.
        /// </summary>
        public Matrix[] GetBoneTransforms()
        {
            if(isDirty)
            {
                Update();
                isDirty = false;
            }

            // This returns the internal array, not a copy, so its contents change on later
            // updates.
            return boneTransforms;
        }


        /// <summary>
        /// Gets the current bone transform matrices, in absolute format.
        /// </summary>
        public Matrix[] GetWorldTransforms()
        {
            if(isDirty)
            {
                Update();
                isDirty = false;
            }

            return worldTransforms;
        }


        /// <summary>
        /// Gets the current bone transform matrices,
        /// relative to the skinning bind pose.
        /// </summary>
        public Matrix[] GetSkinTransforms()
        {
            if(isDirty)
            {
                Update();
                isDirty = false;
            }

            return skinTransforms;
        }

        private void Update()
        {
            // Updated is true only when this pass applied at least one new keyframe.
            Updated = UpdateBoneTransforms( elapsed );

            if(Updated)
            {
                UpdateWorldTransforms();
                UpdateSkinTransforms();
            }
        }

        public AnimationClip CurrentClip
        {
            get { return currentClipValue; }
        }

        public TimeSpan CurrentTime
        {
            // This is the time last applied to the bones. It can lag the position set by
            // Update(TimeSpan, bool) until a Get call.
            get { return currentTimeValue; }
        }
    }
}
