using System;

namespace Belvefen.Zombies.Framework
{
    /// <summary>
    /// Countdown driven by update calls. On expiry Elapsed is clamped to Duration and the overshoot
    /// is kept as Drift.
    /// </summary>
    public class Timer
    {
        /// <summary>
        /// Total time that the timer has elapsed.
        /// </summary>
        public TimeSpan Elapsed { get; protected set; }

        /// <summary>
        /// Duration that the timer waits before expiring. 
        /// </summary>
        public TimeSpan Duration { get; protected set; }

        /// <summary>
        /// Overshoot from the last expiry: Duration 1000 ms, Elapsed 950 ms and a 100 ms update
        /// leave Drift at 50 ms.
        /// </summary>
        protected TimeSpan Drift { get; set; }

        /// <summary>
        /// Remaining time until expiration.
        /// </summary>
        public TimeSpan RemainingTime { get { return Duration - Elapsed; } }

        /// <summary>
        /// Elapsed normalization to range [0,1].
        /// </summary>
        public float Progress
        {
            get { return (float)(Elapsed.TotalMilliseconds / Duration.TotalMilliseconds); }
        }

        /// <summary>
        /// Called exactly once when timer expires.
        /// </summary>
        public Action Callback { get; set; }

        /// <summary>
        /// Object reference that can be used for storing user-defined data.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Timer will not update if paused.
        /// </summary>
        public bool Paused { get; set; }

        public bool Repeats { get; set; }

        //Application callbacks
        public event EventHandler Expired;

        /// <summary>
        /// True if timer has already expired.
        /// </summary>
        public bool HasExpired
        {
            get { return Elapsed >= Duration; }
        }

        /// <summary>
        /// Initialize with a zero duration.
        /// </summary>
        public Timer()
        {
            // Starts paused, unlike Timer(duration), which counts from its first Update.
            Paused = true;
            Duration = TimeSpan.Zero;
        }

        /// <summary>
        /// Initialize with a user-defined expiration duration.
        /// </summary>
        /// <param name="duration">Expiration duration</param>
        public Timer(TimeSpan duration)
        {
            Duration = duration;
        }

        /// <summary>
        /// Increment the timer elapsed time. Calls OnExpired when
        /// the duration elapses. Less time than the duration
        /// can be simulated using stand-alone Elapsed property.
        /// Caller has to update it manually in this case.
        /// Calls callback if duration expires.
        /// </summary>
        /// <param name="elapsed">Time delta.</param>
        public void Update(TimeSpan elapsed)
        {
            // Always treat a zero duration as expired.
            if (Paused || Elapsed >= Duration) {
                return;
            }

            Elapsed += elapsed;

            if (Elapsed >= Duration) {
                Drift = Elapsed - Duration;
                Elapsed = Duration;
                OnExpired();
            }
        }

        /// <summary>
        /// Increment the timer elapsed time. Calls OnExpired when
        /// the duration elapses. Less time than the duration
        /// can be simulated using stand-alone Elapsed property.
        /// Caller has to update it manually in this case.
        /// Calls callback if duration expires.
        /// </summary>
        /// <param name="gameTime">Time delta check (gameTime.ElapsedGameTime).</param>
        public void Update(Microsoft.Xna.Framework.GameTime gameTime)
        {
            Update(gameTime.ElapsedGameTime);
        }

        /// <summary>
        /// Resets the timer to its initial state.
        /// </summary>
        public void Reset()
        {
            Elapsed = TimeSpan.Zero;
            Paused = false;
        }

        /// <summary>
        /// Resets the timer to its initial state.
        /// </summary>
        /// <param name="newDuration">Expiration duration.</param>
        public void Reset(TimeSpan newDuration)
        {
            Reset(newDuration, false);
        }

        /// <summary>
        /// Resets the timer to its initial state.
        /// </summary>
        /// <param name="compensateForDrift">Subtract the expired drift time?</param>
        public void Reset(bool compensateForDrift)
        {
            Reset(Duration, compensateForDrift);
        }

        /// <summary>
        /// Resets the timer to its initial state (useful for repeating events) compensating for the
        ///   drift that occurred since the timer expired. The drift will only be recompensated if the
        ///   timer expired during the same iteration it is updated.
        /// </summary>
        /// <param name="newDuration">Expiration duration.</param>
        /// <param name="compensateForDrift">Fast forward the timer by the drift time (less the whole durations in it).</param>
        public void Reset(TimeSpan newDuration, bool compensateForDrift)
        {
            if (compensateForDrift) {
                // Only the part of Drift within one duration is kept: a drift of 2500 ms with a
                // 1000 ms duration starts at 500 ms. A zero duration skips the modulo, which would
                // divide by zero.
                Elapsed = newDuration > TimeSpan.Zero ? TimeSpan.FromTicks(Drift.Ticks % newDuration.Ticks) : TimeSpan.Zero;
            }
            else {
                Elapsed = TimeSpan.Zero;
            }
            Duration = newDuration;
            Paused = false;
        }

        /// <summary>
        /// Expire the timer immediately.
        /// </summary>
        public void Expire()
        {
            // Already expired, so there is no second callback.
            if (Elapsed >= Duration) return;

            Elapsed = Duration;
            // Zero drift, so a repeating timer restarts from zero.
            Drift = TimeSpan.Zero;
            OnExpired();
        }

        /// <summary>
        /// Order: Callback, then Expired handlers, then repeat or pause. When Repeats is false, a
        /// Reset made inside the callback or handlers is followed by Paused = true and stays
        /// paused.
        /// </summary>
        protected virtual void OnExpired()
        {
            if (Callback != null) {
                Callback();
            }

            EventHandler evt = Expired;
            if (evt != null) {
                evt(this, EventArgs.Empty);
            }

            // Reset the timer
            if (Repeats) {
                Reset(true);
            }
            else {
                Paused = true;
            }
        }
    }

    /// <summary>
    /// Generic wrapper to avoid type casting in callbacks.
    /// </summary>
    public class Timer2 : Timer
    {
        public Action<Object> Callback2 { get; set; }

        public Timer2(TimeSpan duration) : base(duration) { }

        /// <summary>
        /// Callback2 receives Tag and runs before Callback and Expired.
        /// </summary>
        protected override void OnExpired()
        {
            if (Callback2 != null) {
                Callback2(Tag);
            }
            base.OnExpired();
        }
    }
}
