/*
 * Emulates a single touch point with the left mouse button, so touch-driven code can run on a
 * desktop. Update samples the mouse first, then runs the base update, then maps a held Escape key
 * to a gamepad Back press. UpdateTouchPanel compares the previous and current mouse states that
 * UpdateMouse stores. It turns press, hold and release into Pressed, Moved and Released touch
 * locations, and adds a Tap gesture when the release lands near where the press began.
 * initialPressedPosition carries the press point between frames and is parked at float.MinValue
 * once the pointer drifts too far.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace Belvefen.Zombies.Framework{

    // Supports mouse and touch panel input.
    class WindowsInputState : InputState{
        /// <summary>
        /// UpdateMouse compares accumulated milliseconds against this value; at zero the check
        /// always passes, so the mouse is sampled on every update.
        /// </summary>
        public const float MouseUpdateFrequency = 0f;
        public const int MaxTapDrift = 8; // pixels

        /// <summary>
        /// One press, its moves and its release share this id; it advances on release, so the next
        /// press gets a new one.
        /// </summary>
        int nextId;
        TimeSpan lastUpdatedMouse;
        /// <summary>
        /// Sentinel far from any screen point: the distance to it is never under MaxTapDrift, so a
        /// release while it is set yields no tap.
        /// </summary>
        Vector2 initialPressedPosition = new Vector2( float.MinValue ); // big number
        TouchLocation[] _touches = new TouchLocation[ 1 ];

        public WindowsInputState( PlayerIndex playerIndex )
            : base( playerIndex ){
            PreviousMouseState = CurrentMouseState = Mouse.GetState();
        }
        public override void Update( GameTime gameTime ){
            // The mouse is sampled before base.Update, so the mouse states are current when the
            // base update runs.
            UpdateMouse( gameTime );
            base.Update( gameTime );
            // This runs after base.Update, so this gamepad state replaces whatever was set there.
            if ( CurrentKeyboardState.IsKeyDown( Keys.Escape ) ) // the phone's Back button
                CurrentGamePadState = new GamePadState( Vector2.Zero, Vector2.Zero, 0, 0, Buttons.Back );
        }
        protected override void UpdateTouchPanel( GameTime gameTime ){
            Vector2 current = new Vector2( CurrentMouseState.X, CurrentMouseState.Y );
            // Gestures last a single update; the only one added is a tap on release.
            Gestures.Clear();
            if ( PreviousMouseState.LeftButton == ButtonState.Released &&
                CurrentMouseState.LeftButton == ButtonState.Pressed ){
                if ( CurrentTouchState.Count == 0 ){
                    _touches[ 0 ] = new TouchLocation( nextId, TouchLocationState.Pressed, current );
                } else{
                    // The overload that takes the previous state and position keeps the last
                    // location as this touch's previous one.
                    _touches[ 0 ] = new TouchLocation( nextId, TouchLocationState.Pressed, current, CurrentTouchState[ 0 ].State, CurrentTouchState[ 0 ].Position );
                }
                CurrentTouchState = new TouchCollection( _touches );
            } else if ( PreviousMouseState.LeftButton == ButtonState.Pressed &&
                CurrentMouseState.LeftButton == ButtonState.Released ){
                if ( CurrentTouchState.Count == 0 ){
                    // nextId++ gives this release the current id, then advances it for the next
                    // press.
                    _touches[ 0 ] = new TouchLocation( nextId++, TouchLocationState.Released, current );
                } else{
                    _touches[ 0 ] = new TouchLocation( nextId++, TouchLocationState.Released, current, CurrentTouchState[ 0 ].State, CurrentTouchState[ 0 ].Position );
                }
                CurrentTouchState = new TouchCollection( _touches );
                // A tap needs Tap enabled on the touch panel and a release within MaxTapDrift
                // pixels of the press point. For example, a press at (100,100) and a release at
                // (105,104) are about 6.4 px apart, so that counts as a tap.
                if ( ( TouchPanel.EnabledGestures & GestureType.Tap ) != 0 &&
                    Vector2.Distance( initialPressedPosition, current ) < MaxTapDrift ){
                    Gestures.Add( new GestureSample(
                        GestureType.Tap, gameTime.TotalGameTime,
                        current, Vector2.Zero, Vector2.Zero, Vector2.Zero ) );
                }
            } else if ( CurrentMouseState.LeftButton == ButtonState.Pressed ){ // moved, or held still: the touch goes on
                if ( CurrentTouchState.Count == 0 ){
                    _touches[ 0 ] = new TouchLocation( nextId, TouchLocationState.Moved, current );
                } else{
                    _touches[ 0 ] = new TouchLocation( nextId, TouchLocationState.Moved, current, CurrentTouchState[ 0 ].State, CurrentTouchState[ 0 ].Position );
                }
                CurrentTouchState = new TouchCollection( _touches );
                // Once the held pointer strays more than MaxTapDrift from the press point, the
                // sentinel is restored, so coming back near the start and releasing no longer
                // counts as a tap.
                if ( Vector2.Distance( current, initialPressedPosition ) > MaxTapDrift ){
                    initialPressedPosition.X = float.MinValue;
                    initialPressedPosition.Y = float.MinValue; // big number
                }
            } else{
                // When the button stays up, no touch is reported.
                CurrentTouchState = new TouchCollection();
            }
        }
        protected void UpdateMouse( GameTime gameTime ){
            lastUpdatedMouse += gameTime.ElapsedGameTime;

            // Elapsed time accumulates until it reaches the interval, then restarts from zero.
            if ( lastUpdatedMouse.TotalMilliseconds >= MouseUpdateFrequency ){
                lastUpdatedMouse = TimeSpan.Zero;

                PreviousMouseState = CurrentMouseState;
                CurrentMouseState = Mouse.GetState();

                // check the drag start position (used in tap detection)
                if ( PreviousMouseState.LeftButton == ButtonState.Released &&
                    CurrentMouseState.LeftButton == ButtonState.Pressed ){
                    // Only a fresh press records the start point; holds and releases leave it
                    // alone, though UpdateTouchPanel may reset it to the sentinel.
                    initialPressedPosition = new Vector2( CurrentMouseState.X, CurrentMouseState.Y );
                }
            }
        }
    }
}
