using System;
using System.IO.IsolatedStorage;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Input.Touch;

using Belvefen.Zombies.Framework;

using FengShui;

namespace Belvefen.Zombies.MenuSystem
{
    class MenuScreen : Screen
    {
        private ZombiesMenuSystem menu;
        private SpriteBatch spriteBatch;

        private bool isPressed;
        private TouchCollection lastTouchState;
        private int touchId = -1;

        public MenuScreen(ZombiesMenuSystem menu) { this.menu = menu; }

        public override void Initialize() {
            base.Initialize();
        }

        public override void LoadContent() {
            base.LoadContent();
            this.spriteBatch = new SpriteBatch(Game.GraphicsDevice);
            menu.set("splash");
        }

        public override void UnloadContent() {
            base.UnloadContent();
            spriteBatch.Dispose();
        }

        public override bool HandleInput(Input input, GameTime gameTime) {
            bool needRedraw = false;

            if (input[PlayerIndex.One].CurrentGamePadState.Buttons.Back == ButtonState.Pressed &&
                input[PlayerIndex.One].PreviousGamePadState.Buttons.Back == ButtonState.Released) {
                menu.HandleBackKey();
            }

            TouchCollection touches = input[PlayerIndex.One].CurrentTouchState;
            if (touches.Count >= 1) {
                TouchLocation loc = touches[0];

                bool found = false;

                if (touchId < 0) {
                    touchId = loc.Id;
                    found = true;
                }
                else {
                    foreach (TouchLocation t in touches) {
                        if (t.Id == touchId) {
                            found = true;
                            loc = t;
                            break;
                        }
                    }
                }

                if (found) {
                    switch (loc.State) {
                        case TouchLocationState.Pressed:
                            isPressed = true;
                            lastTouchState = touches;
                            needRedraw |= menu.handleTouch(processRawInput(loc.Position.X, loc.Position.Y, TouchType.Press, (long)gameTime.TotalGameTime.TotalMilliseconds));
                            break;
                        case TouchLocationState.Moved:
                            isPressed = true;
                            lastTouchState = touches;
                            needRedraw |= menu.handleTouch(processRawInput(loc.Position.X, loc.Position.Y, TouchType.Drag, (long)gameTime.TotalGameTime.TotalMilliseconds));
                            break;
                        case TouchLocationState.Released:
                            isPressed = false;
                            touchId = -1;
                            needRedraw |= menu.handleTouch(processRawInput(loc.Position.X, loc.Position.Y, TouchType.Release, (long)gameTime.TotalGameTime.TotalMilliseconds));
                            break;
                    }
                }
            }
            else if (isPressed) {
                //This is 2-3 frames slower than my regular approach when working correctly, but avoids a condition that can happen on some Windows Phones where TouchState can be wrong for one frame.
                needRedraw |= menu.handleTouch(processRawInput(lastTouchState[0].Position.X, lastTouchState[0].Position.Y, TouchType.Drag, (long)gameTime.TotalGameTime.TotalMilliseconds));
                isPressed = false;  // bridged once: if the touch is still gone next frame, its release was missed and it is let go
            }
            else {
                touchId = -1;
            }
            return needRedraw;
        }

        private TouchEvent processRawInput(float x, float y, TouchType type, Int64 time) {
            return new TouchEvent((int)x, (int)y, type, time);
        }

        public override void Update(GameTime gameTime) {
            base.Update(gameTime);
            menu.process(gameTime);
        }

        public override void Draw(GameTime gameTime) {
            base.Draw(gameTime);
            menu.BeginDraw(spriteBatch);
            menu.Draw(spriteBatch);
            menu.EndDraw(spriteBatch);
#if WINDOWS_PHONE
            if (XnaGame.DefaultImage != null) {
                XnaGame.DefaultImage = null;
            }
#endif
        }
    }
}
