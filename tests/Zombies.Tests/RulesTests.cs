/*
 * Plays whole ZombiesGame turns on the shared running game, one helper per HUD action, and checks
 * the rules through the state each turn leaves. Game state is read and changed inside Do.
 * Running.WaitFor holds the test until the game reaches the wanted phase or view, usually also
 * requiring game.Log.HasEventPending to be false so that logged events are handled before the next
 * step. NewGame and Started build and start a game from the menus' choices, the Play… helpers move
 * it from phase to phase, and SeedDice fixes the dice. Each test destroys its game in finally, and
 * any test that turns trial mode off turns it back on there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Belvefen.Zombies;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Game.Events;
using Belvefen.Zombies.MenuSystem;
using Microsoft.Xna.Framework.GamerServices;
using SharpNeatLib.Maths;
using Xunit;

namespace Zombies.Tests
{
    // The rules: games made from GameParams and a rule set by XnaGame.CreateGame on the running game, each turn driven
    // as the HUD drives it (game.BeginTurn, the HUD's calls on the views and players, and the events it logs).
    [Collection("Game")]
    public class RulesTests
    {
        /// <summary>
        /// Shortcut to the shared running game that Do and WaitFor go through.
        /// </summary>
        static RunningGame Running { get { return RunningGame.Instance; } }

        /// <summary>
        /// Do hands a lambda to the running game and returns its result; the tests read and change
        /// game state inside it, while Running.WaitFor holds the test until a condition holds.
        /// </summary>
        static T Do<T>(Func<T> function) { return Running.Do(function); }
        static void Do(Action action) { Running.Do(action); }

        // The setup menu's choices: the first human is the signed-in local player; computer players and rule sets as the menus hold them.
        static ZombiesGame NewGame(string ruleSet, params Brain[] brains)
        {
            // The main menu's Menus hold the AI player presets, the human icons and the rule sets
            // that the setup below looks up by key.
            var menus = RunningGame.AtMainMenu().Menus;
            ZombiesGame game = Do(() =>
            {
                // Any earlier game is destroyed first, so each test starts from a single new game.
                XnaGame.GetInstance().DestroyGame();
                var players = new List<PlayerData>();
                for (int i = 0; i < brains.Length; i++)
                {
                    // Player i is human when brains[i] is Brain.Human, named "P" plus its index,
                    // and only index 0 is the signed-in gamer; any other brain takes the menu's
                    // "balanced" computer player.
                    var player = brains[i] == Brain.Human
                        ? new PlayerData { Brain = Brain.Human, Name = "P" + i, IsSignedInGamer = i == 0 }
                        : menus.AiPlayers["balanced"].Clone();
                    player.PlayerTokenColor = (PlayerTokenColor)i;
                    // The colour table has two entries, red for index 0 and blue for index 1, so
                    // this helper takes one or two brains; the token colour and the icon follow
                    // the index as well.
                    player.Color = new[] { Microsoft.Xna.Framework.Color.Red, Microsoft.Xna.Framework.Color.Blue }[i];
                    player.Icon = menus.HumanIcons[player.PlayerTokenColor];
                    players.Add(player);
                }
                // A single player makes a SurvivalHorror game and two make PassAndPlay; the rule
                // set named by the test comes from the menus.
                return XnaGame.GetInstance().CreateGame(new GameParams
                {
                    RuleSet = menus.RuleSets[ruleSet],
                    Players = players,
                    GameType = players.Count == 1 ? GameType.SurvivalHorror : GameType.PassAndPlay
                });
            });
            // The created game goes through Started, which waits for its loading and starts it
            // before it is returned.
            return Started(game);
        }

        // As the loading screen: wait for LoadCompleted, then start.
        static ZombiesGame Started(ZombiesGame game)
        {
            bool loaded = false;
            // The handler is attached inside Do before the wait begins, so a LoadCompleted raised
            // by the game sets the flag that the wait then reads.
            Do(() => game.LoadCompleted += (sender, e) => loaded = true);
            Running.WaitFor(() => loaded);
            Do(() => game.StartGame());
            // A new game's first player sits at BeginTurn, while a loaded one may sit at
            // ResumeTurn, so either state counts as started.
            Running.WaitFor(() => game.CurrentPlayer.CurrentPhase == Phase.BeginTurn || game.CurrentPlayer.CurrentPhase == Phase.ResumeTurn);
            return game;
        }

        static void EndGame()
        {
            // Destroys whatever game is current; the tests call it in finally so that a failed
            // assertion leaves no game behind.
            Do(() => XnaGame.GetInstance().DestroyGame());
        }

        // The licence as a test sets it; the game reads it again on activation.
        static void SetTrial(bool trial)
        {
            Do(() =>
            {
                Guide.IsTrialMode = trial;
                // The private OnActivated handler is invoked by reflection with a null sender and
                // empty arguments; renaming that method breaks every test that switches trial
                // mode.
                typeof(XnaGame).GetMethod("OnActivated", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(Running.Game, new object[] { null, EventArgs.Empty });
            });
            Assert.Equal(trial, XnaGame.IsTrialMode());
        }

        static void WaitPhase(ZombiesGame game, Phase phase)
        {
            // Requiring an idle log as well as the phase means that events logged before the phase
            // change have been handled before the test acts.
            Running.WaitFor(() => game.CurrentPlayer.CurrentPhase == phase && !game.Log.HasEventPending);
        }

        static void Log(ZombiesGame game, GameEvent gameEvent)
        {
            // Adds the event as coming from the current player and waits until the log has nothing
            // pending, so each logged step is handled before the next one.
            Do(() => game.Log.Add(game.CurrentPlayer, gameEvent));
            Running.WaitFor(() => !game.Log.HasEventPending);
        }

        // Moves the first tile of that name to the top of the map deck.
        static void TopTile(ZombiesGame game, string name)
        {
            Do(() =>
            {
                // First throws if no tile of that name is in the deck. The two tiles swap places,
                // so the deck keeps its size and the old top tile takes the found tile's index: a
                // match at index 5 trades places with index 0.
                int i = Enumerable.Range(0, game.MapDeck.Count).First(n => game.MapDeck[n].Name == name);
                var top = game.MapDeck[0];
                game.MapDeck[0] = game.MapDeck[i];
                game.MapDeck[i] = top;
            });
        }

        // The HUD's tile buttons: place the tile there (else "automate"), "done"; then "auto_populate_tile", "done".
        static void PlaceTile(ZombiesGame game, Location? at = null, CardinalDirection? facing = null)
        {
            // Player.PlaceTileView is one shared view; the wait makes sure the game has opened it
            // for this turn before the helper drives it.
            Running.WaitFor(() => Player.PlaceTileView.IsActive);
            Do(() =>
            {
                var view = Player.PlaceTileView;
                // With no location, the view's Automate chooses and places the tile and End is not
                // called here; with one, the given facing, or else the first rotation the view
                // offers there, is placed and the view is ended.
                if (at == null)
                {
                    view.Automate();
                    return;
                }
                // First throws when the location is not among the view's valid ones, so callers
                // must name a place the rules accept.
                view.PlaceTile(at.Value, facing ?? view.ValidLocations.First(l => l.TileLocation == at.Value).Rotations[0]);
                view.End();
            });
            // Token placement follows tile placement: its view is automated and ended, then the
            // helper waits until the phase has left PlaceTile.
            Running.WaitFor(() => Player.PlaceTokensView.IsActive);
            Do(() => { Player.PlaceTokensView.Automate(); Player.PlaceTokensView.End(); });
            Running.WaitFor(() => game.CurrentPlayer.CurrentPhase != Phase.PlaceTile);
        }

        // From the turn's start to the movement roll: a straight south of the town square, the drawn cards put away.
        static void PlayToMovementRoll(ZombiesGame game)
        {
            // A straight on top makes this turn's drawn tile known, so placing it at (1, 0) with
            // its first offered rotation succeeds.
            TopTile(game, "straight");
            Do(() => game.BeginTurn());
            PlaceTile(game, new Location(1, 0));
            WaitPhase(game, Phase.DrawEventCards);
            // EndDrawCardEvent closes the draw phase, and the next wait stops at RollForMovement.
            Log(game, new EndDrawCardEvent());
            WaitPhase(game, Phase.RollForMovement);
        }

        // The HUD's "skip_movement", then the zombies' roll and "end_zombies", up to the finish button.
        static void PlayToEndTurn(ZombiesGame game)
        {
            // Movement is skipped only while the turn is still at the roll; callers that have
            // already moved arrive with a later phase.
            if (Do(() => game.CurrentPlayer.CurrentPhase == Phase.RollForMovement))
                Do(() => game.EndMovementRoll(true));
            // The turn either goes on to EndTurn or stops at ZombieMovement, and the second counts
            // only once its view is open, as the HUD would wait for it.
            Running.WaitFor(() => !game.Log.HasEventPending && (game.CurrentPlayer.CurrentPhase == Phase.EndTurn
                || game.CurrentPlayer.CurrentPhase == Phase.ZombieMovement && ((HumanPlayer)game.CurrentPlayer).ZombieMovementView.IsActive));
            if (Do(() => game.CurrentPlayer.CurrentPhase == Phase.ZombieMovement))
            {
                // A zombie roll of 1 is logged and the view automated, then the helper waits for
                // EndTurn.
                Log(game, new ZombieMovementRollEvent(1));
                Do(() => ((HumanPlayer)game.CurrentPlayer).ZombieMovementView.Automate());
            }
            WaitPhase(game, Phase.EndTurn);
        }

        // A survival turn up to the finish button (the whole map is laid: no tile to place).
        static void PlaySurvivalTurnToEnd(ZombiesGame game)
        {
            // There is no tile step here: the survival test shows its turn's phases beginning with
            // DrawEventCards.
            Do(() => game.BeginTurn());
            WaitPhase(game, Phase.DrawEventCards);
            Log(game, new EndDrawCardEvent());
            WaitPhase(game, Phase.RollForMovement);
            PlayToEndTurn(game);
        }

        static void Step(ZombiesGame game, int row, int column, PlayerMovementReason reason = PlayerMovementReason.Self)
        {
            // A step is a PlayerMovementEvent for the current player to that row and column, with
            // Self as the default reason; the movement tests log one step per cell walked.
            Log(game, new PlayerMovementEvent(game.CurrentPlayer, new Location(row, column), reason));
        }

        // A tile of the deck's tile set (no tokens) beside a placed one, turned as the rules allow.
        static MapTile PutTile(ZombiesGame game, string name, Location at)
        {
            return Do(() =>
            {
                // Only the TileData of the first deck tile with that name is used, wrapped in a
                // new MapTile, so the deck keeps its count.
                var tile = new MapTile(Enumerable.Range(0, game.MapDeck.Count).Select(n => game.MapDeck[n]).First(t => t.Name == name).TileData);
                // The tile is placed with the first rotation GetValidTileLocations offers for that
                // location; First throws if none is offered there.
                game.Map.PlaceTile(tile, at, game.Map.GetValidTileLocations(tile).First(l => l.TileLocation == at).Rotations[0]);
                return tile;
            });
        }

        // The current player taken to a cell as the cards take players (bad sense of direction).
        static void Teleport(ZombiesGame game, Location to)
        {
            // EventCard as the reason lets the tests put the player on any cell without a movement
            // roll.
            Log(game, new PlayerMovementEvent(game.CurrentPlayer, to, PlayerMovementReason.EventCard));
        }

        static MapTile Visit(ZombiesGame game, string name, Location at)
        {
            // A tile is laid and the player moved onto its centre cell, which the card tests use
            // to stand in the building where a card may be played.
            var tile = PutTile(game, name, at);
            Teleport(game, Do(() => tile.Center.Location));
            return tile;
        }

        static EventCard Give(ZombiesGame game, Player player, string key)
        {
            return Do(() =>
            {
                // A new card is made from the card data under that key and put straight into the
                // player's hand, then returned so the test can play or mark it.
                var card = game.EventDeck.CreateCard(game.EventCards[key]);
                player.AddCardToHand(card);
                return card;
            });
        }

        // The HUD's PlayCard, for a card it found playable (a new card play each time, as on a new turn).
        static void Play(ZombiesGame game, EventCard card, Player target = null, EventCard targetCard = null)
        {
            Do(() =>
            {
                // Clearing HasPlayedEventCard lets one turn play several cards; the assertion then
                // requires Played, so a card played in the wrong place fails here rather than at
                // the log.
                game.CurrentPlayer.HasPlayedEventCard = false;
                Assert.Equal(EventCardResult.Played, card.IsPlayable(game.CurrentPlayer, target));
                card.TargetPlayer = target;
                // Target player and card are set on the card before the PlayedCardEvent is logged;
                // the target card goes by its key, or null when there is none.
                card.TargetCard = targetCard != null ? targetCard.Key : null;
            });
            Log(game, new PlayedCardEvent(game.CurrentPlayer, target, card, targetCard));
        }

        // The green die (seeded to these rolls) as the HUD rolls it; returns the total with the modifiers.
        static int RollCombat(ZombiesGame game)
        {
            return Do(() =>
            {
                var player = game.CurrentPlayer;
                // RollDie draws from the game's dice, so an earlier SeedDice fixes the result. The
                // roll is logged directly, without Log's wait, and the modified total is returned
                // at once.
                int roll = player.RollDie();
                player.IsResolvingCombat = true;
                game.Log.Add(player, new CombatRollEvent(roll));
                return player.GetModifiedCombatRoll(roll);
            });
        }

        static void SeedDice(ZombiesGame game, params int[] rolls)
        {
            // Tries seeds from 0 upward until a FastRandom with that seed, read as Next(6) + 1,
            // gives the wanted rolls in order; SeedDice(game, 2, 1) stops at the first seed whose
            // first two values are 2 and then 1. The game's DiceRandom is then reinitialised with
            // that seed.
            int seed = 0;
            while (true)
            {
                var random = new FastRandom(seed);
                if (rolls.All(roll => random.Next(6) + 1 == roll))
                    break;
                seed++;
            }
            Do(() => game.DiceRandom.Reinitialise(seed));
        }

        // A zombie spawned (as the cards spawn them) on a cell next to the current player, and the player stepping onto it.
        static Zombie StepIntoZombie(ZombiesGame game)
        {
            // The target is the first cell within one human move of the player other than the cell
            // the player stands on.
            var to = Do(() => game.Map.GetReachableCells(MovementRules.Human, game.CurrentPlayer.Token.Location, 1).First(l => l != game.CurrentPlayer.Token.Location));
            Log(game, new SpawnZombieEvent(to));
            // The zombie just spawned is taken as the last one in the game's list.
            var zombie = Do(() => game.Zombies.Last());
            // A movement roll of 1 and a single step onto the zombie's cell; the turn must then
            // reach Combat with CombatView open before the zombie is returned.
            Log(game, new MovementRollEvent(1));
            Step(game, to.Row, to.Column);
            WaitPhase(game, Phase.Combat);
            Running.WaitFor(() => game.GameScreen.CombatView.IsActive);
            return zombie;
        }

        static void WaitCombatResolved(ZombiesGame game)
        {
            // Combat counts as over once the phase has moved on, the combat view has closed and no
            // event is pending.
            Running.WaitFor(() => game.CurrentPlayer.CurrentPhase != Phase.Combat && !game.GameScreen.CombatView.IsActive && !game.Log.HasEventPending);
        }

        [Fact]
        public void NewGameDealsTheDecksAndQueuesTheFirstTurnsPhases()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                Do(() =>
                {
                    Assert.Equal(37, game.MapDeck.Count);       // tiledeck_classic without the town square
                    Assert.Equal("helipad_civilian", game.MapDeck[36].Name);
                    Assert.Equal("town_square", game.Map.GetTile(Location.TownSquare).Name);
                    Assert.Equal(48, game.EventDeck.Count);
                    // Each player starts with 3 hearts, 3 bullets and the token on the town square
                    // at (0, 0).
                    Assert.All(game.Players, p => Assert.Equal(new[] { 3, 3, 0, 0 }, new[] { p.Hearts, p.Bullets, p.Token.Location.Row, p.Token.Location.Column }));
                    game.BeginTurn();
                    // The classic turn's pending phases, in order, right after BeginTurn.
                    Assert.Equal(new[] { Phase.PlaceTile, Phase.DrawEventCards, Phase.CheckCombat, Phase.RollForMovement, Phase.RollForZombieMovement, Phase.EndTurn },
                        game.CurrentPlayer.pendingPhases);
                });
                // With no location the drawn tile goes wherever the view's Automate puts it.
                PlaceTile(game);
                WaitPhase(game, Phase.DrawEventCards);
                Do(() =>
                {
                    // Drawing leaves three cards in hand, so the event deck falls from 48 to 45,
                    // and the placed tile takes the map deck from 37 to 36.
                    Assert.Equal(3, game.CurrentPlayer.Hand.Count);
                    Assert.Equal(45, game.EventDeck.Count);
                    Assert.Equal(36, game.MapDeck.Count);
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void TilePlacementAcceptsOnlyMatchingRoadsAndDiscardsAnUnplaceableTile()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                // A crossroads north of the square and a straight east of it: a corner between them must join the crossroads' road
                // and turn its other end away from the straight's side; beside the square alone it has two turns.
                PutTile(game, "crossroads", new Location(-1, 0));
                PutTile(game, "straight", new Location(0, 1));
                TopTile(game, "corner");
                Do(() => game.BeginTurn());
                Running.WaitFor(() => Player.PlaceTileView.IsActive);
                Do(() =>
                {
                    var locations = Player.PlaceTileView.ValidLocations;
                    // (-1, 1) touches both the crossroads and the straight, and the test expects a
                    // single fitting rotation there; at (1, 0), south of the square, it expects
                    // two, and none at (1, 1).
                    Assert.Single(locations.Single(l => l.TileLocation == new Location(-1, 1)).Rotations);
                    Assert.Equal(2, locations.Single(l => l.TileLocation == new Location(1, 0)).Rotations.Count);
                    Assert.DoesNotContain(locations, l => l.TileLocation == new Location(1, 1));
                });
                PlaceTile(game, new Location(-1, 1));
                Do(() =>
                {
                    // The placed corner records who placed it, and the test expects two zombies
                    // placed with it, each on a cell of that tile.
                    var tile = game.Map.GetTile(new Location(-1, 1));
                    Assert.Equal("corner", tile.Name);
                    Assert.Same(game.CurrentPlayer, tile.PlacedBy);
                    // These two cells of the corner show its rotation: the one at (-3, 2) must be
                    // road and the one at (-2, 3) must not.
                    Assert.True(game.Map.GetCell(new Location(-3, 2)).IsRoad && !game.Map.GetCell(new Location(-2, 3)).IsRoad);
                    Assert.Equal(2, game.Zombies.Count);
                    Assert.All(game.Zombies, z => Assert.Same(tile, z.Token.Cell.Tile));
                });
            }
            finally
            {
                EndGame();
            }

            game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                // Dead-end buildings on the square's four sides leave no road to join; the helipad on top is drawn and put back.
                foreach (var side in new[] { new Location(-1, 0), new Location(0, 1), new Location(1, 0), new Location(0, -1) })
                    PutTile(game, "hospital", side);
                Do(() =>
                {
                    // The helipad, last in the deck, is swapped onto the top so that it is the
                    // tile drawn.
                    var top = game.MapDeck[0];
                    game.MapDeck[0] = game.MapDeck[36];
                    game.MapDeck[36] = top;
                    game.BeginTurn();
                });
                Running.WaitFor(() => Player.PlaceTileView.IsActive);
                Do(() => Assert.Empty(Player.PlaceTileView.ValidLocations));
                // Ending the view when it has no valid location places nothing.
                Do(() => Player.PlaceTileView.End());
                WaitPhase(game, Phase.DrawEventCards);
                Do(() =>
                {
                    // Five tiles are laid, the square and the four hospitals; the deck keeps its
                    // 37 tiles, with the helipad among them but no longer on top.
                    Assert.Equal(5, game.Map.PlacedTiles.Count);
                    Assert.Equal(37, game.MapDeck.Count);
                    Assert.NotEqual("helipad_civilian", game.MapDeck[0].Name);
                    Assert.Contains("helipad_civilian", Enumerable.Range(0, 37).Select(n => game.MapDeck[n].Name));
                });
            }
            finally
            {
                EndGame();
            }

            // A tile turned takes the cell of its collectable item along.
            var flared = new TileData("flared");
            flared.Cells[0, 0].Attributes.Add("flare", "");
            Assert.True(new MapTile(flared) { Facing = CardinalDirection.East }.FlareCell.HasFlare);
        }

        [Fact]
        public void MovementByARollStopsAtTheReachPickingUpTokensOnTheWay()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                TopTile(game, "straight");
                Do(() => game.BeginTurn());
                PlaceTile(game, new Location(-1, 0));
                WaitPhase(game, Phase.DrawEventCards);
                Log(game, new EndDrawCardEvent());
                WaitPhase(game, Phase.RollForMovement);
                // A bullet token at (0, 1), beside the square, lies on the path walked below.
                Do(() => game.Map.PlaceToken(new BulletToken(game.Map), new Location(0, 1)));

                // A roll of 2 gives two steps: with the straight north at (-1, 0), the test
                // expects (-2, 0) within reach and (-3, 0) one step too far.
                Log(game, new MovementRollEvent(2));
                WaitPhase(game, Phase.Movement);
                Do(() =>
                {
                    var player = game.CurrentPlayer;
                    Assert.Equal(2, player.MovementRemaining);
                    Assert.Contains(new Location(-2, 0), player.ReachableLocations);
                    Assert.DoesNotContain(new Location(-3, 0), player.ReachableLocations);
                    Assert.All(player.ReachableLocations, l => Assert.InRange(game.Map.GetCellPathLength(Location.TownSquare, l) - 1, 0, 2));     // the path's cells less the start

                    // a cell reached by a longer way round too keeps its nearest distance (the square's centre and the cells beside it)
                    var around = game.Map.GetReachableCells(MovementRules.Human, Location.TownSquare, 4).Where(l => Location.Distance(Location.TownSquare, l) <= 1);
                    Assert.All(around, l => Assert.Equal(Location.Distance(Location.TownSquare, l), l.Score));
                });

                // Two steps, to (0, 1) and then to (1, 1), pass over the bullet: bullets go from 3
                // to 4, the movement is used up, and only EndTurn is left pending.
                Step(game, 0, 1);
                Step(game, 1, 1);
                Running.WaitFor(() => game.CurrentPlayer.CurrentPhase > Phase.Movement && !game.Log.HasEventPending);
                Do(() =>
                {
                    var player = game.CurrentPlayer;
                    Assert.Equal(new Location(1, 1), player.Token.Location);
                    Assert.Equal(0, player.MovementRemaining);
                    Assert.Equal(4, player.Bullets);
                    Assert.Equal(new[] { Phase.EndTurn }, player.pendingPhases);
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void CombatIsWonWithTheRollAndBulletsForATrophy()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                PlayToMovementRoll(game);
                var zombie = StepIntoZombie(game);
                var at = Do(() => zombie.Token.Location);
                // Seeding for 1 makes the first combat roll 1, and with no weapon in play the test
                // expects RollCombat to return it unchanged.
                SeedDice(game, 1);
                Assert.Equal(1, RollCombat(game));
                Do(() => game.CurrentPlayer.UseBullets(3));     // the HUD's "use_bullet": what the roll lacks of the zombie's 4
                WaitCombatResolved(game);
                Do(() =>
                {
                    var player = game.CurrentPlayer;
                    Assert.True(zombie.IsDead);
                    Assert.DoesNotContain(zombie, game.Zombies);
                    // Bullets 0, hearts 3, one trophy and one kill, with the player still on the
                    // dead zombie's cell.
                    Assert.Equal(new[] { 0, 3, 1, 1 }, new[] { player.Bullets, player.Hearts, player.Trophies, player.TotalKills });
                    Assert.Equal(at, player.Token.Location);
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void CombatLostCostsHeartsAndDeathRespawnsAtTheTownSquare()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                PlayToMovementRoll(game);
                var player = Do(() => game.CurrentPlayer);
                // No bullets, two hearts and five trophies, so the seeded rolls of 2 and 1 have
                // nothing to add to them.
                Do(() => { player.Bullets = 0; player.Hearts = 2; player.Trophies = 5; });
                var zombie = StepIntoZombie(game);
                // Two seeded rolls: 2 for the fight, then 1 for the new roll bought with a heart.
                SeedDice(game, 2, 1);
                Assert.Equal(2, RollCombat(game));
                Do(() => player.UseHeart());                    // the HUD's "use_heart": a wound for a new roll
                Assert.Equal(1, RollCombat(game));
                Do(() => player.Die());                         // no bullets, last heart: the HUD lets the player die
                WaitCombatResolved(game);
                // Besides the combat ending, the test waits for the token to be back on the town
                // square.
                Running.WaitFor(() => player.Token.Location == Location.TownSquare && !game.Log.HasEventPending);
                Do(() =>
                {
                    Assert.False(zombie.IsDead);
                    // After the death the test expects hearts and bullets back at 3, trophies down
                    // from 5 to 2, one death, and the zombie still alive.
                    Assert.Equal(new[] { 3, 3, 2, 1 }, new[] { player.Hearts, player.Bullets, player.Trophies, player.Deaths });
                    Assert.NotEqual(Phase.Dying, player.CurrentPhase);
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void ZombiePhaseMovesAsManyZombiesAsTheRoll()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                PlayToMovementRoll(game);
                // Two zombies spawned on cells near the square give the zombie phase something to
                // move.
                Log(game, new SpawnZombieEvent(new Location(-1, -1)));
                Log(game, new SpawnZombieEvent(new Location(-1, 1)));
                Do(() => game.EndMovementRoll(true));
                Running.WaitFor(() => ((HumanPlayer)game.CurrentPlayer).ZombieMovementView.IsActive && !game.Log.HasEventPending);
                // Locations are kept by index and compared below by the same index, so the check
                // relies on game.Zombies keeping its order.
                var before = Do(() => game.Zombies.Select(z => z.Token.Location).ToList());

                Log(game, new ZombieMovementRollEvent(2));      // the HUD's red die
                Do(() => ((HumanPlayer)game.CurrentPlayer).ZombieMovementView.Automate());     // "end_zombies"
                WaitPhase(game, Phase.EndTurn);
                Do(() =>
                {
                    // After a red roll of 2, exactly two zombies have moved, each one cell from
                    // where it stood, and none is left to move.
                    var moved = game.Zombies.Where((z, i) => z.Token.Location != before[i]).ToList();
                    Assert.Equal(2, moved.Count);
                    Assert.All(moved, z => Assert.Equal(1, Location.Distance(before[game.Zombies.IndexOf(z)], z.Token.Location)));
                    Assert.Equal(0, game.CurrentPlayer.ZombiesLeftToMove);
                    Assert.False(((HumanPlayer)game.CurrentPlayer).ZombieMovementView.IsActive);
                });
            }
            finally
            {
                EndGame();
            }

            // Survival (the full game's): after the player's turn the horde moves ten zombies by itself, then the next turn begins.
            SetTrial(false);
            try
            {
                game = NewGame("survival", Brain.Human);
                PlaySurvivalTurnToEnd(game);
                // Positions before the horde's turn, compared index by index once EndTurnEvent has
                // led to the next BeginTurn; ten zombies must have moved.
                var before = Do(() => game.Zombies.Select(z => z.Token.Location).ToList());
                Log(game, new EndTurnEvent());
                WaitPhase(game, Phase.BeginTurn);
                Do(() => Assert.Equal(10, game.Zombies.Where((z, i) => z.Token.Location != before[i]).Count()));

                // A horde of which no zombie can move (each has moved already): its movement ends all the same, the next turn begins.
                EndGame();
                game = NewGame("survival", Brain.Human);
                PlaySurvivalTurnToEnd(game);
                // Every zombie is marked as already moved, so the horde has nothing it can move.
                Do(() => game.Zombies.ForEach(z => z.WasMoved = true));
                Log(game, new EndTurnEvent());
                Running.WaitFor(() => game.CurrentPlayer.CurrentPhase == Phase.BeginTurn && !game.Log.HasEventPending, 30);
            }
            finally
            {
                EndGame();
                SetTrial(true);
            }
        }

        [Fact]
        public void EndOfTurnDiscardsOneMarkedCardAndThePlayedOnesAndPassesTheTurn()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                PlayToMovementRoll(game);
                var player = Do(() => game.CurrentPlayer);
                var keys = Give(game, player, "the_keys_are_still_in_it");
                Play(game, keys);                                       // no roll: ten steps
                WaitPhase(game, Phase.Movement);
                Do(() => Assert.Equal(new[] { 10 }, new[] { player.MovementRemaining }));
                Do(() => player.EndMovement());                         // the HUD's "skip_movement" while moving
                PlayToEndTurn(game);
                // Hand[0] and Hand[2] are marked, and Hand[0] is kept to check that it leaves the
                // hand.
                var marked = Do(() => { player.Hand[0].Discard = true; player.Hand[2].Discard = true; return player.Hand[0]; });     // the HUD's "discard" toggles
                Log(game, new EndTurnEvent());                          // "finish_turn"
                WaitPhase(game, Phase.BeginTurn);
                Do(() =>
                {
                    // The turn passes to the second player with TurnCount at 1. Only one marked
                    // card goes: the hand drops by one, the other marked card, now at index 1,
                    // stays marked, the played keys leave play, and the discard pile holds the
                    // marked card and then the keys.
                    Assert.Same(game.Players[1], game.CurrentPlayer);
                    Assert.Equal(1, game.TurnCount);
                    Assert.Equal(2, player.Hand.Count);
                    Assert.DoesNotContain(marked, player.Hand);
                    Assert.True(player.Hand[1].Discard);                // one discard a turn: the other waits
                    Assert.Empty(player.CardsInPlay);
                    Assert.Equal(new[] { marked.Key, "the_keys_are_still_in_it" },
                        Enumerable.Range(0, game.EventDeck.DiscardCount).Select(i => game.EventDeck.GetDiscard(i).Key));
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void CardsGiveBulletsAndHeartsWhereTheyMayBePlayed()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                PlayToMovementRoll(game);
                var player = Do(() => game.CurrentPlayer);
                var ammo = Give(game, player, "lots_of_ammo");
                // Before the visit the player is not where the ammo card may be played, so
                // IsPlayable reports WrongLocation.
                Do(() => Assert.Equal(EventCardResult.WrongLocation, ammo.IsPlayable(player, null)));
                Visit(game, "police_station", new Location(-1, 0));
                Play(game, ammo);
                var rest = Give(game, player, "much_needed_rest");
                // Right after a play, IsPlayable reports TooManyPlays; Play clears that state
                // again for each later play.
                Do(() => Assert.Equal(EventCardResult.TooManyPlays, rest.IsPlayable(player, null)));

                var kit = Give(game, player, "first_aid_kit");
                Visit(game, "drug_store", new Location(0, 1));
                Play(game, kit);
                Log(game, new ActivatedCardEvent(player, null, kit));   // the HUD's "playcard" on a card in play
                // Starting from 3 and 3, the ammo brings bullets to 6 and the activated kit brings
                // hearts to 4.
                Do(() => Assert.Equal(new[] { 6, 4 }, new[] { player.Bullets, player.Hearts }));

                Play(game, rest);
                // The wait lasts until the phase has left RollForMovement after the rest card; the
                // test then expects no movement left.
                Running.WaitFor(() => player.CurrentPhase != Phase.RollForMovement && !game.Log.HasEventPending);
                Do(() =>
                {
                    Assert.Equal(new[] { 6, 5 }, new[] { player.Bullets, player.Hearts });    // two hearts, up to the five a player may hold
                    Assert.Equal(0, player.MovementRemaining);
                    // The ammo and the rest card stay in play, sorted by key for the comparison,
                    // and the spent kit is the first discard.
                    Assert.Equal(new[] { "lots_of_ammo", "much_needed_rest" }, player.CardsInPlay.Select(c => c.Key).OrderBy(k => k));
                    Assert.Equal("first_aid_kit", game.EventDeck.GetDiscard(0).Key);
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void CardsPlayedOnAnotherPlayerTakeTheirTokensTrophiesPlaceAndTurn()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                PlayToMovementRoll(game);
                var player = Do(() => game.Players[0]);
                var other = Do(() => game.Players[1]);
                // The other player gets 5 trophies and is moved to (0, 1) by a card move, so the
                // cards below have trophies to take and a place to move them from.
                Do(() => other.Trophies = 5);
                Log(game, new PlayerMovementEvent(other, new Location(0, 1), PlayerMovementReason.EventCard));
                // Each card is given to the current player and played on the other one; Play
                // asserts each is playable against that target.
                foreach (var key in new[] { "butterfingers", "i_dont_think_theyre_dead", "bad_sense_of_direction", "claustrophobia", "fear", "hysterical_paralysis" })
                    Play(game, Give(game, player, key), other);
                Do(() =>
                {
                    // The test expects the other player at 1 bullet and 3 trophies, back at (0,
                    // 0).
                    Assert.Equal(new[] { 1, 3, 0, 0 }, new[] { other.Bullets, other.Trophies, other.Token.Location.Row, other.Token.Location.Column });
                    Assert.Equal(2, player.Hearts);                     // bad sense of direction costs its player a heart
                });
                PlayToEndTurn(game);
                Log(game, new EndTurnEvent());
                WaitPhase(game, Phase.BeginTurn);
                Do(() =>
                {
                    // After BeginTurn the other player's flags show the cards that were played on
                    // them.
                    game.BeginTurn();
                    Assert.True(other.SkipMovementPhase);               // fear
                    Assert.True(other.IsClaustrophobic);                // claustrophobia: no building this turn
                    Assert.True(other.SkipTurn);                        // hysterical paralysis
                });
                // With SkipTurn set, the test expects the game to reach BeginTurn for the first
                // player again, with the other player's cards no longer in play.
                WaitPhase(game, Phase.BeginTurn);
                Do(() =>
                {
                    Assert.Same(player, game.CurrentPlayer);
                    Assert.Empty(other.CardsInPlay);
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void CardsAddToAndMultiplyTheMovementRoll()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                PlayToMovementRoll(game);
                var player = Do(() => game.CurrentPlayer);
                Visit(game, "skate_shop", new Location(-1, 0));
                Play(game, Give(game, player, "skateboard"));
                Play(game, Give(game, player, "adrenaline_rush"));
                Log(game, new MovementRollEvent(3));
                WaitPhase(game, Phase.Movement);
                // A movement roll of 3 with both cards in play: the test expects 3 × 2 + 2, eight
                // steps.
                Do(() => Assert.Equal(3 * 2 + 2, player.MovementRemaining));
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void WeaponCardsAddToTheCombatRoll()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                PlayToMovementRoll(game);
                var player = Do(() => game.CurrentPlayer);
                // Each weapon card is played in its own building, the player moved onto each in
                // turn, and the chainsaw is then activated.
                Visit(game, "fire_station", new Location(-1, 0));
                Play(game, Give(game, player, "fire_axe"));
                Visit(game, "police_station", new Location(0, -1));
                var shotgun = Give(game, player, "hey_look_a_shotgun");
                Play(game, shotgun);
                Visit(game, "hardware_store", new Location(0, 1));
                var chainsaw = Give(game, player, "chainsaw");
                Play(game, chainsaw);
                Log(game, new ActivatedCardEvent(player, null, chainsaw));
                var zombie = StepIntoZombie(game);
                // Modifiers of 1, 1 and 2 from the three weapons make 4, so a seeded roll of 1
                // comes out as 5.
                Do(() => Assert.Equal(1 + 1 + 2, player.CombatModifier));
                SeedDice(game, 1);
                Assert.Equal(5, RollCombat(game));
                // UseNothing settles the fight on the modified roll alone; the test expects the
                // zombie dead with no bullet spent.
                Do(() => player.UseNothing());
                WaitCombatResolved(game);
                Do(() =>
                {
                    Assert.True(zombie.IsDead);
                    Assert.Equal(3, player.Bullets);
                    Assert.Equal(2, shotgun.Counters);                  // the shotgun has two more fights
                    Assert.True(chainsaw.Discard);                      // the chainsaw served this turn
                });
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void CardsSpawnZombiesOnRoadsAndInBuildings()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                PlayToMovementRoll(game);
                var player = Do(() => game.CurrentPlayer);
                var hospital = PutTile(game, "hospital", new Location(-1, 0));
                // Both counters are lambdas, so each call counts again through Do. inside counts
                // hospital interior cells holding a zombie; free counts empty road and interior
                // cells on all placed tiles, leaving out cells with a player unless besidePlayers
                // is true.
                Func<int> inside = () => Do(() => hospital.Cells.SelectMany(row => row).Count(c => c.IsInterior && c.HasZombie));
                Func<bool, int> free = besidePlayers => Do(() => game.Map.PlacedTiles.SelectMany(t => t.Cells.SelectMany(row => row))
                    .Count(c => (c.IsInterior || c.IsRoad) && !c.HasZombie && (besidePlayers || !c.HasPlayer)));
                // Two zombies inside the hospital to start with.
                foreach (var cell in Do(() => hospital.Cells.SelectMany(row => row).Where(c => c.IsInterior).Take(2).Select(c => c.Location).ToList()))
                    Log(game, new SpawnZombieEvent(cell));

                // The building cards: the player picks a building (the view's tap), then places the zombies ("automate", "done").
                foreach (var key in new[] { "slight_miscalculation", "just_when_you_thought_it_couldnt_get_any_worse" })
                {
                    Play(game, Give(game, player, key));
                    var view = ((HumanPlayer)player).PickBuildingView;
                    Running.WaitFor(() => view.IsActive);
                    Do(() =>
                    {
                        // The hospital must be offered; ending the view and then raising
                        // BuildingSelectedEvent stands in for the player's tap.
                        Assert.Contains(hospital, view.ValidTiles);
                        view.End();
                        view.BuildingSelectedEvent(hospital);
                    });
                    SpawnZombies(game);
                    Assert.Equal(key == "slight_miscalculation" ? 4 : 6, inside());  // as many again as inside, then every free cell
                }

                // The test expects zombie master to add up to 5 zombies, as far as free cells away
                // from players allow, and none on the player's own cell.
                int zombies = Do(() => game.Zombies.Count);
                int spaces = free(false);
                Play(game, Give(game, player, "zombie_master"));
                SpawnZombies(game);
                Do(() =>
                {
                    Assert.Equal(zombies + Math.Min(5, spaces), game.Zombies.Count);
                    Assert.False(player.Token.Cell.HasZombie);
                });

                // For were_screwed, cells where players stand count as free, and the test expects
                // up to 10 more zombies.
                zombies = Do(() => game.Zombies.Count);
                spaces = free(true);
                Play(game, Give(game, player, "were_screwed"));
                SpawnZombies(game);
                Do(() => Assert.Equal(zombies + Math.Min(10, spaces), game.Zombies.Count));
            }
            finally
            {
                EndGame();
            }
        }

        // The HUD's buttons on the spawn view: "automate", "done".
        static void SpawnZombies(ZombiesGame game)
        {
            // The spawn view is fetched once and the waits reuse it.
            var view = Do(() => ((HumanPlayer)game.CurrentPlayer).SpawnZombiesView);
            Running.WaitFor(() => view.IsActive);
            Do(() => { view.Automate(); view.End(); });
            Running.WaitFor(() => !game.Log.HasEventPending);
        }

        [Fact]
        public void CardsKillHoldBackAndPacifyTheZombies()
        {
            var game = NewGame("classic", Brain.Human, Brain.Human);
            try
            {
                PlayToMovementRoll(game);
                var player = Do(() => game.CurrentPlayer);
                // Two zombies go on interior cells of the store other than its centre, where the
                // player is then put before the grenade is played and activated.
                var store = PutTile(game, "army_surplus_store", new Location(-1, 0));
                foreach (var cell in Do(() => store.Cells.SelectMany(row => row).Where(c => c.IsInterior && !c.IsCenterCell).Take(2).Select(c => c.Location).ToList()))
                    Log(game, new SpawnZombieEvent(cell));
                var targets = Do(() => game.Zombies.Where(z => z.Token.Cell.Tile == store).ToList());
                Assert.Equal(2, targets.Count);
                Teleport(game, Do(() => store.Center.Location));
                var grenade = Give(game, player, "grenade");
                Play(game, grenade);
                Log(game, new ActivatedCardEvent(player, null, grenade));
                // The wait ends once neither zombie is left in the game's list; the test then
                // expects hearts and trophies both at 2.
                Running.WaitFor(() => !targets.Any(z => game.Zombies.Contains(z)));
                Do(() => Assert.Equal(new[] { 2, 2 }, new[] { player.Hearts, player.Trophies }));

                Visit(game, "toy_store", new Location(0, -1));
                var marbles = Give(game, player, "all_the_marbles");
                Play(game, marbles);
                Log(game, new ActivatedCardEvent(player, null, marbles));
                Play(game, Give(game, player, "alternate_food_source"));
                // The two cards set game-wide flags: NoZombiesMove and AlternateFoodSource.
                Do(() => Assert.True(game.NoZombiesMove && game.AlternateFoodSource));

                // Stepping onto a zombie starts no fight; the zombies' phase passes.
                var to = Do(() => game.Map.GetReachableCells(MovementRules.Human, player.Token.Location, 1).First(l => l != player.Token.Location));
                Log(game, new SpawnZombieEvent(to));
                Log(game, new MovementRollEvent(1));
                Step(game, to.Row, to.Column);
                // The step onto the spawned zombie leads straight to EndTurn: the player stands on
                // the zombie's cell, the zombie lives, and the zombie movement view stays closed.
                WaitPhase(game, Phase.EndTurn);
                Do(() =>
                {
                    Assert.Equal(to, player.Token.Location);
                    Assert.False(player.Token.Cell.GetToken<ZombieToken>().Owner.IsDead);
                    Assert.False(((HumanPlayer)player).ZombieMovementView.IsActive);
                });
                Log(game, new EndTurnEvent());
                Do(() => Assert.True(game.NoZombiesMove && game.AlternateFoodSource));     // both last two of their player's turns
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void ClassicGameEndsOnTheHelipadOrAtTheKillCountAndTalliesTheScores()
        {
            // Nullable so that each part can reset it; over.Value throws if GameOver was never
            // raised.
            GameOverEventArgs? over = null;
            SetTrial(false);
            try
            {
                var game = NewGame("classic", Brain.Human, Brain.Human);
                Do(() => game.GameOver += (sender, e) => over = e);
                PlayToMovementRoll(game);
                // With the helipad laid north of the square, a roll of 3 and steps to (-1, 0),
                // (-2, 0) and (-3, 0) end the game for the first player.
                PutTile(game, "helipad_civilian", new Location(-1, 0));
                // The second player's 2 trophies and 1 death go into its score.
                Do(() => { game.Players[1].Trophies = 2; game.Players[1].Deaths = 1; });
                Log(game, new MovementRollEvent(3));
                Step(game, -1, 0);
                Step(game, -2, 0);
                Step(game, -3, 0);
                Running.WaitFor(() => game.IsGameOver);
                Do(() =>
                {
                    Assert.Equal(GameOverCondition.Helipad, over.Value.GameOverCondition);
                    Assert.Same(game.Players[0], over.Value.Player);
                    Assert.Equal(new[] { 1000 + (100 - 0) * 10 }, new[] { game.Players[0].Score });    // victory, and time for turn 0
                    Assert.Equal(2 * 25 - 1 * 10 + (12 - 4) * 5, game.Players[1].Score);              // kills, death, four cells from the helipad
                    Assert.Equal(new[] { ScoreModifier.ScoreReason.Kills, ScoreModifier.ScoreReason.DistanceToHelipad, ScoreModifier.ScoreReason.Death },
                        game.Players[1].ScoreModifiers.Select(m => m.Reason));
                });

                over = null;
                game = NewGame("classic", Brain.Human, Brain.Human);
                Do(() => game.GameOver += (sender, e) => over = e);
                PlayToMovementRoll(game);
                // At 24 trophies one more kill makes 25; a seeded roll of 4 wins the fight without
                // bullets.
                Do(() => game.CurrentPlayer.Trophies = 24);
                StepIntoZombie(game);
                SeedDice(game, 4);
                RollCombat(game);
                Do(() => game.CurrentPlayer.UseNothing());
                Running.WaitFor(() => game.IsGameOver);
                Do(() => Assert.Equal(GameOverCondition.ZombieKills, over.Value.GameOverCondition));
            }
            finally
            {
                EndGame();
                SetTrial(true);
            }
        }

        [Fact]
        public void SurvivalEndsWhenNoZombieIsLeftOrThePlayerDies()
        {
            GameOverEventArgs? over = null;
            SetTrial(false);
            try
            {
                var game = NewGame("survival", Brain.Human);
                Do(() =>
                {
                    game.GameOver += (sender, e) => over = e;
                    Assert.Equal(0, game.MapDeck.Count);                // the whole map laid at the start
                    Assert.NotEmpty(game.Zombies);
                    game.BeginTurn();
                    // A survival turn's phases: no tile to place, and the zombies' roll comes
                    // after EndTurn.
                    Assert.Equal(new[] { Phase.DrawEventCards, Phase.CheckCombat, Phase.RollForMovement, Phase.EndTurn, Phase.RollForZombieMovement },
                        game.CurrentPlayer.pendingPhases);
                    // The loop walks a copy, so KillZombie may change game.Zombies while it runs.
                    foreach (var zombie in game.Zombies.ToList())
                        game.KillZombie(zombie, game.CurrentPlayer, false);
                });
                Running.WaitFor(() => game.IsGameOver);
                Do(() => Assert.Equal(GameOverCondition.ZombieGenocide, over.Value.GameOverCondition));

                over = null;
                game = NewGame("survival", Brain.Human);
                Do(() => game.GameOver += (sender, e) => over = e);
                // A zombie on the town square where the player stands, together with one heart and
                // no bullets, brings the turn to ImpendingDoom after the draw.
                Log(game, new SpawnZombieEvent(Location.TownSquare));
                Do(() => { game.CurrentPlayer.Hearts = 1; game.CurrentPlayer.Bullets = 0; game.BeginTurn(); });
                WaitPhase(game, Phase.DrawEventCards);
                Log(game, new EndDrawCardEvent());
                WaitPhase(game, Phase.ImpendingDoom);
                Do(() => game.EnterCombat());                           // the HUD's "start_combat"
                Running.WaitFor(() => game.GameScreen.CombatView.IsActive);
                // A roll of 1 with nothing to add loses the fight, and Die on the last heart ends
                // the game in Defeat.
                SeedDice(game, 1);
                RollCombat(game);
                Do(() => game.CurrentPlayer.Die());
                Running.WaitFor(() => game.IsGameOver);
                Do(() => Assert.Equal(GameOverCondition.Defeat, over.Value.GameOverCondition));
            }
            finally
            {
                EndGame();
                SetTrial(true);
            }
        }

        [Fact]
        public void TrialEndsWithTheTurnThatEmptiesTheMapDeck()
        {
            GameOverEventArgs? over = null;
            var game = NewGame("trial", Brain.Human, Brain.Human);
            try
            {
                Do(() =>
                {
                    game.GameOver += (sender, e) => over = e;
                    // A straight is set aside, the deck is drawn down to one card, and that card
                    // is replaced by the straight, so this turn's placement empties the deck.
                    var last = Enumerable.Range(0, game.MapDeck.Count).Select(n => game.MapDeck[n]).First(t => t.Name == "straight");
                    while (game.MapDeck.Count > 1)
                        game.MapDeck.Draw();
                    game.MapDeck[0] = last;
                });
                PlayToMovementRoll(game);
                PlayToEndTurn(game);
                Log(game, new EndTurnEvent());
                Running.WaitFor(() => game.IsGameOver);
                Do(() => Assert.Equal(GameOverCondition.TrialEnded, over.Value.GameOverCondition));
            }
            finally
            {
                EndGame();
            }
        }

        [Fact]
        public void ComputerPlayerFinishesATurnByItself()
        {
            var game = NewGame("classic", Brain.Computer, Brain.Human);
            try
            {
                var computer = Do(() => game.CurrentPlayer);
                // The computer is the first player; after BeginTurn the test only waits for the
                // turn to pass to the human.
                Do(() => game.BeginTurn());                             // the HUD begins every player's turn
                Running.WaitFor(() => game.CurrentPlayer != computer, 180);
                Do(() =>
                {
                    Assert.Equal(1, game.TurnCount);
                    // The computer placed exactly one tile besides the square and drew three
                    // cards, taking the event deck from 48 to 45.
                    Assert.Same(computer, game.Map.PlacedTiles.Single(t => t.Name != "town_square").PlacedBy);
                    Assert.Equal(45, game.EventDeck.Count);             // it drew its three cards
                });
            }
            finally
            {
                EndGame();
            }
        }

        // What a saved game must bring back: the map, tokens, decks, players and the turn's phases.
        static string Snapshot(ZombiesGame game)
        {
            // Cards are written by key, joined with commas.
            Func<IEnumerable<EventCard>, string> cards = list => string.Join(",", list.Select(c => c.Key));
            // One line each for the turn and its phases, the tiles with their heart and bullet
            // tokens, the zombies, both decks, the discards and the players; zombies are sorted so
            // that their list order does not matter.
            return string.Join("\n", new[]
            {
                game.TurnCount + " " + game.Players.IndexOf(game.CurrentPlayer) + " " + game.CurrentPlayer.CurrentPhase + " " + string.Join(",", game.CurrentPlayer.pendingPhases),
                string.Join(" ", game.Map.PlacedTiles.Select(t => t.Name + t.Location + t.Facing + game.Players.IndexOf(t.PlacedBy)
                    + string.Concat(t.Cells.SelectMany(row => row).SelectMany(c => c.Tokens).Where(k => k is HeartToken || k is BulletToken).Select(k => k.GetType().Name + k.Location))) ),
                string.Join(" ", game.Zombies.Select(z => z.Gender + z.Token.Location.ToString()).OrderBy(z => z)),
                string.Join(",", Enumerable.Range(0, game.MapDeck.Count).Select(i => game.MapDeck[i].Name)),
                string.Join(",", Enumerable.Range(0, game.EventDeck.Count).Select(i => game.EventDeck.GetCard(i).Key)),
                string.Join(",", Enumerable.Range(0, game.EventDeck.DiscardCount).Select(i => game.EventDeck.GetDiscard(i).Key)),
                string.Join(" ", game.Players.Select(p => p.GetType().Name + p.Token.Location + p.Hearts + "/" + p.Bullets + "/" + p.Trophies + "/" + p.Deaths
                    + " hand " + cards(p.Hand) + " play " + cards(p.CardsInPlay)))
            });
        }

        [Fact]
        public void ListParameterKeepsItsChoiceForAValueItDoesNotOffer()
        {
            // Needs no running game: 4 is not in PossibleValues, so the earlier choice of 3 stays.
            var parameter = new ListParameter { PossibleValues = new List<int> { 2, 3, 5 } };
            parameter.Value = 3;
            parameter.Value = 4;
            Assert.Equal(3, parameter.Value);
        }

        [Fact]
        public void SaveThenLoadGivesTheSameGame()
        {
            SetTrial(false);
            // Declared outside try so that finally deletes the save slot only when one was
            // written.
            string saved = null;
            try
            {
                // The second player is a computer, so the header names it after the menu's
                // "balanced" preset.
                var game = NewGame("classic", Brain.Human, Brain.Computer);
                PlayToMovementRoll(game);
                var player = Do(() => game.CurrentPlayer);
                Visit(game, "police_station", new Location(-1, 0));
                Play(game, Give(game, player, "lots_of_ammo"));
                Do(() => player.Trophies = 3);
                Log(game, new MovementRollEvent(1));
                Step(game, -2, 0);          // out of the building: the movement ends, the turn's state is written (RollForZombieMovement)
                Running.WaitFor(() => game.CurrentPlayer.CurrentPhase > Phase.Movement && !game.Log.HasEventPending);
                Do(() => game.SaveGame());                              // as when the app leaves the screen
                // The file name is read before EndGame destroys the game.
                saved = Do(() => game.SaveFileName);
                EndGame();

                // The main menu's "continue": the game's header back to GameParams, then the loading screen.
                var menus = RunningGame.AtMainMenu().Menus;
                // The header sits beside the save with the .info extension and holds the rule set
                // and the player names.
                var info = Do(() => ZombiesSaveGame.LoadHeader(System.IO.Path.ChangeExtension(saved, ".info")));
                Assert.Equal(new[] { "classic", "balanced" }, new[] { info.RuleSet, info.Players[1].Name });
                var loaded = Started(Do(() =>
                {
                    // The menu's private InitializeGame is invoked by reflection with the header,
                    // filling menus.GameParams for CreateGame.
                    typeof(DefaultMenu).GetMethod("InitializeGame", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(menus.currentMenu, new object[] { info });
                    return XnaGame.GetInstance().CreateGame(menus.GameParams);
                }));
                Do(() => loaded.ResumeTurn());                          // the HUD resumes a loaded game's turn
                // The game counts as loaded once no event is pending and the phase is neither
                // ResumeTurn nor Pending.
                Running.WaitFor(() => !loaded.Log.HasEventPending && loaded.CurrentPlayer.CurrentPhase != Phase.ResumeTurn && loaded.CurrentPlayer.CurrentPhase != Phase.Pending);
                // The game destroyed above and the loaded one must give the same snapshot.
                Assert.Equal(Do(() => Snapshot(game)), Do(() => Snapshot(loaded)));

                // A save cut short (the app closed while writing it) is not played half loaded: its loading fails.
                EndGame();
                // The save file is cut to half its length.
                Do(() => { using (var file = XnaGame.GetFileStream(saved, System.IO.FileMode.Open)) file.SetLength(file.Length / 2); });
                // Assert.Throws requires exactly Exception, and its cause must be an
                // InvalidDataException.
                var failed = Assert.Throws<Exception>(() => Do(() => XnaGame.GetInstance().CreateGame(menus.GameParams)));
                Assert.IsType<System.IO.InvalidDataException>(failed.InnerException);
                Running.WaitFor(() => ZombiesGame.ActiveGame.GameScreen.ScreenState == Belvefen.Zombies.Framework.ScreenState.Active);   // ended once its screen has loaded
            }
            finally
            {
                EndGame();
                // The save slot is deleted only when a save was written, and trial mode is
                // restored last.
                if (saved != null)
                    Do(() => XnaGame.Prefs.DeleteSaveSlot(saved));
                SetTrial(true);
            }
        }
    }
}
