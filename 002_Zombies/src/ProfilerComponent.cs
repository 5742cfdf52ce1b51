/*
 * Draws an on-screen table of all profilers. Each Draw prints every top-level profiler, then its
 * sub-profilers indented 10 pixels per level, showing each one's share of its parent's total time
 * (or, for top-level profilers, of stopwatch time since the last reset) along with average, last
 * and total milliseconds. Once more than a minute of game time has passed, Update resets the
 * stopwatch and every profiler, so the figures cover a recent window. The font is loaded through
 * the component's own ContentManager and unloaded with it.
 */
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Framework.Profiling
{
    class ProfilerComponent : DrawableGameComponent
    {
        ContentManager content;
        double resetTime = 0;

        string font;
        SpriteBatch spriteBatch;
        SpriteFont spriteFont;

        Stopwatch stopwatch;

        public ProfilerComponent(Game game, string font)
            : base(game)
        {
            this.font = font;
            // A private ContentManager, so UnloadContent releases only this component's font.
            content = new ContentManager(base.Game.Services);
        }

        public override void Initialize()
        {
            base.Initialize();
            stopwatch = Stopwatch.StartNew();
        }

        protected override void LoadContent()
        {
            base.LoadContent();
            spriteBatch = new SpriteBatch(base.GraphicsDevice);
            spriteFont = content.Load<SpriteFont>(font);
        }

        protected override void UnloadContent()
        {
            base.UnloadContent();
            spriteBatch.Dispose();
            content.Unload();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            // The reset threshold counts accumulated game time, not stopwatch time.
            resetTime += gameTime.ElapsedGameTime.TotalMilliseconds;
            if (resetTime > 60 * 1000)
            {
                Reset();
            }
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            int y = 25;
            spriteBatch.Begin();
            PrintProfilers(Profiler.AllProfilers, 23, ref y);
            spriteBatch.End();
        }

        public void Reset()
        {
            stopwatch.Reset();
            stopwatch.Start();
            resetTime = 0;
            foreach (Profiler profiler in Profiler.AllProfilers)
            {
                profiler.Reset();
            }
        }

        private void PrintProfilers(System.Collections.Generic.List<Profiler> profilers, int x, ref int y)
        {
            foreach (Profiler profiler in profilers)
            {
                PrintProfiler(profiler, x, ref y);
            }
        }

        private void PrintProfiler(Profiler profiler, int x, ref int y)
        {
            // Example: a child with 5 ms total under a parent with 20 ms shows 25.00%. A zero
            // parent total makes the double division give infinity or NaN.
            System.TimeSpan parentTimeElapsed = profiler.Parent == null ? stopwatch.Elapsed : profiler.Parent.TotalElapsedTime;

            var total = profiler.TotalElapsedTime.TotalMilliseconds;
            var avg = profiler.AverageElapsedTime.TotalMilliseconds;
            var lastElapsed = profiler.LastElapsedTime.TotalMilliseconds;

            var ln = string.Format("{1:F2}%  avg = {2:F2} ms last = {3:F2}  total = {4:F2} ms : {0}", profiler.Name, total * 100 / parentTimeElapsed.TotalMilliseconds, avg, lastElapsed, total);

            // Black is drawn first and white one pixel up and to the left on top of it, so the
            // black shows as a shadow below and to the right.
            spriteBatch.DrawString(spriteFont, ln, new Vector2(x, y), Color.Black);
            spriteBatch.DrawString(spriteFont, ln, new Vector2(x - 1, y - 1), Color.White);
            // y is passed by ref through the recursion, so each nested line lands below the lines
            // drawn before it.
            y += spriteFont.LineSpacing;

            PrintProfilers(profiler.SubProfilers, x + 10, ref y);
        }


    }
}
