/*
 * Drives the running game's in-game HUD through a trial game between the signed-in human and one
 * computer player, acting as a player would: taps at the drawn centres of menu items, tap gestures
 * handed to the game screen, and dice reseeded to chosen values. StartTurn builds and opens each
 * game, lets a test change it before it starts, and carries the human into the "game" menu. Each
 * test then plays part of the first turn and checks both game state and what the HUD shows, and it
 * ends the game in a finally block so the next test starts from the main menu. Game state and
 * menus are read and changed inside Run.Do or Run.WaitFor delegates, while the helpers themselves
 * run on the test thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belvefen.Zombies;
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.MenuSystem;
using Belvefen.Zombies.Tutorial;
using Belvefen.Zombies.Views;
using FengShui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using SharpNeatLib.Maths;
using Xunit;

namespace Zombies.Tests
{
    // The in-game HUD (GameHud) on a running trial game, opened by the turn summary as the game opens it; a test taps the
    // HUD's items where they are drawn and the map where a player would, and plays the human's first turn up to its job.
    [Collection("Game")]
    public class HudTests
    {
        /// <summary>
        /// Every helper reaches the game through this one shared instance.
        /// </summary>
        static RunningGame Run { get { return RunningGame.Instance; } }

        // A trial game as the game setup makes it (the signed-in "Player 1" and one computer player), new or from its save,
        // created and opened at its turn summary as the loading screen does; setUp runs there, then the human starts the turn.
        static ZombiesGame StartTurn(Action<ZombiesGame, HumanPlayer> setUp = null, string saveFile = null)
        {
            // If a game is still active from an earlier test, it is ended here, so CreateGame
            // below starts from no game.
            RunningGame.AtMainMenu();
            if (Get(() => ZombiesGame.ActiveGame != null))
                EndGame();
            // Both of these are set on the game's thread. turnStart stays null until the
            // LoadCompleted handler runs, and that is what the first wait polls.
            ZombiesGame game = null;
            Menu turnStart = null;
            Run.Do(() =>
            {
                ZombiesMenuSystem menus = Run.Menus;
                // The human slot is a signed-in local human with the green token and the green
                // human icon.
                var human = new PlayerData { Brain = Brain.Human, IsSignedInGamer = true, IsLocalPlayer = true, Name = "Player 1",
                    Color = new Color(0x20, 0xB0, 0x30), PlayerTokenColor = PlayerTokenColor.Green, Icon = menus.HumanIcons[PlayerTokenColor.Green] };
                // The computer player is a clone of the first entry in AiPlayers, which is then
                // given the blue token and the blue human icon.
                PlayerData cpu = menus.AiPlayers.Values.First().Clone();
                cpu.Color = new Color(0x20, 0x60, 0xE0);
                cpu.PlayerTokenColor = PlayerTokenColor.Blue;
                cpu.Icon = menus.HumanIcons[PlayerTokenColor.Blue];

                // The menu background is switched off while a game exists; EndGame reactivates it.
                XnaGame.MenuBackgroundScreen.Deactivate();
                // saveFile is passed straight through: it is null for a new game and holds a saved
                // slot's name in the resume test.
                game = XnaGame.GetInstance().CreateGame(new GameParams { SaveFile = saveFile, GameType = GameType.PassAndPlay, RuleSet = menus.RuleSets["trial"],
                    Players = new List<PlayerData> { human, cpu } });
                // turn_start is loaded from the load event, so it can only exist once loading has
                // finished.
                game.LoadCompleted += (sender, e) => turnStart = menus.load("turn_start");
            });
            // Blocks the test thread until that handler has run.
            Run.WaitFor(() => turnStart != null);
            Run.Do(() =>
            {
                // setUp runs after loading but before StartGame, so the decks, map, log and hands
                // it changes are in place when the first turn begins.
                if (setUp != null)
                    setUp(game, (HumanPlayer)game.Players[0]);
                game.StartGame();
                Run.Menus.set(turnStart);
            });
            // Waits for turn_start with no transition pending, presses its start button, then
            // waits for the "game" menu, which hands the turn to the HUD.
            Run.WaitFor(() => MenuIs("turn_start"));
            Tap("start");
            Run.WaitFor(() => MenuIs("game"));
            return game;
        }

        // Back to the main menu, then the game goes, as the pause menu's quit does once it is off the screen.
        static void EndGame()
        {
            // The game is destroyed only after the switch to mainmenu has settled. The background
            // is then reactivated with the argument 1f.
            Run.Do(() => Run.Menus.set("mainmenu"));
            Run.WaitFor(() => MenuIs("mainmenu"));
            Run.Do(() =>
            {
                XnaGame.GetInstance().DestroyGame();
                XnaGame.MenuBackgroundScreen.Reactivate(1f);
            });
        }

        // (On the game's thread.)
        static bool MenuIs(string name)
        {
            // This is false while any transition is pending, because nextMenu is then non-null. It
            // reads menu state, so it must run inside Run.Do or Run.WaitFor.
            return Run.Menus.nextMenu == null && Run.Menus.currentMenu.name == name;
        }

        static T Get<T>(Func<T> value)
        {
            // Runs the delegate on the game through Run.Do and returns its value to the test
            // thread.
            return Run.Do(value);
        }

        // The item at the end of the path: a name in the current menu, then child names.
        static MenuItem Item(params string[] path)
        {
            // Walks one level per name; for example, ("place_tile", "btn_done", "locations",
            // "next") descends three times below place_tile. A missing name throws
            // KeyNotFoundException, which Tap's wait catches.
            MenuItem item = Run.Menus.currentMenu.itemsKeyed[path[0]];
            for (int i = 1; i < path.Length; i++)
                item = item.children[path[i]];
            return item;
        }

        static bool Shown(params string[] path)
        {
            return Get(() => Item(path).IsShown());
        }

        static void WaitShown(params string[] path)
        {
            // Uses the same limit of 60 that Tap's wait uses.
            Run.WaitFor(() => Item(path).IsShown(), 60);
        }

        // A tap in the middle of the item once it can be touched, as a player waits for a button to appear.
        static void Tap(params string[] path)
        {
            // Keeps polling until the item and every ancestor are visible, not hidden, enabled,
            // above zero alpha and not busy, no menu switch is pending and the HUD is enabled. Any
            // one of these failing means the tap could miss or be ignored.
            Run.WaitFor(() =>
            {
                MenuItem item;
                try { item = Item(path); }
                catch (KeyNotFoundException) { return false; }    // a card not dealt yet
                for (MenuItem i = item; i != null; i = i.parent)
                    if (!i.visible || i.isHidden || !i.enabled || i.alpha <= 0 || i.isBusy())
                        return false;
                return Run.Menus.nextMenu == null && GameHud.IsEnabled;
            }, 60);
            // The centre is read after the wait and tapped through Run.Tap, so the tap goes
            // through the screen like a real touch.
            Point center = Get(() => Item(path).Bounds.Center);
            Run.Tap(center.X, center.Y);
        }

        // A tap on the map at a screen point, as the game screen hands the touch panel's gestures to its top view.
        static void TapMap(Func<Vector2> where)
        {
            // A fresh Input carrying one Tap gesture is given directly to the active game screen.
            // where() is evaluated on the game's thread, so it reads the view's current point.
            Run.Do(() =>
            {
                var input = new Input();
                input.Initialize();
                input[PlayerIndex.One].Gestures.Add(new GestureSample(GestureType.Tap, TimeSpan.Zero, where(), Vector2.Zero, Vector2.Zero, Vector2.Zero));
                ZombiesGame.ActiveGame.GameScreen.HandleInput(input, new GameTime());
            });
        }

        // The next dice come out as given (the game's dice are a seeded FastRandom).
        static void SeedDice(params int[] rolls)
        {
            // Counts seeds up from 0 until the first rolls.Length values produced by that seed
            // match rolls; for example, SeedDice(1, 1) stops at the first seed whose first two
            // rolls are both 1. It then reseeds the active game's DiceRandom with that seed. If no
            // seed gives the sequence, the loop does not end.
            int seed = 0;
            while (!rolls.SequenceEqual(Rolls(seed, rolls.Length)))
                seed++;
            Run.Do(() => ZombiesGame.ActiveGame.DiceRandom.Reinitialise(seed));
        }

        static IEnumerable<int> Rolls(int seed, int count)
        {
            var random = new FastRandom(seed);
            // Next(6) yields 0 to 5, and adding 1 turns it into a die face from 1 to 6.
            for (int i = 0; i < count; i++)
                yield return random.Next(6) + 1;
        }

        /// <summary>
        /// Swaps the first tile with the given name into index 0. The deck is left unchanged if no
        /// tile has that name.
        /// </summary>
        static void PutOnTop(MapDeck deck, string tile)
        {
            for (int i = 0; i < deck.Count; i++)
            {
                if (deck[i].Name == tile)
                {
                    MapTile top = deck[0];
                    deck[0] = deck[i];
                    deck[i] = top;
                    return;
                }
            }
        }

        // The turn's start as a player in a hurry plays it: Auto tile, Auto tokens, Done (then the drawn cards show).
        static void PlaceTileAutomatically()
        {
            // Each Tap waits for its own button, so the three steps follow one another in order.
            Tap("place_tile", "btn_auto");
            Tap("populate_tile", "automate");
            Tap("populate_tile", "btn_done");
        }

        static void PlaceTileAndDrawCards()
        {
            // Leaves the turn at the movement roll once the drawn cards are closed.
            PlaceTileAutomatically();
            Tap("card_hud", "close");
        }

        [Fact]
        public void TurnBeginsForTheCurrentPlayerAndShowsThem()
        {
            // The finally block ends the game even after a failed assert, so the next test does
            // not find it running.
            try
            {
                ZombiesGame game = StartTurn();
                WaitShown("place_tile");
                Run.Do(() =>
                {
                    // The human is placing a tile, shown as current with "3" hearts. The other
                    // player fills slot player_0, and slot player_1 stays hidden with only two
                    // players.
                    Assert.Equal(Phase.PlaceTile, game.Players[0].CurrentPhase);
                    Assert.Equal("Player 1", Item("current_player", "name").text);
                    Assert.Equal("3", Item("current_player", "hearts").text);
                    Assert.Equal(game.Players[1].Name, Item("player_0", "name").text);
                    Assert.False(Item("player_1").visible);
                    Assert.False(Item("replay-ui").visible);
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void SavedTurnResumesWhereItWasLeft()
        {
            // Declared outside the try so the finally block can delete the slot.
            string save = null;
            try
            {
                ZombiesGame game = StartTurn();
                PlaceTileAutomatically();
                WaitShown("card_hud");
                string[] hand = Get(() =>
                {
                    game.SaveGame();    // as the program does when it is sent away
                    save = game.SaveFileName;
                    // The hand's keys are captured before the game is destroyed, so they can be
                    // compared with the resumed hand.
                    return game.Players[0].Hand.Select(c => c.Key).ToArray();
                });
                EndGame();

                // Resumes through the same path, with the save slot's name passed as saveFile.
                game = StartTurn(saveFile: save);
                WaitShown("card_hud");
                Run.Do(() =>
                {
                    Assert.Equal(Phase.DrawEventCards, game.CurrentPlayer.CurrentPhase);
                    Assert.Equal(hand, game.CurrentPlayer.Hand.Select(c => c.Key));
                    // The phase, the hand and the placed-tile count of 2 all match the state at
                    // the moment of saving.
                    Assert.Equal(2, game.Map.PlacedTiles.Count);
                });
                Tap("card_hud", "close");
                WaitShown("movement_roll");
            }
            finally
            {
                EndGame();
                // The slot is deleted only if the save was made.
                if (save != null)
                    Run.Do(() => XnaGame.Prefs.DeleteSaveSlot(save));
            }
        }

        [Fact]
        public void TilePanelMovesRotatesAndConfirmsTheTileTappedOnTheMap()
        {
            try
            {
                // The crossroads is put on top of the deck, so the drawn tile is known.
                StartTurn((game, human) => PutOnTop(game.MapDeck, "crossroads"));
                WaitShown("place_tile", "btn_auto");
                Assert.False(Shown("place_tile", "btn_done"));    // with Prev, Rotate and Next: there is no tile to move yet

                // Tapping the tile's point of interest selects it. Done appears only after this.
                TapMap(() => Player.PlaceTileView.PointOfInterest);
                WaitShown("place_tile", "btn_done");
                MapTile tile = Get(() => Player.PlaceTileView.Tile);
                Location tapped = Get(() => tile.Location);
                // Next must move the tile and Prev must bring it back to the tapped location;
                // rotate must change its facing.
                Tap("place_tile", "btn_done", "locations", "next");
                Assert.NotEqual(tapped, Get(() => tile.Location));
                Tap("place_tile", "btn_done", "locations", "prev");
                Assert.Equal(tapped, Get(() => tile.Location));
                CardinalDirection facing = Get(() => tile.Facing);
                Tap("place_tile", "btn_done", "locations", "rotate");
                Assert.NotEqual(facing, Get(() => tile.Facing));
                facing = Get(() => tile.Facing);

                // After Done, the populate panel holds the same tile, at the last location and
                // facing set.
                Tap("place_tile", "btn_done");
                WaitShown("populate_tile");
                Run.Do(() =>
                {
                    Assert.False(Item("place_tile").IsShown());
                    Assert.Same(tile, Player.PlaceTokensView.Tile);
                    Assert.Equal(tapped, tile.Location);
                    Assert.Equal(facing, tile.Facing);
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void TileThatFitsNowhereOffersDoneAloneAndDoneMovesTheTurnOn()
        {
            try
            {
                // Dead-end buildings on the square's four sides leave the drawn tile no road to join.
                ZombiesGame game = StartTurn((g, human) =>
                {
                    // The hospital's TileData is found by scanning the deck by index; First throws
                    // if the deck has no hospital.
                    var hospital = Enumerable.Range(0, g.MapDeck.Count).Select(n => g.MapDeck[n]).First(t => t.Name == "hospital").TileData;
                    // These are the four neighbours of the origin. Each gets a new hospital tile
                    // at the first rotation valid for that side, and First throws if the side is
                    // not a valid location.
                    foreach (var side in new[] { new Location(-1, 0), new Location(0, 1), new Location(1, 0), new Location(0, -1) })
                    {
                        var tile = new MapTile(hospital);
                        g.Map.PlaceTile(tile, side, g.Map.GetValidTileLocations(tile).First(l => l.TileLocation == side).Rotations[0]);
                    }
                });
                WaitShown("place_tile", "btn_done");
                Run.Do(() =>
                {
                    Assert.Empty(Player.PlaceTileView.ValidLocations);
                    Assert.Equal(XnaGame.Text["no-valid-locations"], Item("place_tile", "title").text);
                    Assert.False(Item("place_tile", "btn_auto").IsShown());
                    Assert.False(Item("place_tile", "btn_done", "locations").IsShown());
                });

                Tap("place_tile", "btn_done");
                WaitShown("card_hud");
                Run.Do(() =>
                {
                    Assert.Equal(Phase.DrawEventCards, game.Players[0].CurrentPhase);
                    // Five placed tiles means the four hospitals plus one more, so the drawn tile
                    // was not added.
                    Assert.Equal(5, game.Map.PlacedTiles.Count);
                    Assert.False(Item("place_tile").IsShown());
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void AutomatedTileIsPopulatedWithZombiesHeartsAndBulletsFromThePanel()
        {
            try
            {
                ZombiesGame game = StartTurn((g, human) => PutOnTop(g.MapDeck, "hardware_store"));    // 3 zombies, a heart, a bullet
                Tap("place_tile", "btn_auto");
                WaitShown("populate_tile");
                PlaceTokensView view = Get(() => Player.PlaceTokensView);
                Assert.Equal("hardware_store", Get(() => view.Tile.Name));

                // The hearts button switches the view to Hearts, and a map tap then places one
                // heart at the point of interest. The bullets steps below work the same way.
                Tap("populate_tile", "buttons", "hearts");
                Assert.Equal(PlaceTokensState.Hearts, Get(() => view.State));
                TapMap(() => view.PointOfInterest);
                Assert.Equal(1, Get(() => view.Hearts.Count));
                Tap("populate_tile", "buttons", "bullets");
                TapMap(() => view.PointOfInterest);
                Assert.Equal(1, Get(() => view.Bullets.Count));
                // These locations are kept so the tokens can be looked for on the map once they
                // are committed.
                Location heart = Get(() => view.Hearts[0]), bullet = Get(() => view.Bullets[0]);
                Assert.Equal("3", Get(() => Item("populate_tile", "buttons", "num_zombies").text));

                // Automate places the zombies; Done only appears once all three are placed.
                Tap("populate_tile", "automate");
                WaitShown("populate_tile", "btn_done");
                Assert.Equal(3, Get(() => view.Zombies.Count));
                Tap("populate_tile", "btn_done");
                WaitShown("card_hud");
                Run.Do(() =>
                {
                    Assert.False(Item("populate_tile").IsShown());
                    // After Done, the heart and bullet sit in exactly the cells chosen, and all
                    // three zombies are on the hardware store.
                    Assert.NotNull(game.Map.GetCell(heart).GetToken<HeartToken>());
                    Assert.NotNull(game.Map.GetCell(bullet).GetToken<BulletToken>());
                    Assert.Equal(3, game.Zombies.Count(z => z.Token.Tile.Name == "hardware_store"));
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void HandShowsTheDrawnCardsAndACardIsPlayedOnTheChosenPlayer()
        {
            EventCard fear = null;
            try
            {
                ZombiesGame game = StartTurn((g, human) =>
                {
                    fear = g.EventDeck.CreateCard(g.EventCards["fear"]);    // held from an earlier turn: two cards are drawn
                    human.AddCardToHand(fear);
                });
                Player player = Get(() => game.Players[0]), cpu = Get(() => game.Players[1]);
                PlaceTileAutomatically();
                WaitShown("card_hud");
                Run.Do(() =>
                {
                    // Three cards are the held fear card plus two drawn ones. Each shown large
                    // card's image must be the same object as the matching hand card's SmallImage,
                    // in hand order.
                    Assert.Equal(3, player.Hand.Count);
                    Assert.Equal(XnaGame.Text["cards_drawn"], Item("card_hud", "title").text);
                    MenuItemCollection shown = Item("card_hud", "large_cards").children;
                    for (int i = 0; i < 3; i++)
                        Assert.Same(player.Hand[i].SmallImage, shown["large_card" + i].children["image"].image);
                });

                // The first large card opens the detail view, and the wait checks that the detail
                // shows fear's title.
                Tap("card_hud", "large_cards", "large_card0", "image");
                Run.WaitFor(() => Item("card_hud", "detail_card", "name", "large").text == fear.Title);
                Tap("card_hud", "detail_card", "play");
                WaitShown("target_player");
                // The computer player's icon in slot player_0 picks it as the target. The card tip
                // is acknowledged, and the wait then gives up to 30 for the card to land in the
                // computer player's CardsInPlay.
                Tap("player_0", "usericon");
                Tap("cardtip-ui", "ok");
                Run.WaitFor(() => cpu.CardsInPlay.Contains(fear), 30);
                Run.Do(() =>
                {
                    Assert.DoesNotContain(fear, player.Hand);
                    Assert.Same(cpu, fear.TargetPlayer);
                    Assert.False(Item("target_player").IsShown());
                    Assert.False(Item("card_hud").IsShown());
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void BlueDieMovesThePlayerToTheTappedCell()
        {
            try
            {
                ZombiesGame game = StartTurn();
                HumanPlayer human = Get(() => (HumanPlayer)game.Players[0]);
                PlaceTileAndDrawCards();
                // Seeded before the tap, so the blue die rolls 1. The HUD then shows the die's
                // value as frame 0 and leaves one step of movement.
                SeedDice(1);
                Tap("movement_roll", "dice_blue");
                Run.WaitFor(() => human.MovementView.State == MovementViewState.SelectingDestination, 30);
                Assert.Equal(1, Get(() => human.MovementRemaining));
                Assert.Equal(0, Get(() => Item("movement_roll", "dice_blue", "value").frame));

                // The target is the first selectable location other than the token's own. The
                // assert after Continue expects the tap at the view's point of interest to land
                // there.
                Location target = Get(() => human.SelectableLocations.First(l => l != human.Token.Location));
                TapMap(() => human.MovementView.PointOfInterest);
                Tap("movement", "continue");
                WaitShown("dice_red");
                Run.Do(() =>
                {
                    Assert.Equal(target, human.Token.Location);
                    Assert.False(Item("movement").IsShown());
                    Assert.False(Item("movement_roll").IsShown());
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void GreenDieWithAHeartAndBulletsWinsTheFight()
        {
            try
            {
                // Logs a zombie spawn on the human's own location before the game starts. The wait
                // then lets it appear as an aggressive zombie in that cell.
                ZombiesGame game = StartTurn((g, human) => g.Log.Add(human, new SpawnZombieEvent(human.Token.Location)));
                Player player = Get(() => game.Players[0]);
                Run.WaitFor(() => player.Token.Cell.HasAggressiveZombie);
                Zombie zombie = Get(() => player.Token.Cell.GetToken<ZombieToken>().Owner);
                PlaceTileAndDrawCards();
                Tap("fight", "start");
                WaitShown("combat_hud");
                Assert.Equal("4", Get(() => Item("combat_hud", "combat_strength", "value").text));

                // One seeded roll is used for each tap on the green die, so both rolls come out as
                // 1.
                SeedDice(1, 1);
                Tap("combat_hud", "dice_green");    // 1 against 4: use a heart (and roll again) or 3 bullets
                WaitShown("combat_hud", "use_heart");
                Assert.True(Shown("combat_hud", "use_bullet"));
                Tap("combat_hud", "use_heart");
                // The heart brings the human from 3 hearts to 2, and the second roll of 1 is then
                // settled with bullets.
                Assert.Equal(2, Get(() => player.Hearts));
                Tap("combat_hud", "dice_green");
                Tap("combat_hud", "use_bullet");
                WaitShown("movement_roll");
                Run.Do(() =>
                {
                    // Hearts, bullets and trophies end at 2, 0 and 1.
                    Assert.Equal(new[] { 2, 0, 1 }, new[] { player.Hearts, player.Bullets, player.Trophies });
                    Assert.True(zombie.IsDead);
                    Assert.False(Item("combat_hud").IsShown());
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void RedDieMovesThatManyZombies()
        {
            try
            {
                ZombiesGame game = StartTurn((g, human) => PutOnTop(g.MapDeck, "crossroads"));    // 4 zombies
                PlaceTileAndDrawCards();
                // Movement is skipped so the red die comes up straight away.
                Tap("movement", "skip");
                WaitShown("dice_red");
                // Seeding 2 makes the red die roll 2, which shows on the done button.
                SeedDice(2);
                Tap("dice_red");
                WaitShown("zombie_roll", "done");
                Assert.Equal("2", Get(() => Item("zombie_roll", "done", "value").text));
                // Every zombie's location is recorded before moving, so exactly two changed
                // locations can be counted.
                Dictionary<Zombie, Location> before = Get(() => game.Zombies.ToDictionary(z => z, z => z.Token.Location));
                Tap("zombie_roll", "done");
                WaitShown("finish_turn");
                Run.Do(() =>
                {
                    Assert.Equal(2, game.Zombies.Count(z => z.Token.Location != before[z]));
                    Assert.Equal(0, game.CurrentPlayer.ZombiesLeftToMove);
                    Assert.False(Item("zombie_roll").IsShown());
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void FinishTurnDiscardsTheMarkedCardAndPassesTheTurn()
        {
            try
            {
                ZombiesGame game = StartTurn();
                Player human = Get(() => game.Players[0]);
                PlaceTileAutomatically();
                // ui-discard marks the first card in hand for discard without removing it yet.
                Tap("card_hud", "large_cards", "large_card0", "ui-discard");
                EventCard marked = Get(() => human.Hand[0]);
                Assert.True(Get(() => marked.Discard));
                Tap("card_hud", "close");
                Tap("movement", "skip");
                SeedDice(1);
                Tap("dice_red");
                Tap("zombie_roll", "done");
                // The discard count is taken before finishing; afterwards it must grow by exactly
                // 1 as the turn passes to Players[1].
                int discarded = Get(() => game.EventDeck.DiscardCount);

                Tap("finish_turn");
                Tap("cardtip-ui", "ok");    // the card tip shows the discarded card
                Run.WaitFor(() => MenuIs("turn_start"), 30);
                Run.Do(() =>
                {
                    Assert.Same(game.Players[1], game.CurrentPlayer);
                    Assert.DoesNotContain(marked, human.Hand);
                    Assert.Equal(discarded + 1, game.EventDeck.DiscardCount);
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void TutorialTipShowsAndATouchDismissesIt()
        {
            try
            {
                // A player with a card in play who has seen the card review tip is told to use the card while reviewing.
                ZombiesGame game = StartTurn((g, human) =>
                {
                    // Marking CardsDrawn complete leaves the in-play tip to show. The card is
                    // given an owner and added to CardsInPlay directly, without being played.
                    human.CompletedTips.Add(TutorialTip.CardsDrawn);
                    EventCard card = g.EventDeck.CreateCard(g.EventCards["hey_look_a_shotgun"]);
                    card.Owner = human;
                    human.CardsInPlay.Add(card);
                });
                PlaceTileAutomatically();
                string text = XnaGame.Text["tut_use_card_in_play"];
                // Newlines in the box's text are turned into spaces before it is compared with the
                // localized string.
                Run.WaitFor(() => Item("tutorial", "zombie_box").IsShown() && Item("tutorial", "zombie_box", "textbox", "text").text.Replace('\n', ' ') == text, 30);

                // A tap at a fixed screen point. Once the box hides, CardsInPlay counts as
                // completed and the card HUD stays shown.
                Run.Tap(600, 240);
                Run.WaitFor(() => !Item("tutorial", "zombie_box").IsShown());
                Assert.Contains(TutorialTip.CardsInPlay, Get(() => game.Players[0].CompletedTips));
                Assert.True(Shown("card_hud"));
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void GameMessageReachesTheTicker()
        {
            try
            {
                ZombiesGame game = StartTurn();
                Run.Do(() => game.Log.Add(game.CurrentPlayer, new MessageEvent("Player 1 played a card")));    // as the engine reports a card
                // The ticker shows the message with a "• " prefix in front of it.
                Run.WaitFor(() => Item("event_log").children.Any(i => i.visible && i.text == "• Player 1 played a card"), 60);
            }
            finally
            {
                EndGame();
            }
        }
    }
}
