/*
 * Describes one named timing node: its place in a tree through Parent and SubProfilers, a static
 * list shared by all instances, and the total, average and last elapsed times.
 */
using System;
using System.Collections.Generic;

namespace Belvefen.Framework.Profiling
{
    /// <summary>
    /// A named timing node read by the <see cref="ProfilerComponent"/>.
    /// </summary>
    class Profiler
    {
        public static List<Profiler> AllProfilers = new List<Profiler>();

        public string Name { get; private set; }
        public Profiler Parent { get; private set; }
        public List<Profiler> SubProfilers = new List<Profiler>();

        public TimeSpan TotalElapsedTime { get; private set; }
        public TimeSpan AverageElapsedTime { get; private set; }
        public TimeSpan LastElapsedTime { get; private set; }

        /// <summary>
        /// Zeroes only the three timings; the name, the parent and the sub-profilers stay as they
        /// are.
        /// </summary>
        public void Reset()
        {
            TotalElapsedTime = TimeSpan.Zero;
            AverageElapsedTime = TimeSpan.Zero;
            LastElapsedTime = TimeSpan.Zero;
        }
    }
}
