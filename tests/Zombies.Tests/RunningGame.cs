using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using Belvefen.Zombies;
using Belvefen.Zombies.MenuSystem;
using FengShui;
using Microsoft.Xna.Framework;
using Xunit;

namespace Zombies.Tests
{
    // Tests that use the running game (or the statics and the store it uses) run one at a time.
    [CollectionDefinition("Game")]
    public class GameCollection { }

    // The program as the README starts it: XnaGame.Run on a thread of its own (one game a test process).
    // A test runs its code on the game's thread between two frames, as the game's own components do.
    public sealed class RunningGame
    {
        /// <summary>
        /// One game a test process: the first read of Instance starts it, and every later read gets
        /// the same game.
        /// </summary>
        static readonly Lazy<RunningGame> instance = new Lazy<RunningGame>(() => new RunningGame());
        public static RunningGame Instance { get { return instance.Value; } }

        /// <summary>
        /// Test threads add actions here and the Driver takes them on the game's thread, so nothing
        /// a test does runs in the middle of a frame.
        /// </summary>
        readonly BlockingCollection<Action> actions = new BlockingCollection<Action>();
        public XnaGame Game { get; private set; }

        class Driver : GameComponent
        {
            readonly RunningGame owner;
            public Driver(Microsoft.Xna.Framework.Game game, RunningGame owner) : base(game) { this.owner = owner; }

            public override void Update(GameTime gameTime)
            {
                Action action;
                // Drains every queued action before the rest of this update, so an action added
                // while the loop runs can still run in this frame.
                while (owner.actions.TryTake(out action))
                    action();
            }
        }

        RunningGame()
        {
            var started = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Game = new XnaGame();
                Game.Components.Add(new Driver(Game, this));
                // Set before Run, so the constructor returns with Game assigned, though its first
                // frame may not have run yet.
                started.Set();
                Game.Run();
            });
            // A background thread, so the test process can end while the game still runs.
            thread.IsBackground = true;
            thread.Start();
            started.Wait();
        }

        // Runs the function on the game's thread before the next frame's update and gives back its result.
        public T Do<T>(Func<T> function)
        {
            T result = default(T);
            Exception error = null;
            var done = new ManualResetEventSlim();
            actions.Add(() =>
            {
                // The exception is caught here so it cannot end the game's thread; the caller
                // throws it instead, wrapped.
                try { result = function(); }
                catch (Exception e) { error = e; }
                done.Set();
            });
            // A failed wait throws here, but the action stays queued and can still run at a later
            // frame.
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "the game did not reach its next frame");
            if (error != null)
                throw new Exception("on the game's thread", error);
            return result;
        }

        public void Do(Action action)
        {
            Do(() => { action(); return 0; });
        }

        // The game's menu system, as XnaGame built it (null until the loading thread has made it).
        internal ZombiesMenuSystem Menus
        {
            get { return (ZombiesMenuSystem)typeof(XnaGame).GetField("menu", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game); }
        }

        internal string CurrentMenu
        {
            // Null while a transition is pending (nextMenu set), so a caller never sees a menu
            // that is about to go.
            get { return Do(() => Menus == null || Menus.currentMenu == null || Menus.nextMenu != null ? null : Menus.currentMenu.name); }
        }

        // A press and release at one spot, as MenuScreen hands the touch panel's to the menus.
        public void Tap(int x, int y)
        {
            Do(() => Menus.handleTouch(new TouchEvent(x, y, TouchType.Press, 0)));
            Do(() => Menus.handleTouch(new TouchEvent(x, y, TouchType.Release, 0)));
        }

        // From the start to the main menu, skipping the logos as a player does.
        public static RunningGame AtMainMenu()
        {
            RunningGame game = Instance;
            game.WaitFor(() => game.Menus != null && game.Menus.currentMenu != null);
            // One tap may skip one logo only, so this taps until the splash is gone, with half a
            // second between taps.
            while (game.CurrentMenu == "splash")
            {
                game.Tap(400, 240);
                Thread.Sleep(500);
            }
            game.WaitFor(() => game.Menus.currentMenu.name != "splash" && game.Menus.nextMenu == null);
            return game;
        }

        // Lets frames run until the condition, checked between frames, holds.
        public void WaitFor(Func<bool> condition, int seconds = 120)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the clock, so it gets one last check after the time
            // is up.
            while (!Do(condition))
            {
                Assert.True(DateTime.Now < end, "timed out waiting in the running game");
                Thread.Sleep(20);
            }
        }
    }
}
