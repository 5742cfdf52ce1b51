/*
 * Keeps per-player keyboard, gamepad and touch snapshots as previous and current pairs, so callers
 * can spot changes between frames, plus the gestures read this frame. Each Update moves every
 * current value into previous and polls again. It should therefore run once per frame, before
 * input is queried.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace Belvefen.Zombies.Framework
{
    public class InputState
    {
        /// <summary>
        /// In milliseconds; at zero the check in UpdateTouchPanel always passes, so touch is polled
        /// every frame.
        /// </summary>
        public const float TouchUpdateFrequency = 0;

        #region State Properties

        public PlayerIndex PlayerIndex { get; protected set; }

        // keyboard input
        public KeyboardState PreviousKeyboardState { get; protected set; }
        public KeyboardState CurrentKeyboardState { get; protected set; }

        // gamepad input
        public GamePadState PreviousGamePadState { get; protected set; }
        public GamePadState CurrentGamePadState { get; protected set; }

        // touch and gesture input
        public TouchCollection PreviousTouchState { get; protected set; }
        public TouchCollection CurrentTouchState { get; protected set; }
        public MouseState PreviousMouseState { get; protected set; }
        public MouseState CurrentMouseState { get; protected set; }
        public List<GestureSample> Gestures { get; protected set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Previous and current start equal, so the first frame reports no changes; touch state is
        /// read for the whole device, not per player.
        /// </summary>
        public InputState(PlayerIndex playerIndex)
        {
            PlayerIndex = playerIndex;

            PreviousKeyboardState = CurrentKeyboardState = Keyboard.GetState(PlayerIndex);
            PreviousGamePadState = CurrentGamePadState = GamePad.GetState(PlayerIndex);
            PreviousTouchState = CurrentTouchState = TouchPanel.GetState();
            Gestures = new List<GestureSample>();
        }

        #endregion

        public virtual void Update(GameTime gameTime)
        {
            UpdateKeyboard(gameTime);
            UpdateGamePad(gameTime);
            UpdateTouchPanel(gameTime);
        }

        #region Update Individual Control Surfaces

        protected void UpdateKeyboard(GameTime gameTime)
        {
            PreviousKeyboardState = CurrentKeyboardState;
            CurrentKeyboardState = Keyboard.GetState(PlayerIndex);
        }

        protected void UpdateGamePad(GameTime gameTime)
        {
            PreviousGamePadState = CurrentGamePadState;
            CurrentGamePadState = GamePad.GetState(PlayerIndex);
        }

        /// <summary>
        /// Time since the last touch poll, reset to zero whenever a poll happens.
        /// </summary>
        TimeSpan lastUpdatedTouch;

        protected virtual void UpdateTouchPanel(GameTime gameTime)
        {
            lastUpdatedTouch += gameTime.ElapsedGameTime;
            // With a frequency of 16, frames of 10 ms add up to 10 and then 20; at 20 the panel is
            // polled and the counter resets, dropping the extra 4 ms.
            if (lastUpdatedTouch.TotalMilliseconds >= TouchUpdateFrequency)
            {
                lastUpdatedTouch = TimeSpan.Zero;
                PreviousTouchState = CurrentTouchState;
                CurrentTouchState = TouchPanel.GetState();
            }

            // Gestures holds only this frame's gestures and is cleared even when touch was not
            // polled; the loop empties the TouchPanel gesture queue, and is skipped when no
            // gestures are enabled.
            Gestures.Clear();
            if (TouchPanel.EnabledGestures != GestureType.None)
                while (TouchPanel.IsGestureAvailable)
                    Gestures.Add(TouchPanel.ReadGesture());
        }

        #endregion
    }
}
