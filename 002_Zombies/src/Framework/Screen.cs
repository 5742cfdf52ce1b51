/*
 * Base for a screen run by a ScreenManager, with virtual lifecycle hooks and optional background
 * loading. StartLoading runs LoadContent on its own thread and marks the screen Loading. The
 * caller then polls Load each frame until it returns true, at which point the screen becomes
 * Active.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies.Framework
{
    public abstract class Screen
    {
        public ScreenManager ScreenManager;
        public ContentManager Content;

        public Microsoft.Xna.Framework.Game Game { get { return this.ScreenManager.Game; } }
        public ScreenState ScreenState;
        /// <summary>
        /// True from StartLoading until Load sees the loading thread finish.
        /// </summary>
        public bool IsLoading { get { return this.loadingThread != null; } }

        public bool IsEnabled;
        public bool IsVisible;

        public int DrawOrder;

        Thread loadingThread;
        protected readonly Object loadingLock = new Object();

        public TimeSpan LoadTime = TimeSpan.FromMilliseconds(5);

        protected Screen()
        {
            this.IsEnabled = true;
            this.IsVisible = true;
        }

        public void StartLoading()
        {
            this.loadingThread = new Thread(
                this.LoadContent);
            this.loadingThread.Name = this + " Loading Thread";
            this.loadingThread.Start();
            this.ScreenState = ScreenState.Loading;
        }

        public void StopLoading()
        {
            // Needs StartLoading to have run first. As a background thread, the loader no longer
            // keeps the process alive on exit.
            this.loadingThread.IsBackground = true;
        }

        /// <summary>
        /// Waits at most 5 ms whatever LoadTime says: a LoadTime of 20 ms still waits 5. Returns
        /// false when no load was started.
        /// </summary>
        public bool Load()
        {
            // MonoGame runs the loader's graphics calls on this thread between frames: a long wait here stalls them.
            if (this.loadingThread != null && this.loadingThread.Join(Math.Min((int)this.LoadTime.TotalMilliseconds, 5)))
            {
                this.loadingThread = null;
                this.ScreenState = ScreenState.Active;
                return true; // Successful loading
            }

            // Before reporting that loading isn't done, waits for any holder of loadingLock to
            // release it.
            lock (this.loadingLock)
            {
                return false;
            }
        }

        public virtual void Initialize()
        {
        }

        public virtual void LoadContent()
        {
        }

        public virtual void UnloadContent()
        {
        }

        public virtual bool HandleInput(
            Input input, GameTime gameTime)
        {
            return false;
        }

        public virtual void Update(GameTime gameTime)
        {
        }

        public virtual void Draw(GameTime gameTime)
        {
        }
    }
}
