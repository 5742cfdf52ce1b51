/*
 * Drives a CameraPath with keyframes at 0, 100 and 200 ms through GameTime steps. It checks which
 * keyframe is current, what Elapsed becomes and how often PathCompleted is raised, once for a path
 * that stops at its end and once for one that loops.
 */
using System;
using Belvefen.Zombies;
using Microsoft.Xna.Framework;
using Xunit;

namespace Zombies.Tests
{
    public class PathTests
    {
        /// <summary>
        /// A concrete keyframe whose only state is its Timestamp, in milliseconds.
        /// </summary>
        class Key : CameraPath.Keyframe
        {
            public Key(float ms) { Timestamp = ms; }
        }

        static CameraPath MakePath(bool loop)
        {
            return new CameraPath { Keyframes = new CameraPath.Keyframe[] { new Key(0), new Key(100), new Key(200) }, Loop = loop };
        }

        static void Step(CameraPath path, int ms)
        {
            // Total game time stays zero; only the elapsed part of the GameTime carries the step
            // of ms.
            path.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(ms)));
        }

        [Fact]
        public void UpdateStepsToTheKeyframeOfTheElapsedTimeAndCompletesOnce()
        {
            var path = MakePath(false);
            int completed = 0;
            path.PathCompleted += (s, e) => completed++;

            // At 150 ms the test expects the keyframe at 200, the first one not yet passed, and no
            // completion yet.
            Step(path, 150);
            Assert.Equal(200, path.CurrentKeyframe.Timestamp);
            Assert.Equal(0, completed);

            // A further 100 ms brings the total to 250, past the last keyframe: the path stays on
            // the one at 200 and PathCompleted has been raised exactly once.
            Step(path, 100);
            Assert.Equal(200, path.CurrentKeyframe.Timestamp);
            Assert.Equal(1, completed);
        }

        [Fact]
        public void LoopingPathWrapsPastItsEnd()
        {
            var path = MakePath(true);
            int completed = 0;
            path.PathCompleted += (s, e) => completed++;

            // 250 ms on a looping 200 ms path wraps to 50, which lies between the keyframes at 0
            // and 100, so the current keyframe is the one at 100 and no completion is counted.
            Step(path, 250);
            Assert.Equal(TimeSpan.FromMilliseconds(50), path.Elapsed);
            Assert.Equal(100, path.CurrentKeyframe.Timestamp);
            Assert.Equal(0, completed);
        }
    }
}
