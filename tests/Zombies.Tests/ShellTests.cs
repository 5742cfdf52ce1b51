/*
 * Runs the game's shell against the one running game and its isolated store. Settings, stats, save
 * slots and achievements are written, then read back by a fresh Prefs as a restart would. Mouse
 * input is faked by swapping MonoGame's SDL global mouse-state delegate through reflection, so
 * Input and MenuScreen turn it into touches, taps and menu clicks; Escape is checked as the
 * gamepad's Back. Each test starts at the main menu with an empty store. Code that touches input
 * or the game's objects runs through RunningGame.Do, between frames, and the real mouse delegate
 * is put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Belvefen.Zombies;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Tutorial;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using Xunit;

namespace Zombies.Tests
{
    // The shell: settings, stats and save slots kept across a restart, the mouse as touch, Escape as Back, trial achievements, sound.
    // They share the running game's collection: it uses the same store and statics.
    [Collection("Game")]
    public class ShellTests
    {
        /// <summary>
        /// The tests read and write the same files Prefs does through this store, e.g. settings.xml
        /// and the trialmode.* files.
        /// </summary>
        static readonly IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one: first the game
        /// is brought to its main menu, then the store is emptied.
        /// </summary>
        public ShellTests()
        {
            RunningGame.AtMainMenu();
            // Only files at the store's root are listed and deleted; directories are left as they
            // are.
            foreach (string file in store.GetFileNames())
                store.DeleteFile(file);
        }

        static void HoldKeys(params Keys[] keys)
        {
            // Calls Keyboard's non-public static SetKeys with exactly these keys as held; called
            // with no keys, it releases all of them.
            typeof(Keyboard).GetMethod("SetKeys", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new List<Keys>(keys) });
        }

        [Fact]
        public void SettingsPlayersAndStatsSurviveARestart()
        {
            // Every setting gets a value, so the checks after the reload show that each one is
            // written and read back.
            var prefs = new Prefs();
            prefs.SoundLevel = 1;
            prefs.MusicLevel = 0;
            prefs.VibrationEnabled = false;
            prefs.RuleSet = "classic";
            prefs.CompletedTips.Add(TutorialTip.PlaceTile);
            prefs.UpdatePlayersList(new List<PlayerData> {
                new PlayerData { Brain = Brain.Human, Name = "Player 1", IsSignedInGamer = true, CardTipsEnabled = false, PlayerTokenColor = PlayerTokenColor.Green },
                new PlayerData { Brain = Brain.Computer, Name = "Shown name", Personality = new AiPersonality { Key = "cpu_key" }, Color = Color.Red } });
            // Incremented twice, so the reloaded count must be 2.
            prefs.IncrementStat("games_played");
            prefs.IncrementStat("games_played");
            prefs.Save();
            // Stats are saved by their own call, apart from the settings.
            prefs.SaveStats();

            // A fresh Prefs that loads from the store plays the part of the game after a restart.
            var loaded = new Prefs();
            loaded.Load();
            Assert.Equal(new object[] { 1, 0, false, "classic" }, new object[] { loaded.SoundLevel, loaded.MusicLevel, loaded.VibrationEnabled, loaded.RuleSet });
            Assert.Equal(new[] { TutorialTip.PlaceTile }, loaded.CompletedTips);
            Assert.False(loaded.SignedInPlayer.CardTipsEnabled);
            Assert.Equal(PlayerTokenColor.Green, loaded.SignedInPlayer.PlayerTokenColor);
            Assert.Equal("cpu_key", loaded.Players[1].Name);    // GameSetup finds the computer player by its personality's key
            Assert.Equal(Color.Red, loaded.Players[1].Color);
            Assert.Equal(2, loaded.GetStat("games_played"));
            // A stat that was never incremented reads as 0 rather than failing.
            Assert.Equal(0, loaded.GetStat("player_deaths"));
        }

        [Fact]
        public void SettingsWrittenWithTheHudsTipNamesStillLoad()
        {
            // Saving defaults makes sure settings.xml exists before it is edited by hand.
            new Prefs().Save();
            XElement settings;
            using (Stream stream = store.OpenFile("settings.xml", FileMode.Open))
                settings = XElement.Load(stream);
            settings.Element("CompletedTips").Add(new XElement("Tip", "TurnBegin"));    // how builds before the tidy wrote Introduction
            using (Stream stream = store.OpenFile("settings.xml", FileMode.Create))
                settings.Save(stream);

            var loaded = new Prefs();
            loaded.Load();
            // The old tip name "TurnBegin" must load as TutorialTip.Introduction.
            Assert.Contains(TutorialTip.Introduction, loaded.CompletedTips);
        }

        [Fact]
        public void TrialSaveSlotIsReservedListedOnceWrittenAndDeletedWithItsFiles()
        {
            var prefs = new Prefs();
            prefs.Load();
            string slot = prefs.ReserveSaveSlot();
            Assert.Equal("trialmode.sav", slot);     // the name the main menu continues in the trial
            // Reserving a second time returns the same slot, and the count stays at 1.
            Assert.Equal(slot, prefs.ReserveSaveSlot());
            Assert.Equal(1, prefs.NumSavedGames);

            prefs.UpdateGameList();                   // never saved: not a saved game
            Assert.False(prefs.HasSavedGame());

            // Empty files are enough, because the reload only goes by their names.
            foreach (string file in new[] { slot, "trialmode.info", "trialmode.png" })
                store.CreateFile(file).Dispose();
            var restarted = new Prefs();
            restarted.Load();
            // Once its file exists, a restarted Prefs lists the slot among its games.
            Assert.Contains(slot, restarted.Games);

            restarted.DeleteSaveSlot(slot);
            Assert.False(restarted.HasSavedGame());
            // Deleting the slot removes the .sav file and also the .info and .png beside it.
            Assert.Empty(store.GetFileNames("trialmode.*"));
        }

        // MonoGame's Mouse asks SDL where the pointer is and which buttons are down: a test answers in its place.
        static readonly FieldInfo sdlMouseState = typeof(Mouse).Assembly.GetType("Sdl+Mouse").GetField("GetGlobalState");
        /// <summary>
        /// Taken once, when the class loads, so every test can put the real SDL answer back.
        /// </summary>
        static readonly object realMouseState = sdlMouseState.GetValue(null);

        /// <summary>
        /// Swaps in a delegate of the field's own type that writes the pointer into its two by-ref
        /// ints and returns 1 (the left button's bit) or 0. The pointer is given in screen
        /// coordinates, as the window's origin plus x and y: with the window at (100, 50),
        /// HoldMouse(200, 100) answers (300, 150). The field is static, so the running game sees
        /// the same answer until it is restored.
        /// </summary>
        static void HoldMouse(int x, int y, bool leftButton)
        {
            Rectangle window = RunningGame.Instance.Game.Window.ClientBounds;
            Type answer = sdlMouseState.FieldType;
            ParameterExpression outX = Expression.Parameter(typeof(int).MakeByRefType()), outY = Expression.Parameter(typeof(int).MakeByRefType());
            sdlMouseState.SetValue(null, Expression.Lambda(answer, Expression.Block(
                Expression.Assign(outX, Expression.Constant(window.X + x)),
                Expression.Assign(outY, Expression.Constant(window.Y + y)),
                Expression.Convert(Expression.Constant(leftButton ? 1 : 0), answer.GetMethod("Invoke").ReturnType)), outX, outY).Compile());
        }

        [Fact]
        public void MousePressAndReleaseInPlaceBecomeATouchAndATapWhileADragIsNoTap()
        {
            // Between two frames, so the running game's own input never sees this mouse.
            RunningGame.Instance.Do(() =>
            {
                // Saved here and restored in finally, because TouchPanel's gestures are global.
                GestureType enabled = TouchPanel.EnabledGestures;
                TouchPanel.EnabledGestures = GestureType.Tap | GestureType.Pinch | GestureType.PinchComplete;   // as GameScreen sets them
                try
                {
                    // A separate Input, not the game's own, so only this test reads it.
                    var input = new Input();
                    input.Initialize();
                    InputState mouse = input[PlayerIndex.One];
                    // Every update uses the same frame: 5 s of game time and a 1/60 s step.
                    var frame = new GameTime(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1 / 60.0));

                    HoldMouse(200, 100, true);
                    input.Update(frame);
                    TouchLocation press = Assert.Single(mouse.CurrentTouchState);
                    Assert.Equal(TouchLocationState.Pressed, press.State);
                    Assert.Equal(new Vector2(200, 100), press.Position);
                    // The first frame gives only a Pressed touch at (200, 100), with no gesture
                    // yet.
                    Assert.Empty(mouse.Gestures);

                    input.Update(frame);            // held still a frame: the touch goes on where it is
                    TouchLocation held = Assert.Single(mouse.CurrentTouchState);
                    Assert.Equal(TouchLocationState.Moved, held.State);
                    Assert.Equal(new[] { press.Id, 200, 100 }, new[] { held.Id, (int)held.Position.X, (int)held.Position.Y });

                    // Let go 3 and 2 pixels from where it was pressed, which still counts as a tap
                    // at the release point (203, 102).
                    HoldMouse(203, 102, false);
                    input.Update(frame);
                    TouchLocation release = Assert.Single(mouse.CurrentTouchState);
                    Assert.Equal(TouchLocationState.Released, release.State);
                    Assert.Equal(press.Id, release.Id);
                    GestureSample tap = Assert.Single(mouse.Gestures);
                    Assert.Equal(GestureType.Tap, tap.GestureType);
                    Assert.Equal(new Vector2(203, 102), tap.Position);

                    // The frame after the release has no touch left and does not report the tap
                    // again.
                    input.Update(frame);
                    Assert.Empty(mouse.CurrentTouchState);
                    Assert.Empty(mouse.Gestures);

                    // A drag (the map's camera pan) moves the touch; let go where it began, it is still no tap.
                    HoldMouse(200, 100, true);
                    // A 60-pixel drag, then a release back at (200, 100), where it started.
                    input.Update(frame);
                    HoldMouse(260, 100, true);
                    input.Update(frame);
                    Assert.Equal(TouchLocationState.Moved, Assert.Single(mouse.CurrentTouchState).State);
                    HoldMouse(200, 100, false);
                    input.Update(frame);
                    Assert.Equal(TouchLocationState.Released, Assert.Single(mouse.CurrentTouchState).State);
                    Assert.Empty(mouse.Gestures);
                }
                finally
                {
                    // Runs even if an assertion fails, so the running game never reads this test's
                    // mouse in a later frame.
                    sdlMouseState.SetValue(null, realMouseState);
                    TouchPanel.EnabledGestures = enabled;
                }
            });
        }

        // The menus as MenuScreen hands them the touches.
        class TouchesSeen : Belvefen.Zombies.MenuSystem.ZombiesMenuSystem
        {
            /// <summary>
            /// Records every touch MenuScreen passes on, in order.
            /// </summary>
            public readonly List<FengShui.TouchEvent> Touches = new List<FengShui.TouchEvent>();
            /// <summary>
            /// Built at 800 by 480 on the running game's instance.
            /// </summary>
            public TouchesSeen() : base(XnaGame.GetInstance(), 800, 480) { }
            /// <summary>
            /// Records the touch and returns false instead of acting on it.
            /// </summary>
            public override bool handleTouch(FengShui.TouchEvent touch) { Touches.Add(touch); return false; }
        }

        [Fact]
        public void MenuScreenLetsGoOfATouchWhoseReleaseItMissedAndTakesTheNextOne()
        {
            RunningGame.Instance.Do(() =>
            {
                try
                {
                    var input = new Input();
                    input.Initialize();
                    var menus = new TouchesSeen();
                    var screen = new Belvefen.Zombies.MenuSystem.MenuScreen(menus);
                    // Here the frames are 1/30 s.
                    var frame = new GameTime(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1 / 30.0));

                    HoldMouse(200, 100, true);
                    input.Update(frame);
                    // The screen sees the press at (200, 100).
                    screen.HandleInput(input, frame);
                    HoldMouse(200, 100, false);
                    input.Update(frame);            // the release, taken by a screen above: this one never sees it
                    // Three frames with no touch go through the screen, which never saw the
                    // release.
                    for (int i = 0; i < 3; i++)
                    {
                        input.Update(frame);
                        screen.HandleInput(input, frame);
                    }
                    HoldMouse(300, 200, true);
                    input.Update(frame);
                    // A new press somewhere else, at (300, 200).
                    screen.HandleInput(input, frame);

                    FengShui.TouchEvent last = menus.Touches[menus.Touches.Count - 1];
                    // The last touch the menus got is this new press, so the screen passed it on
                    // instead of holding on to the first touch.
                    Assert.Equal(new[] { (int)FengShui.TouchType.Press, 300, 200 }, new[] { (int)last.type, last.x, last.y });
                }
                finally
                {
                    sdlMouseState.SetValue(null, realMouseState);
                }
            });
        }

        // A click on an item of the current menu as a player makes it, read by the running game's own input.
        static void Click(string item)
        {
            RunningGame game = RunningGame.Instance;
            // Read on the game's thread: the center of the item's bounds in the current menu.
            Point at = game.Do(() => game.Menus.currentMenu.itemsKeyed[item].Bounds.Center);
            try
            {
                // Press, then release; each state is held 100 ms, so the game's own Input reads it
                // over real frames.
                foreach (bool leftButton in new[] { true, false })
                {
                    // Done through Do, so the window's bounds are read and the delegate is swapped
                    // between frames.
                    game.Do(() => HoldMouse(at.X, at.Y, leftButton));
                    Thread.Sleep(100);
                }
            }
            finally
            {
                game.Do(() => sdlMouseState.SetValue(null, realMouseState));
            }
        }

        // An item of the current menu shown or hidden, its transition over.
        static bool Settled(string item, bool shown)
        {
            // Only called from inside WaitFor, so it runs on the game's thread.
            FengShui.MenuItem menuItem = RunningGame.Instance.Menus.currentMenu.itemsKeyed[item];
            return menuItem.IsShown() == shown && !menuItem.isBusy();
        }

        [Fact]
        public void SettingsToggledWithTheMouseInTheOptionsPanelSurviveARestart()
        {
            RunningGame game = RunningGame.Instance;
            // The game's live Prefs, whose values are noted here and restored in finally.
            Prefs prefs = game.Do(() => XnaGame.Prefs);
            int sound = prefs.SoundLevel, music = prefs.MusicLevel;
            bool vibration = prefs.VibrationEnabled;
            try
            {
                Click("options_btn");
                // The panel must be shown and finished moving before its items are clicked.
                game.WaitFor(() => Settled("options", true));
                Click("sound");
                Click("music");
                Click("vibration");

                var restarted = new Prefs();
                restarted.Load();
                // Sound steps through four levels and wraps (3 becomes 0); music flips between 0
                // and 1; vibration flips. The clicks alone must have saved them.
                Assert.Equal(new object[] { (sound + 1) % 4, 1 - music, !vibration },
                             new object[] { restarted.SoundLevel, restarted.MusicLevel, restarted.VibrationEnabled });
            }
            finally
            {
                // The panel is closed and waited out, so later tests start at the plain main menu.
                Click("close");
                game.WaitFor(() => Settled("options", false));
                game.Do(() =>
                {
                    prefs.SoundLevel = sound;
                    prefs.MusicLevel = music;
                    prefs.VibrationEnabled = vibration;
                    // Brings the audio back in line with the restored music level.
                    AudioManager.SetMusicEnabled(music == 1);
                    // Saved again, so the store holds the values from before the test.
                    prefs.Save();
                });
            }
        }

        [Fact]
        public void EscapeReachesTheScreensAsTheBackButton()
        {
            // Between two frames, so the running game's own input never sees the key.
            RunningGame.Instance.Do(() =>
            {
                var input = new Input();
                input.Initialize();

                // Holding Escape for one frame reads as Back pressed now and released in the frame
                // before.
                HoldKeys(Keys.Escape);
                input.Update(new GameTime());
                Assert.Equal(ButtonState.Pressed, input[PlayerIndex.One].CurrentGamePadState.Buttons.Back);
                Assert.Equal(ButtonState.Released, input[PlayerIndex.One].PreviousGamePadState.Buttons.Back);

                // With every key released, Back reads released again.
                HoldKeys();
                input.Update(new GameTime());
                Assert.Equal(ButtonState.Released, input[PlayerIndex.One].CurrentGamePadState.Buttons.Back);
            });
        }

        [Fact]
        public void AchievementEarnedInTheTrialIsKeptForLater()
        {
            RunningGame.Instance.Do(() =>
            {
                // Cleared first, so the count after the reload is exact.
                XnaGame.Prefs.EarnedAchievements.Clear();
                XnaGame.AwardAchievement(ZombiesAchievement.OmegaMan);
                // Awarded twice; the reloaded list must hold it only once.
                XnaGame.AwardAchievement(ZombiesAchievement.OmegaMan);
            });

            // The test calls no Save, so AwardAchievement must store the award itself.
            var restarted = new Prefs();
            restarted.Load();
            Assert.Equal(new[] { ZombiesAchievement.OmegaMan }, restarted.EarnedAchievements);
        }

        [Fact]
        public void AchievementListOpenedAgainShowsEachAchievementOnce()
        {
            RunningGame game = RunningGame.Instance;
            // Built on the game's thread, since it takes the game's BlockedIcon.
            var earned = game.Do(() => new ZombiesAchievement(ZombiesAchievement.OmegaMan, XnaGame.GetInstance().BlockedIcon));
            // The menu system's private toaster, read through reflection.
            var toaster = game.Do(() => (Belvefen.Zombies.MenuSystem.AchievementToaster)typeof(Belvefen.Zombies.MenuSystem.ZombiesMenuSystem)
                .GetField("toaster", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.Menus));
            FengShui.MenuItem list = game.Do(() => toaster.itemsKeyed["achievement_list"]);
            // Added to the game's list for this test and removed in finally.
            game.Do(() => XnaGame.GetAchievementList().Add(earned));
            try
            {
                // The list is opened and closed twice, so a second opening can be checked for
                // duplicate rows.
                for (int shown = 0; shown < 2; shown++)
                {
                    game.Do(() => toaster.handleAction(toaster.itemsKeyed["toaster"], "set achievements"));    // the toast tapped
                    game.WaitFor(() => list.IsShown() && !list.isBusy());
                    // Back must report true while the list is open, and it closes the list.
                    Assert.True(game.Do(() => game.Menus.HandleBackKey()));
                    game.WaitFor(() => !list.visible);
                }
                // After the second opening exactly one row in the scroll box is visible.
                Assert.Single(game.Do(() => list.children["scrollbox"].children), row => row.visible);
            }
            finally
            {
                game.Do(() => XnaGame.GetAchievementList().Remove(earned));
            }
        }

        [Fact]
        public void AudioManagerPlaysACueAndTheMenuMusicFromTheBuiltContent()
        {
            RunningGame.Instance.Do(() => AudioManager.PlayCue(AudioManager.SoundCue.Select));
            // Reflection reaches the static AudioManager instance and its soundEffects array,
            // which is indexed by the cue's enum value.
            object manager = typeof(AudioManager).GetField("audioManager", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var slots = (Array)typeof(AudioManager).GetField("soundEffects", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager);
            object select = slots.GetValue((int)AudioManager.SoundCue.Select);
            var instances = (List<SoundEffectInstance>)select.GetType().GetField("Instances").GetValue(select);
            // Exactly one instance of the Select cue exists, and it is playing.
            Assert.Equal(SoundState.Playing, Assert.Single(instances).State);

            RunningGame.Instance.Do(() => AudioManager.PlayMusic(AudioManager.MusicLoop.Menu));
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
            // The menu loop must be playing and set to repeat.
            Assert.True(MediaPlayer.IsRepeating);
        }
    }
}
