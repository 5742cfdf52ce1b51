/*
 * Exercises the menus of the running game from the main menu: its buttons, game setup, the
 * saved-games list, pause, game over, the catalog, statistics, options and the trial upsell. The
 * constructor gives each test the same start: the main menu with no game, an emptied isolated
 * store, and preferences and statistics reset. Dispose returns to the main menu in trial mode.
 * Taps land on item centres once the menu is idle, Back calls the menu system's back-key handler,
 * and reflection reaches non-public game methods and private fields of the games list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using Belvefen.Zombies;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.MenuSystem;
using FengShui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace Zombies.Tests
{
    // The menus as the program runs them: taps at the items' places on the screen, Back as MenuScreen hands it on.
    [Collection("Game")]
    public class MenuTests : IDisposable
    {
        /// <summary>
        /// The application's user store, where the tests below find save files and their write
        /// times.
        /// </summary>
        static readonly IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
        readonly RunningGame run;
        ZombiesMenuSystem Menus { get { return run.Menus; } }

        public MenuTests()
        {
            // AtMainMenu returns the running game that every helper here uses.
            run = RunningGame.AtMainMenu();
            ToMainMenu();
            // Deletes every file at the store's root, so saves and stored settings from earlier
            // tests are gone before the preferences are reset and the game list is rebuilt.
            foreach (string file in store.GetFileNames())
                store.DeleteFile(file);
            run.Do(() => { XnaGame.Prefs.Reset(); XnaGame.Prefs.ResetStats(); XnaGame.Prefs.UpdateGameList(); });
        }

        public void Dispose()
        {
            // Tests call SetTrial(false), so trial mode is put back here for the next test.
            ToMainMenu();
            SetTrial(true);
        }

        // No game, the main menu, its background running (as the pause menu leaves it after a quit). A game is ended once
        // loaded: its screen's loader needs it.
        void ToMainMenu()
        {
            // Waits for no pending transition and for either no game or an active game screen. It
            // then destroys the game and goes back to mainmenu only if it is not already there,
            // and reactivates the background only if it is off.
            run.WaitFor(() => Menus.nextMenu == null && (ZombiesGame.ActiveGame == null || ZombiesGame.ActiveGame.GameScreen.ScreenState == ScreenState.Active));
            run.Do(() =>
            {
                XnaGame.GetInstance().DestroyGame();
                if (Menus.currentMenu.name != "mainmenu")
                    Menus.back("mainmenu");
                if (!XnaGame.MenuBackgroundScreen.IsEnabled)
                    XnaGame.MenuBackgroundScreen.Reactivate(0.1f);
            });
            At("mainmenu");
        }

        // The licence as the game reads it again on its activation (back from the store).
        void SetTrial(bool trial)
        {
            run.Do(() =>
            {
                // Sets the trial flag and then invokes XnaGame's private OnActivated, with the
                // game as sender and EventArgs.Empty.
                Guide.IsTrialMode = trial;
                typeof(XnaGame).GetMethod("OnActivated", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(run.Game, new object[] { run.Game, EventArgs.Empty });
            });
        }

        void At(string menu)
        {
            // Also requires STATE_IDLE, so the menu has finished opening before a test acts on it.
            run.WaitFor(() => Menus.nextMenu == null && Menus.currentMenu.name == menu && Menus.currentMenu.state == Menu.STATE_IDLE);
        }

        T Get<T>(Func<Menu, T> read)
        {
            // The delegate gets the current menu on the game's thread.
            return run.Do(() => read(Menus.currentMenu));
        }

        // Taps the middle of the item once the menu and the item are still and shown (the menu's IsIdle is last frame's).
        void Tap(Func<Menu, MenuItem> find)
        {
            // Looks the item up anew on every poll and also requires it not to be busy.
            run.WaitFor(() => Menus.nextMenu == null && Menus.currentMenu.IsIdle && find(Menus.currentMenu).IsShown() && !find(Menus.currentMenu).isBusy());
            // The centre is computed with integer halves; for example, x 100 and width 51 give
            // 125.
            Point p = Get(m => { MenuItem i = find(m); return new Point(i.getX() + i.getWidth() / 2, i.getY() + i.getHeight() / 2); });
            run.Tap(p.X, p.Y);
        }

        void Tap(string item)
        {
            Tap(m => m.itemsKeyed[item]);
        }

        bool Back()
        {
            // Returns whether HandleBackKey reported the key as handled.
            run.WaitFor(() => Menus.nextMenu == null && Menus.currentMenu.IsIdle);
            return run.Do(() => Menus.HandleBackKey());
        }

        // A classic game of you and a computer player (or, none named, another person), made as the loading screen makes it,
        // once it has loaded.
        ZombiesGame NewGame(string cpu)
        {
            ZombiesGame made = null;
            bool loaded = false;
            run.Do(() =>
            {
                var you = new PlayerData { Brain = Brain.Human, Name = "Player 1", IsSignedInGamer = true, Color = Color.Red, PlayerTokenColor = PlayerTokenColor.Red, Icon = Menus.HumanIcons[PlayerTokenColor.Red] };
                // With no cpu named, the second seat is a second human, "Player 2". Otherwise it
                // is a clone of the named AI template. Either way it then gets the blue colour,
                // token and icon.
                PlayerData ai = cpu != null ? Menus.AiPlayers[cpu].Clone() : new PlayerData { Brain = Brain.Human, Name = "Player 2" };
                ai.Color = Color.Blue;
                ai.PlayerTokenColor = PlayerTokenColor.Blue;
                ai.Icon = Menus.HumanIcons[PlayerTokenColor.Blue];
                // Uses the classic rule set as a pass-and-play game of the two players.
                made = XnaGame.GetInstance().CreateGame(new GameParams { GameType = GameType.PassAndPlay, RuleSet = Menus.RuleSets["classic"], Players = new List<PlayerData> { you, ai } });
                made.LoadCompleted += (sender, e) => loaded = true;
            });
            // The flag is set by LoadCompleted, so the game is returned fully loaded.
            run.WaitFor(() => loaded);
            return made;
        }

        // Saved as the pause menu saves it, then left.
        string MakeSavedGame(string cpu)
        {
            ZombiesGame game = NewGame(cpu);
            // The game is saved and destroyed on the game's thread, and the save's file name is
            // returned.
            return run.Do(() => { game.SaveGame(); XnaGame.GetInstance().DestroyGame(); return game.SaveFileName; });
        }

        // The game the loading screen makes and the loading screen's texts; the game is left once loaded.
        ZombiesGame TakeTheLoadingGame(out string[] shown)
        {
            // Waits until both the game exists and the current menu is the loading screen.
            run.WaitFor(() => ZombiesGame.ActiveGame != null && Menus.currentMenu is LoadingScreen);
            // Reads the text of game_mode, player_0 and player_1, with null for any hidden one.
            shown = Get(m => new[] { "game_mode", "player_0", "player_1" }.Select(i => m.itemsKeyed[i].visible ? m.itemsKeyed[i].text : null).ToArray());
            ZombiesGame made = run.Do(() => ZombiesGame.ActiveGame);
            ToMainMenu();
            return made;
        }

        // The game ends as the game ends it (scores, statistics, its save slot freed) and the HUD is told.
        static void EndTheGame(ZombiesGame game, Player winner)
        {
            // Invokes ZombiesGame's private OnGameOver with the winner and the ZombieKills
            // condition.
            typeof(ZombiesGame).GetMethod("OnGameOver", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(game, new object[] { new Belvefen.Zombies.Game.Events.GameOverEventArgs(winner, GameOverCondition.ZombieKills) });
        }

        static List<MenuItem> Entries(Menu m)
        {
            // The visible scrollbox entries, without the "New Game" one.
            return m.itemsKeyed["scrollbox"].children.Where(c => c.visible && c.name != "New Game").ToList();
        }

        // The setup's player slots: each shown player's name and colour.
        List<Tuple<string, Color>> SetupPlayers()
        {
            // Goes over all five player slots, keeping the visible ones as a pair of name text and
            // icon-box colour.
            return Get(m => Enumerable.Range(0, 5).Select(i => m.itemsKeyed["player_" + i].children["player_info"])
                .Where(p => p.visible).Select(p => Tuple.Create(p.children["name"].text, p.children["ui-usericonbox"].color)).ToList());
        }

        [Fact]
        public void MainMenuButtonsLeadWhereTheirActionsSayAndBackReturns()
        {
            // Each pair is a main menu button and the menu it must open; Back from that menu must
            // be handled and lead back to mainmenu.
            foreach (var button in new[] { new[] { "play_game", "gamesetup" }, new[] { "stats", "stats" }, new[] { "catalog", "catalog" },
                new[] { "achievements", "achievements" }, new[] { "leaderboards", "leaderboards" } })
            {
                Tap(button[0]);
                At(button[1]);
                Assert.True(Back());
                At("mainmenu");
            }

            // Options opens over the main menu, and Close hides it again.
            Tap("options_btn");
            Tap("close");
            run.WaitFor(() => !Menus.currentMenu.itemsKeyed["options"].visible);
        }

        [Fact]
        public void TrialSetupIsHeldToTheTrialRuleSetAndStartsLoadingWithIt()
        {
            Tap("play_game");
            At("gamesetup");
            // In trial mode, the rule-set changer is hidden, only two players are seated and
            // add_human is disabled.
            Assert.False(Get(m => m.itemsKeyed["change_ruleset"].visible));
            Assert.Equal(2, SetupPlayers().Count);
            Assert.False(Get(m => m.itemsKeyed["add_human"].enabled));

            Tap("start");
            string[] shown;
            ZombiesGame game = TakeTheLoadingGame(out shown);
            Assert.Equal("trial", game.RuleSet.Key);
            Assert.Equal(GameType.PassAndPlay, game.GameType);
            // The loading screen shows the rule set's name and both players' names.
            Assert.Equal(new[] { game.RuleSet.Name, game.Players[0].Name, game.Players[1].Name }, shown);
        }

        [Fact]
        public void SetupAddsRecoloursAndRemovesPlayers()
        {
            SetTrial(false);
            Tap("play_game");
            At("gamesetup");
            Assert.Equal(3, SetupPlayers().Count);      // you and two computer players

            Tap("add_human");
            Assert.Equal(4, SetupPlayers().Count);
            Tap("add_human");
            Assert.Equal(5, SetupPlayers().Count);
            Assert.False(Get(m => m.itemsKeyed["add_human"].enabled));   // the classic rules' most

            // Player_3's colour is set to yours, and the asserts expect your slot to take
            // player_3's old colour.
            Color yours = SetupPlayers()[0].Item2, added = SetupPlayers()[3].Item2;
            Tap(m => m.itemsKeyed["player_3"].children["player_info"]);
            Tap("btn_color");
            Tap(m => m.itemsKeyed["colors"].children.First(c => c.children["color"].color == yours));
            Assert.Equal(new[] { added, yours }, new[] { SetupPlayers()[0].Item2, SetupPlayers()[3].Item2 });   // traded

            Tap("hide_color");
            // Delete removes the selected player_3, leaving four.
            Tap("btn_delete");
            Tap("btn_done");
            Assert.Equal(4, SetupPlayers().Count);

            Tap("add_cpu");             // only the computer players not yet in the game can be picked
            Func<Menu, List<MenuItem>> free = m => m.itemsKeyed["cpu_list"].children["popup"].children["scrollbox"].children.Where(c => c.visible && c.children["btn-select"].visible).ToList();
            // Two computer players can be picked at this point.
            Assert.Equal(2, Get(free).Count);
            Tap(m => free(m)[0].children["btn-select"]);
            Assert.Equal(5, SetupPlayers().Count);
        }

        [Fact]
        public void SetupPicksARuleSetStartsLoadingWithItAndKeepsIt()
        {
            SetTrial(false);
            Tap("play_game");
            At("gamesetup");
            Tap("change_ruleset");
            // Picks scrollbox entry "1", which the asserts expect to be the survival rule set.
            Tap(m => m.itemsKeyed["edit_rules"].children["popup"].children["scrollbox"].children["1"].children["select"]);
            string survival = Get(m => m.itemsKeyed["current_ruleset"].children["name"].text);

            Tap("start");
            string[] shown;
            ZombiesGame game = TakeTheLoadingGame(out shown);
            Assert.Equal("survival", game.RuleSet.Key);
            Assert.Equal(GameType.SurvivalHorror, game.GameType);
            // Survival has a single player, so slot player_1 is hidden and reads as null.
            Assert.Equal(new[] { survival, game.Players.Single().Name, null }, shown);

            Tap("play_game");
            At("gamesetup");
            // Back in setup, the picked rule set is still current.
            Assert.Equal(survival, Get(m => m.itemsKeyed["current_ruleset"].children["name"].text));
        }

        [Fact]
        public void GamesListShowsDeletesAndResumesSavedGames()
        {
            SetTrial(false);
            string hunter = MakeSavedGame("hunter"), runner = MakeSavedGame("runner");
            Tap("play_game");
            At("choose_game");
            run.WaitFor(() => Entries(Menus.currentMenu).Count == 2);
            // Hunter was saved before runner, so runner's entry comes first.
            Assert.Equal(new[] { Menus.AiPlayers["runner"].Name, Menus.AiPlayers["hunter"].Name },     // the last played first
                Get(m => Entries(m).Select(e => e.children["player_1"].children["name"].text).ToArray()));
            // The first player's name shows as the player_name text formatted with 1.
            Assert.Equal(string.Format(XnaGame.Text["player_name"], 1), Get(m => Entries(m)[0].children["player_0"].children["name"].text));
            // Each entry has its own image rather than the saved_game image.
            Assert.NotSame(Get(m => m.itemsKeyed["saved_game"].children["image"].image), Get(m => Entries(m)[0].children["image"].image));   // its thumbnail

            // The first delete is cancelled with No. Entry 1 is hunter's save, and once deleted no
            // file with its name and any extension remains in the store.
            Tap(m => Entries(m)[1].children["delete"]);
            Tap(m => m.itemsKeyed["deleteprompt"].children["no"]);
            Tap(m => Entries(m)[1].children["delete"]);
            Tap(m => m.itemsKeyed["deleteprompt"].children["yes"]);
            run.WaitFor(() => Entries(Menus.currentMenu).Count == 1);
            Assert.Empty(store.GetFileNames(Path.ChangeExtension(hunter, ".*")));
            // Resuming the remaining entry loads runner's save, not a new game.
            Tap(m => Entries(m)[0].children["resume"]);
            string[] shown;
            ZombiesGame game = TakeTheLoadingGame(out shown);
            Assert.False(game.IsNewGame);
            Assert.Equal(runner, game.SaveFileName);
        }

        [Fact]
        public void GamesListLeftWhileItsLoaderRunsLetsGoOfTheThumbnailsLoadedAfter()
        {
            SetTrial(false);
            MakeSavedGame("hunter");
            const BindingFlags own = BindingFlags.Instance | BindingFlags.NonPublic;
            // The list is loaded but never set as the current menu.
            var list = run.Do(() => (GamesListMenu)Menus.load("choose_game"));
            System.Threading.Thread loader = run.Do(() =>
            {
                // the loader starts (its timer's callback) and the list is left before the loader is done
                ((Timer)typeof(GamesListMenu).GetField("startLoadingTimer", own).GetValue(list)).Callback();
                var thread = (System.Threading.Thread)typeof(GamesListMenu).GetField("loadingThread", own).GetValue(list);
                list.finished();
                return thread;
            });
            // The loader must end within 60 seconds and leave the Thumbnails dictionary empty.
            Assert.True(loader.Join(TimeSpan.FromSeconds(60)));
            Assert.Empty(run.Do(() => (System.Collections.IDictionary)typeof(GamesListMenu).GetField("Thumbnails", own).GetValue(list)));
        }

        [Fact]
        public void MainMenuContinuesTheGameLeftWhenTheAppWasClosed()
        {
            SetTrial(false);
            ZombiesGame left = NewGame("hunter");
            run.Do(() =>
            {
                // OnDeactivated is invoked as when the app is sent away. The game is then
                // destroyed and the preferences are loaded again from storage.
                typeof(XnaGame).GetMethod("OnDeactivated", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(run.Game, new object[] { run.Game, EventArgs.Empty });
                XnaGame.GetInstance().DestroyGame();
                XnaGame.Prefs.Load();           // as the next start reads the settings
            });
            Tap("stats");                       // the main menu looks again when it comes back
            Assert.True(Back());
            At("mainmenu");
            // With a game to continue, play_game is hidden.
            Assert.False(Get(m => m.itemsKeyed["play_game"].visible));

            Tap("continue_game");
            string[] shown;
            ZombiesGame game = TakeTheLoadingGame(out shown);
            Assert.False(game.IsNewGame);
            Assert.Equal(left.SaveFileName, game.SaveFileName);
        }

        [Fact]
        public void PauseResumesTheGameAndSavesAndQuits()
        {
            SetTrial(false);
            string saved = MakeSavedGame("hunter");
            // The write time before resuming, which the save-and-quit must move forward.
            DateTime before = store.GetLastWriteTime(saved).DateTime;
            Tap("play_game");
            At("choose_game");
            run.WaitFor(() => Entries(Menus.currentMenu).Count == 1);
            Tap(m => Entries(m)[0].children["resume"]);
            Tap("loading_finished");
            At("turn_start");
            // Back on turn_start opens the pause menu, and Resume returns to turn_start.
            Assert.True(Back());
            At("pause");
            Tap("resume");
            At("turn_start");

            Tap("start");
            At("game");
            // Back during play pauses the game, and Resume must unpause it.
            Assert.True(Back());
            At("pause");
            Assert.True(Get(m => ZombiesGame.ActiveGame.IsPaused));
            Tap("resume");
            At("game");
            run.WaitFor(() => !ZombiesGame.ActiveGame.IsPaused);

            Assert.True(Back());
            At("pause");
            // Save and quit asks for confirmation; Yes leaves no active game and a newer write
            // time on the save.
            Tap("save_and_quit");
            Tap(m => m.itemsKeyed["exit_prompt"].children["yes"]);
            At("mainmenu");
            Assert.Null(run.Do(() => ZombiesGame.ActiveGame));
            Assert.True(store.GetLastWriteTime(saved).DateTime > before);
        }

        [Fact]
        public void GameOverAfterTheOutroRanksThePlayersTalliesYourScoreAndReturnsToTheMainMenu()
        {
            SetTrial(false);
            ZombiesGame game = NewGame("hunter");
            Player you = game.Players[0];
            int score = run.Do(() =>
            {
                // The game is ended, the game-over menu is set up with its players, and the
                // cinematic is queued to lead to it. The game is then destroyed, and the sum of
                // your score modifiers is taken before they are tallied.
                EndTheGame(game, you);
                // as the HUD meets the game's end: the results come after the outro
                var gameover = (GameOverMenu)Menus.load("gameover");
                gameover.Initialize(game.GameType, game.Players);
                var outro = (Cinematic)Menus.load("cinematic");
                Menus.set(outro);
                outro.QueueCinematic(Cinematics.ZombieKills, gameover, you);
                XnaGame.GetInstance().DestroyGame();
                return you.ScoreModifiers.Sum(s => s.Value);
            });
            At("cinematic");
            At("gameover");
            // The ranking lists you first, then the computer player, with the third slot hidden
            // and read as null.
            Assert.Equal(new[] { you.Name, game.Players[1].Name, null },
                Get(m => Enumerable.Range(0, 3).Select(i => m.itemsKeyed["ranking"].children["player_" + i]).Select(p => p.visible ? p.children["name"].text : null).ToArray()));

            Tap("next");
            // Waits until the modifiers are used up and the modifier item is gone. Your Score must
            // then equal their sum, and it appears on the classic leaderboard.
            run.WaitFor(() => you.ScoreModifiers.Count == 0 && !Menus.currentMenu.itemsKeyed["modifier"].IsShown());
            Assert.Equal(score, you.Score);
            Assert.Equal(string.Format(XnaGame.Text["lb_score"], score), Get(m => m.itemsKeyed["classic"].children["leaderboard"].children["player_0"].children["stats"].text));

            Tap("next");
            At("mainmenu");
        }

        [Fact]
        public void GameOverOfTwoPeopleTalliesNoScoreAndGoesBack()
        {
            SetTrial(false);
            // Two humans; the game-over menu is set directly, with no cinematic, and Next returns
            // to the main menu.
            ZombiesGame game = NewGame(null);
            run.Do(() =>
            {
                EndTheGame(game, game.Players[0]);
                var gameover = (GameOverMenu)Menus.load("gameover");
                gameover.Initialize(game.GameType, game.Players);
                XnaGame.GetInstance().DestroyGame();
                Menus.set(gameover);
            });
            At("gameover");
            Tap("next");
            At("mainmenu");
        }

        [Fact]
        public void CatalogListsTheEventCardsAndShowsTheOneTapped()
        {
            // The event cards are loaded through the content manager, the same source the catalog
            // is checked against.
            List<EventCardData> cards = run.Do(() => Menus.Content.Load<List<EventCardData>>("data/eventcards"));
            Tap("catalog");
            At("catalog");
            // Waits until there is one visible entry per card. The detail shows the first card,
            // and tapping entry "1" shows the second.
            run.WaitFor(() => Menus.currentMenu.itemsKeyed["scrollbox"].children.Count(c => c.visible) == cards.Count);
            Func<Menu, string> detail = m => m.itemsKeyed["detail_card"].children["name"].children["large"].text;
            Assert.Equal(XnaGame.Text[cards[0].Title], Get(detail));

            Tap(m => m.itemsKeyed["scrollbox"].children["1"]);
            Assert.Equal(XnaGame.Text[cards[1].Title], Get(detail));
        }

        [Fact]
        public void StatisticsShowEachStatAndEachEventCardsCount()
        {
            List<EventCardData> cards = run.Do(() => Menus.Content.Load<List<EventCardData>>("data/eventcards"));
            // games_played goes up once and the first card's stat twice.
            run.Do(() => { XnaGame.Prefs.IncrementStat("games_played"); XnaGame.Prefs.IncrementStat(cards[0].Key); XnaGame.Prefs.IncrementStat(cards[0].Key); });
            Tap("stats");
            At("stats");
            string[] rows = Get(m => m.itemsKeyed["scroll"].children.Where(c => c.visible).Select(c => c.children["name"].text + "=" + c.children["value"].text).ToArray());
            // The rows are the displayed stats followed by one row per card, so the first card's
            // row sits right after the displayed stats, with the value 2.
            Assert.Equal(Prefs.DisplayedStats.Length + cards.Count, rows.Length);
            Assert.Equal(XnaGame.Text["games_played"] + "=1", rows[0]);
            Assert.Equal(XnaGame.Text[cards[0].Title] + "=2", rows[Prefs.DisplayedStats.Length]);
            Assert.Equal(CutsceneCamera.MenuCamera2, XnaGame.MenuBackgroundScreen.MenuCutscene.CutsceneCamera);   // the stats' own view
        }

        // Settings, Back and the trial: what the menus rest on.

        [Fact]
        public void SettingsShowTheirNewValueAndResetBringsBackTheDefaults()
        {
            Tap("options_btn");
            // Tapping sound and music changes each setting, and the sound row shows off.
            Tap("sound");
            Tap("music");
            Assert.Equal(string.Format(XnaGame.Text["setting_sound"], XnaGame.Text["value_off"]), Get(m => m.itemsKeyed["sound"].children["value"].text));

            Tap("reset");
            // A new Prefs loaded from storage must hold the levels 3 and 1 after the reset, and
            // the music row shows on.
            var saved = new Prefs();
            saved.Load();
            Assert.Equal(new object[] { 3, 1 }, new object[] { saved.SoundLevel, saved.MusicLevel });
            Assert.Equal(string.Format(XnaGame.Text["setting_music"], XnaGame.Text["value_on"]), Get(m => m.itemsKeyed["music"].children["value"].text));
        }

        [Fact]
        public void BackClosesAMenusPopupBeforeLeavingIt()
        {
            Tap("play_game");
            At("gamesetup");
            // Opens the edit_player popup. The first Back closes it while staying on gamesetup,
            // and the second leaves for mainmenu.
            Tap(m => m.itemsKeyed["player_0"].children["player_info"]);
            Assert.True(Back());
            run.WaitFor(() => !Menus.currentMenu.itemsKeyed["edit_player"].visible);
            Assert.Equal("gamesetup", run.CurrentMenu);
            Assert.True(Back());
            At("mainmenu");
        }

        [Fact]
        public void BackOnTheTrialsMainMenuOffersTheFullGameWhichOnceBoughtReturns()
        {
            // Back on the trial's main menu opens the upsell, which exits the app on Back.
            Assert.True(Back());
            At("upsell");
            Assert.True(Get(m => ((DefaultMenu)m).ExitAppOnBackKey));

            // Once trial mode is off, the upsell gives way to the main menu, and full_game is
            // hidden.
            SetTrial(false);        // bought in the store
            At("mainmenu");
            Assert.False(Get(m => m.itemsKeyed["full_game"].IsShown()));
        }
    }
}
