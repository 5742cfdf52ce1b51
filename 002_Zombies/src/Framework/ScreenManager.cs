using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies.Framework
{

    public class ScreenManager : DrawableGameComponent
    {
        #region DrawOrderScreenComparer

        /// <summary>
        /// A <see cref="IComparer&lt;Screen&gt;"/> to sort screens by the drawn in increasing order.
        /// </summary>
        private class DrawOrderScreenComparer : IComparer<Screen>
        {
            /// <summary>
            /// Orders by ascending DrawOrder, so lower values update and draw first.
            /// </summary>
            public int Compare(Screen x, Screen y)
            {
                return x.DrawOrder - y.DrawOrder;
            }
        }

        #endregion

        private static readonly DrawOrderScreenComparer screenComparer = new DrawOrderScreenComparer();

        /// <summary>
        /// The <see cref="ContentManager"/> used to manage the loading and unloading of game assets. 
        /// </summary>
        private ContentManager content;

        /// <summary>
        /// Container object for the players' input.
        /// </summary>
        private Input input;

        /// <summary>
        /// A <see cref="List&lt;Screen&gt;"/> containing all the <see cref="Screen"/>s currently in play.
        /// </summary>
        private List<Screen> screens;

        /// <summary>
        /// A <see cref="Queue&lt;Screen&gt;"/> containing all the <see cref="Screen"/>s that have not yet been loaded into <see cref="screens"/>.
        /// </summary>
        private Queue<Screen> loadingQueue;

        /// <summary>
        /// Scratch lists reused each frame to avoid allocating; each is cleared at the end of the
        /// call that fills it.
        /// </summary>
        private List<Screen> updateList;
        private List<Screen> drawList;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScreenManager"/> class.
        /// </summary>
        public ScreenManager(Microsoft.Xna.Framework.Game game)
            : base(game)
        {
            input = new Input();
            screens = new List<Screen>();
            loadingQueue = new Queue<Screen>();
            updateList = new List<Screen>();
            drawList = new List<Screen>();
        }

        /// <summary>
        /// Called after the <see cref="DrawableGameComponent"/> is created.
        /// </summary>
        public override void Initialize()
        {
            this.content = new ContentManager(Game.Services, "Content");
            input.Initialize();
        }

        /// <summary>
        /// Called when the <see cref="DrawableGameComponent"/> needs to load its data.
        /// </summary>
        protected override void LoadContent()
        {

        }

        /// <summary>
        /// Called when the <see cref="DrawableGameComponent"/> needs to unload its data.
        /// </summary>
        protected override void UnloadContent()
        {
            // Only screens that have started loading are stopped and unloaded; queued screens not
            // yet started are just dropped.
            foreach (Screen screen in loadingQueue)
            {
                if (screen.IsLoading)
                {
                    screen.StopLoading();
                    screen.UnloadContent();
                }
            }

            loadingQueue.Clear();

            foreach (Screen screen in screens)
            {
                screen.UnloadContent();
            }

            screens.Clear();

            // Runs after the screens unload, since screens without their own ContentManager share
            // this one.
            content.Unload();
        }

        /// <summary>
        /// Called when the <see cref="DrawableGameComponent"/> needs to be updated.
        /// </summary>
        /// <param name="gameTime">The current <see cref="GameTime"/>.</param>
        public override void Update(GameTime gameTime)
        {
            // Loads only the front screen of the queue; later screens wait until its Load returns
            // true.
            LoadPendingScreens();

            // While the window is inactive input is not polled and screens see the last state.
            if (Game.IsActive) 
                input.Update(gameTime);

            foreach (Screen screen in screens)
            {
                if (screen.IsEnabled)
                {
                    updateList.Add(screen);
                }
            }

            // List.Sort is not stable, so screens with equal DrawOrder may swap order between
            // frames.
            updateList.Sort(screenComparer);

            // Input goes from the highest DrawOrder down; a screen returning true keeps it from
            // every screen below.
            for (int i = updateList.Count - 1; i >= 0; i--)
            {
                if (updateList[i].HandleInput(input, gameTime))
                    break;
            }

            foreach (Screen screen in updateList)
            {
                // Checked again because HandleInput may have disabled a screen this frame.
                if (screen.IsEnabled)
                    screen.Update(gameTime);
            }

            updateList.Clear();
        }

        /// <summary>
        /// Called when the <see cref="DrawableGameComponent"/> needs to be drawn.
        /// </summary>
        /// <param name="gameTime">The current <see cref="GameTime"/>.</param>
        public override void Draw(GameTime gameTime)
        {
            foreach (Screen screen in screens)
            {
                if (screen.IsVisible)
                {
                    drawList.Add(screen);
                }
            }

            drawList.Sort(screenComparer);

            foreach (Screen screen in drawList)
            {
                screen.Draw(gameTime);
            }

            drawList.Clear();
        }

        /// <summary>
        /// Adds a new screen to the screen manager.
        /// </summary>
        /// <param name="screen">The screen to add.</param>
        public void AddScreen(Screen screen)
        {
            // Only loaded screens are checked; the loading queue is not.
            if (screens.Contains(screen))
                return;

            screen.ScreenManager = this;
            screen.Initialize();

            // Screens without their own ContentManager share the manager's, created in Initialize;
            // a screen added before Initialize gets null here.
            if (screen.Content == null)
                screen.Content = content;

            loadingQueue.Enqueue(screen);
        }

        /// <summary>
        /// Removes a screen from the screen manager.
        /// </summary>
        /// <param name="screen">The screen to remove.</param>
        public void RemoveScreen(Screen screen)
        {
            // Only loaded screens are removed; a screen still in the loading queue is left there.
            if (screens.Remove(screen))
                screen.UnloadContent();
        }

        /// <summary>
        /// Subroutine called by <see cref="ScreenManager.Update"/> to handle 
        /// loading the screen at the front of the <see cref="loadingQueue"/>.
        /// </summary>
        private void LoadPendingScreens()
        {
            if (loadingQueue.Count == 0) return;

            Screen screen = loadingQueue.Peek();
            if (!screen.IsLoading) screen.StartLoading();

            if (screen.Load())
            {
                loadingQueue.Dequeue();
                screens.Add(screen);
            }
        }
    }
}
