/*
 * A computer-controlled player that runs its turn through a set of delayed callbacks. The game
 * calls the public overrides (StartRollForMovement, SetMovement, PlaceTile, StartCombat,
 * EnterPhase and others), and these arm a paused timer. Update ticks every timer, so each callback
 * fires after its delay and mostly acts by adding events to Game.Log. For movement,
 * PreRollForMovement plays cards and picks a goal with DetermineGoal. DoStartMoving then scores a
 * path to each selectable cell, and Move, FollowPath and LogMovement advance one cell per
 * animation, replanning through PickNewPath while movement remains. Personality priorities, with
 * defaults from GetPriority, weight every score, and grudges against other players feed target
 * choice and zombie placement.
 */
using System;
using System.Collections.Generic;
using Belvefen.Zombies.Rendering;
using Microsoft.Xna.Framework;

using Belvefen.Zombies.Framework;

namespace Belvefen.Zombies.Game
{
	internal class ComputerPlayer : Player
	{
		/// <summary>
		/// Pairs a player with an integer score. It is used for the persistent grudge table and for
		/// the per-card target ranking built in AssignCardScore. Equality looks only at the wrapped
		/// player.
		/// </summary>
		public class RankedPlayer : IEquatable<Player>
		{
			public RankedPlayer(Player p, int score)
			{
				Player = p;
				Score = score;
			}

			#region IEquatable<Player> Members

			public bool Equals(Player other)
			{
				return Player.Equals(other);
			}

			#endregion
			
			public	Player	Player;
			public	int		Score;
		}
		
		/// <summary>
		/// Moving means the next step may start on the next Update. WaitingForMovement means a step
		/// animation is running. None means no path is being followed.
		/// </summary>
		enum State
		{
			None,
			Moving,
			WaitingForMovement,
		}

		/// <summary>
		/// One candidate route scored by AssignScoreToPath and DoStartMoving. Locations comes from
		/// Map.GetCellPath starting at the token's cell, and the scoring loop skips index 0.
		/// </summary>
		class Path
		{
			public	List<Location>	Locations		{ get; set; }
			public	int			Score			{ get; set; }
			public	int			NumBullets		{ get; set; }
			public	int			NumZombies		{ get; set; }
			public	int			NumHearts		{ get; set; }
			/// <summary>
			/// Counts goal arrival, a card tile, bullets, hearts and, for kill goals, zombies. A
			/// best path with zero here may make the player stay put in DoStartMoving.
			/// </summary>
			public	int			PointsOfInterest{ get; set; }
			/// <summary>
			/// Shortest path length from the path's end cell to the goal cell. It is set only when
			/// a goal exists.
			/// </summary>
			public	int			DistanceToGoal	{ get; set; }
			public	int			GoalBonus		{ get; set; }

			public override string ToString()
			{
				return string.Format("Length:{0}  Score:{1}", Locations.Count, Score);
			}
		}

		/// <summary>
		/// A cell worth heading for, with a Priority used for sorting. Distance is the token's path
		/// length to the cell when the goal was built. DoStartMoving measures progress against it,
		/// and AssignCardScore uses it to judge movement cards.
		/// </summary>
		class Goal
		{
			public						Cell			Cell{ get; set; }
			public						string			TileName{ get; set; }
			public						GoalType		Type{ get; set; }
			public						int				Priority{ get; set; }
			public						int				Distance{ get; set; }
	

			public Goal(string name, Cell cell, GoalType type, int priority, int distance)
			{
				TileName = name;
				Cell = cell;
				Type = type;
				Priority = priority;
				Distance = distance;
			}

			/// <summary>
			/// Linear search returning the first goal whose tile name matches, or null.
			/// DetermineGoal uses it to merge token and zombie value into a goal already made for
			/// the same tile.
			/// </summary>
			public static Goal FindTileInList(List<Goal> list, string tilename)
			{
				for (int i = 0; i < list.Count; i++)
				{
					if (list[i].TileName == tilename)
					{
						return list[i];
					}
				}
				return null;
			}

			public override string ToString()
			{
				return string.Format("{0}  {1}  {2}", TileName, Type, Priority);
			}
		}
		
		enum GoalType
		{
			None,
			Card,
			Tokens,
			Kills, 
			Victory,
		};
		/// <summary>
		/// Keyed by player colour. BeginTurn raises scores and then decays them.
		/// </summary>
		Dictionary<Color, RankedPlayer>		grudges;
		/// <summary>
		/// The player with the highest positive grudge after BeginTurn, or null when every grudge
		/// is zero.
		/// </summary>
		Player rival;

		/// <summary>
		/// pathIndex is the index in path of the cell the current step moves to. FollowPath
		/// increments it before animating, so index 0 is the starting cell.
		/// </summary>
		List<Location>	path;
		int				pathIndex;
		State			state;

		/// <summary>
		/// Zombies on the chosen path, counted in DoStartMoving only when AlternateFoodSource is
		/// false and cleared in EndMovement. AssignCardScore reads it for alternate_food_source.
		/// PlaceZombies and PickBuilding use their own variables of the same name.
		/// </summary>
		int				numZombies;
		
		Zombie			theZombie;
		/// <summary>
		/// Card played this turn, cleared in BeginTurn. While it is set, DetermineGoal skips that
		/// card, and DoStartMoving and EnterPhase do not try another event card.
		/// </summary>
		EventCard		playedCard;

		public	Brain						Brain{ get; protected set; }
		public	string						Key{ get; protected set; }
		public	int							MovementRoll{ get; protected set; }
		public	Dictionary<string, int>		priorities;

		/// <summary>
		/// Top-ranked goal from the last DetermineGoal, or null when no goal was found.
		/// </summary>
		Goal		currentGoal;


		#region Timers
		/// <summary>
		/// Each timer is created paused and is armed with Reset where its step begins. Its callback
		/// then runs once the delay has passed during Update.
		/// </summary>
		Timer			preRollForMovementTimer;
		Timer			rollMovementDieTimer;
		Timer			startMovementTimer;
		Timer			pickNewPathTimer;
		Timer			placeTileTimer;
		Timer			placeTokensTimer;
		Timer			endPlaceTilePhaseTimer;
		Timer			endTurnTimer;
		Timer			combatTimer;
		Timer			rollZombiesTimer;
		Timer			playEventCardTimer;
		
		#endregion
		
		/// <summary>
		/// Each timer's delay sets the gap before that action. For example, the movement die is
		/// rolled 0.5 s after PreRollForMovement, which itself runs 2 s after the roll phase
		/// starts.
		/// </summary>
		public	ComputerPlayer(ZombiesGame game, PlayerData playerData)
			: base(game, playerData)
		{
			Brain = playerData.Brain;
			Key = playerData.Personality.Key;
			priorities = playerData.Personality.Priorities;
			grudges = new Dictionary<Color, RankedPlayer>();
			
			preRollForMovementTimer = new Timer(TimeSpan.FromSeconds(2.0)) { Paused = true, Callback = PreRollForMovement };
			rollMovementDieTimer = new Timer(TimeSpan.FromSeconds(0.5)) { Paused = true, Callback = DoRollForMovement };
			startMovementTimer = new Timer(TimeSpan.FromSeconds(0.75)) { Paused = true, Callback = DoStartMoving };
			pickNewPathTimer = new Timer(TimeSpan.FromSeconds(0.5)) { Paused = true, Callback = PickNewPath };

			placeTileTimer = new Timer(TimeSpan.FromSeconds(2.4)) { Paused = true, Callback = PlaceTile };
			placeTokensTimer = new Timer(TimeSpan.FromSeconds(1.5)) { Paused = true, Callback = PlaceTokens };
			endPlaceTilePhaseTimer = new Timer(TimeSpan.FromSeconds(2.0)) { Paused = true, Callback = () => PlaceTokensView.End() };
			endTurnTimer = new Timer(TimeSpan.FromSeconds(3.5)) { Paused = true, Callback = () => this.Game.Log.Add(this, new EndTurnEvent()) };
			rollZombiesTimer = new Timer(TimeSpan.FromSeconds(2.0)) { Paused = true, Callback = () => this.Game.Log.Add(this, new ZombieMovementRollEvent(RollDie())) };
			combatTimer = new Timer(TimeSpan.FromSeconds(1.0)) { Paused = true, Callback = CombatZombie };
			
			// The played card is kept in playedCard, so later checks know an event card went out
			// this turn.
			playEventCardTimer = new Timer(TimeSpan.FromSeconds(2.0)) { Paused = true, Callback = () => playedCard = PlayEventCard() };
		}
		
		/// <summary>
		/// Returns the first hand card with that key, or null.
		/// </summary>
		public	EventCard	GetCardFromHand(string name)
		{
			foreach (var card in Hand)
			{
				if (card.Key == name)
				{
					return card;
				}
			}
			return null;
		}
		
		/// <summary>
		/// A colour with no entry counts as no grudge (0).
		/// </summary>
		public	int		GetGrudge(Color key)
		{
			RankedPlayer p;
			if (grudges.TryGetValue(key, out p))
			{
				return p.Score;
			}
			return 0;
		}
		
		/// <summary>
		/// A personality value wins over the built-in default, and keys with neither get 100.
		/// kill_zombie is adjusted after either source. With more than one heart and at least 5
		/// trophies, it gains 1 at up to 15 trophies. Above 15 trophies it gains Trophies/5 +
		/// Bullets/2: with a default of 0, 20 trophies and 4 bullets give 0 + 4 + 2 = 6.
		/// </summary>
		public	int GetPriority(string key)
		{
			int priority = 100; 
			if (priorities.ContainsKey(key))
			{	
				priority = priorities[key];
			}
			else
			{
				switch (key)
				{
				case "goal_focus":
					priority = 5;
					break;
				case "collect_heart":
					priority = 10;
					break;
				case "collect_bullet":
					priority = 10;
					break;
				case "kill_zombie":
					priority = 0;
					break;
				case "discard_threshold":
					priority = 50;
					break;
				case "forgiveness":
					priority = 50;
					break;
				case "helipad_civilian":
					priority = 150;
					break;
				}
			}
			
			if (key == "kill_zombie")
			{
				if (Hearts > 1 && Trophies >= 5)
				{
					if (Trophies > 15)
					{
						priority += Trophies / 5 + Bullets / 2;
					}
					else
					{
						priority++;
					}
				}
			}
			
			return priority;
		}
		
		public override void BeginTurn()
		{
			base.BeginTurn();

			playedCard = null;
			
			// all_the_marbles is activated at the start of every turn it is in play.
			foreach (var card in CardsInPlay)
			{
				switch (card.Key)
				{
				case "all_the_marbles":
					this.Game.Log.Add(this, new ActivatedCardEvent(this, null, card));
					break;
				}
			}
			
			// Every card in play owned by someone else adds 100 to that owner's grudge, once per
			// turn per card.
			foreach (var card in CardsInPlay)
			{
				if (card.Owner != this)
				{
					if (!grudges.ContainsKey(card.Owner.Color))
					{
						grudges.Add(card.Owner.Color, new RankedPlayer(card.Owner, 0));
					}
					var ranked = grudges[card.Owner.Color];
					ranked.Score += 100;
				}
			}
			
			int highest = 0;
			
			rival = null;
			
			// Forgiveness is subtracted from each grudge, clamped at 0. With one rival card and
			// the default forgiveness of 50, a grudge goes 100 → 50 this turn, then to 0 the next
			// turn if the card is gone. Only a strictly higher score replaces the rival, so the
			// first maximum in dictionary order wins.
			foreach (var pair in grudges)
			{
				var ranked = pair.Value;
				ranked.Score = Math.Max(ranked.Score - GetPriority("forgiveness"), 0);
				if (ranked.Score > highest)
				{
					highest = ranked.Score;
					rival = ranked.Player;
				}
			}
		}
		
		/// <summary>
		/// Builds candidate goals from four sources: location cards in hand, the helipad, tiles
		/// holding bullets or hearts, and tiles holding zombies. It sorts them by priority and
		/// keeps the top one. As a side effect it rewrites Score and Discard on every hand card,
		/// which PlayEventCard and EndTurn later rely on.
		/// </summary>
		void DetermineGoal()
		{
			currentGoal = null;
			var goals = new List<Goal>();
			
			foreach (EventCard card in Hand)
			{
				card.Score = GetPriority(card.Key);
				card.Discard = false;
				
				if (playedCard != null)
				{
					// The card already played this turn keeps its plain priority score and is
					// never marked for discard.
					if (card == playedCard)
					{
						continue;
					}
				}
			
				if (card.Score < GetPriority("discard_threshold"))
				{
					card.Discard = true;
					continue;
				}

				// For a card needing a place, the score becomes its priority minus the token's
				// path length to the best matching cell. It keeps the best value over all listed
				// tiles that are on the map.
				if (card.HasRequiredLocation)
				{
					card.Score = int.MinValue;
					bool foundOne = false;
					Goal tempGoal = null;
					for (int i = 0; i < card.RequiredLocations.Length; i++)
					{
						var tile = Map.GetTile(card.RequiredLocations[i]);
						if (tile != null)
						{
							foundOne = true;
						
							// Among cells on the tile that the card accepts, this picks the one
							// nearest the tile centre. If none is accepted, the centre itself is
							// used.
							int shortest = int.MaxValue;
							Cell closest = tile.Center;
							for (int j = 0; j < MapTile.CellCount; j++)
							{
								// j / 3 and j % 3 turn the flat index into the row and column of
								// the three-column cell grid.
								var cell = tile.Cells[j / 3][j % 3];
								if (card.VerifyLocation(cell))
								{
									int dist = Map.GetCellPathLength(tile.Center.Location, cell.Location);
									if (dist < shortest)
									{
										closest = cell;
										shortest = dist;
									}
								}
							}
							
							shortest = Map.GetShortestPath(this.Token.Location, closest.Location);
							
							int value = GetPriority(card.Key) - shortest;
							// Example: priority 80 and 12 steps give a value of 68. A goal is
							// recorded only when a tile beats the best value so far.
							if (value > card.Score)
							{
								tempGoal = new Goal(tile.Name, closest, GoalType.Card, value, shortest);
							}
							
							card.Score = Math.Max(value, card.Score);
						}
					}

					// When no required tile has been placed yet, the card loses 2 points per card
					// left in the map deck. For example, 80 - 10 × 2 = 60 with 10 tiles left.
					if (!foundOne)
					{
						card.Score = GetPriority(card.Key) - Game.MapDeck.Count * 2;
					}

					if (card.Score < GetPriority("discard_threshold"))
					{
						card.Discard = true;
					}
					else
					{
						// tempGoal stays null when no required tile is on the map. The card is
						// then kept, but no goal is added for it.
						if (tempGoal != null)
						{
							card.Discard = false;
							goals.Add(tempGoal);
						}
					}
				}
			}

			//	always own the helipad tile
			{
				// The helipad goal is added whenever the tile exists. Its value is the
				// helipad_civilian priority minus the path length, for example 150 - 12 = 138 with
				// the default.
				var helipad = Map.GetTile("helipad_civilian");
				if (helipad != null)
				{
					int dist = Map.GetCellPathLength(Token.Location, helipad.Center.Location);
					int value = GetPriority(helipad.Name);
					value -= dist;
					goals.Add(new Goal(helipad.Name, helipad.Center, GoalType.Victory, value, dist));
				}
			}
			
			
			// Scores every tile by its bullets and hearts. Hearts count only while the running
			// total stays under MaxLifeTokens. The tile's target cell is the one whose item value
			// minus its distance from the tile centre is highest.
			foreach (var tile in Map.AllTiles)
			{
				int numHearts = 0;
				int numBullets = 0;
				Cell bestCell = tile.Center;
				int bestCellScore = int.MinValue;
				int tempPriority = 0;
				
				for (int r = 0; r < 3; r++)
				{
					for(int c = 0; c < 3; c++)
					{
						var cell = tile.Cells[r][c];
						int priority = 0;
						if (cell.HasBullet)
						{
							priority += GetPriority("collect_bullet");
							numBullets++;
						}
						if (cell.HasHeart && Hearts + numHearts < Game.RuleSet.MaxLifeTokens)
						{
							priority += GetPriority("collect_heart");
							numHearts++;
						}
						
						tempPriority += priority;
						
						if (priority > 0)
						{
							int dist = Map.GetCellPathLength(tile.Center.Location, cell.Location);
							priority -= dist;
							if (priority > bestCellScore)
							{
								bestCell = cell;
								bestCellScore = priority;
							}
						}
					}
				}
				
				// A tile that already has a card or helipad goal just gains the item value. Its
				// cell and type stay unchanged.
				var exist = Goal.FindTileInList(goals, tile.Name);
				if (exist != null)
				{
					exist.Priority += tempPriority;
				}
				else
				{
					if (tempPriority > 0)
					{
						int dist = Map.GetCellPathLength(Token.Location, bestCell.Location);
						// Other tiles lose 4 per step away. They lose a further 2 per step by
						// which each closer opponent is nearer. For example, 20 item points, 3
						// steps and one opponent 1 step away give 20 - 12 - 4 = 4.
						if (Token.Cell.Tile.Name != tile.Name)
						{
							tempPriority -= dist * 4;
							foreach (Player player in Game.Players)
							{
								if (player.Color != Color)
								{
									var d2 = Map.GetCellPathLength(player.Token.Location, bestCell.Location);
									if (d2 < dist)
									{
										tempPriority -= (dist - d2) * 2;
									}
								}
							}
						}
									
						goals.Add(new Goal(tile.Name, bestCell, GoalType.Tokens, tempPriority, dist));
					}
				}
			}
			
			int killPriority = GetPriority("kill_zombie");
			// Zombie hunting is considered only when kill_zombie exceeds 5 or nothing else was
			// found. Each zombie is then worth at least 5.
			if (killPriority > 5 || goals.Count == 0)
			{
				killPriority = Math.Max(killPriority, 5);
				foreach (var tile in Map.AllTiles)
				{
					int numZombies = 0;
					Cell bestCell = tile.Center;
					int shortest = int.MaxValue;
					int priority = 0;
					
					for (int r = 0; r < 3; r++)
					{
						for(int c = 0; c < 3; c++)
						{
							var cell = tile.Cells[r][c];
							if (cell.HasZombie)
							{
								priority += killPriority;
								numZombies++;
								
								// Unlike the token pass, the target cell here is the zombie cell
								// nearest the token, not the one nearest the tile centre.
								int dist = Map.GetCellPathLength(Token.Location, cell.Location);
								if (dist < shortest)
								{
									bestCell = cell;
									shortest = dist;
								}
							}
						}
					}
					
					if (numZombies > 0)
					{
						var exist = Goal.FindTileInList(goals, tile.Name);
						if (exist != null && priority > 0)
						{
							exist.Priority += priority;
						}
						else
						{
							int dist = Map.GetCellPathLength(Token.Location, bestCell.Location);
							// Zombie goals on other tiles lose only 1 per step, much less than the
							// 4 per step applied to token goals.
							if (Token.Cell.Tile.Name != tile.Name)
							{
								priority -= dist;
							}
							
							goals.Add(new Goal(tile.Name, bestCell, GoalType.Kills, priority, dist));
						}
					}
				}
			}
			
			// Sorted by descending priority, so index 0 is the chosen goal.
			goals.Sort(CompareGoals);
			
			if (goals.Count > 0)
			{
				currentGoal = goals[0];
				currentGoal.Priority = Math.Max(currentGoal.Priority, 10); // always want to goal towards something
			}
		}
		
		/// <summary>
		/// Orders goals by descending Priority.
		/// </summary>
		int CompareGoals(Goal g1, Goal g2)
		{
			return Math.Sign(g2.Priority - g1.Priority);
		}
		
		/// <summary>
		/// Tries once more to play a location card. It then marks for discard every later copy of a
		/// key already in hand, and any hand card matching a card in play that is not itself
		/// flagged for discard. These flags are set before base.EndTurn runs.
		/// </summary>
		public override void EndTurn()
		{
			PlayLocationalCard();
			
			for (int i = 0; i < Hand.Count; i++)
			{
				var card = Hand[i];
				for (int j = i + 1; j < Hand.Count; j++)
				{
					if (Hand[j].Key == card.Key)
					{
						Hand[j].Discard = true;
					}
				}
				
				foreach (var inPlay in CardsInPlay)
				{
					if (card.Key == inPlay.Key && !inPlay.Discard)
					{
						card.Discard = true;
					}
				}
			}
						
			base.EndTurn();	
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);
			
			// Move is polled every frame during the movement phase. It only acts when state is
			// Moving.
			if (CurrentPhase == Phase.Movement)
			{
				Move();
			}

			preRollForMovementTimer.Update(gameTime);
			rollMovementDieTimer.Update(gameTime);
			startMovementTimer.Update(gameTime);
			pickNewPathTimer.Update(gameTime);
			
			placeTileTimer.Update(gameTime);
			placeTokensTimer.Update(gameTime);	
			endPlaceTilePhaseTimer.Update(gameTime);
			endTurnTimer.Update(gameTime);
			rollZombiesTimer.Update(gameTime);
			combatTimer.Update(gameTime);
			playEventCardTimer.Update(gameTime);
		}
		
		/// <summary>
		/// AutoPlaceTile runs at once, but the view's PlaceTile is delayed 2.4 s. PlaceTile() then
		/// reads the result from tile.Location and tile.Facing.
		/// </summary>
		public override void PlaceTile(MapTile tile, List<ValidTileLocation> validLocations)
		{
			PlaceTileView.Tile = tile;
			PlaceTileView.ValidLocations = validLocations;
			
			if (validLocations.Count > 0)
			{
				ZombiesGame.AutoPlaceTile(Game.Map, tile, validLocations, Game.MapDeck);
			}
			
			Game.GameScreen.QueueView(PlaceTileView);
			placeTileTimer.Reset();
		}

		/// <summary>
		/// With no valid location, the view is ended without placing, and the token placement step
		/// is skipped.
		/// </summary>
		void PlaceTile()
		{
			MapTile tile = PlaceTileView.Tile;
			if (PlaceTileView.ValidLocations.Count > 0)
			{
				PlaceTileView.PlaceTile(tile.Location, tile.Facing);
			}
			PlaceTileView.End();

			if (PlaceTileView.ValidLocations.Count > 0)
			{
				PlaceTokensView.Tile = tile;
				Game.GameScreen.QueueView(PlaceTokensView);
				placeTokensTimer.Reset();
			}
		}
		
		/// <summary>
		/// Lets the view place tokens automatically, then closes the tile phase 2 s later.
		/// </summary>
		void PlaceTokens()
		{
			PlaceTokensView.Automate();
			endPlaceTilePhaseTimer.Reset();
		}


		#region Combat

		/// <summary>
		/// The zombie is kept for CombatZombie, which runs 1 s later.
		/// </summary>
		public override void StartCombat(Zombie zombie)
		{
			base.StartCombat(zombie);
			
			theZombie = zombie;
			combatTimer.Reset();
		}
		
		/// <summary>
		/// Rolls and resolves until the fight ends. A UseHeart decision loops back for a new roll,
		/// while bullets, a flawless roll or death finish it. Every roll is logged before the
		/// decision.
		/// </summary>
		void CombatZombie()
		{
			bool done = false;
			
			do
			{
				int diceRoll = RollDie();
				Game.Log.Add(this, new CombatRollEvent(diceRoll));
				
				CombatDecision combatResult = HandleCombat(theZombie, diceRoll);
				
				switch (combatResult)
				{
				case CombatDecision.FlawlessVictory:
					UseNothing();
					done = true;
					break;
					
				case CombatDecision.UseBullet:
					// Spends exactly the shortfall. For example, strength 4 against a modified
					// roll of 2 uses 2 bullets.
					UseBullets(theZombie.CombatStrength - GetModifiedCombatRoll(diceRoll));
					done = true;
					break;

				case CombatDecision.UseHeart:
					UseHeart();
					done = false;
					break;

				case CombatDecision.AcceptLongPainfulDeath:
					Die();
					done = true;
					break;
					
				}
				
			} while (!done);
			
			Game.Log.Add(this, new CombatResolvedEvent(this, theZombie));
		}
		#endregion
		
		/// <summary>
		/// Decides one roll. A shortfall of 3 or more is rerolled with a heart while more than one
		/// heart remains, even if bullets could cover it. Otherwise bullets are used when enough
		/// are held, then a heart reroll. The last heart is never spent on a reroll. Example:
		/// strength 5, modified roll 3, 2 bullets → UseBullet.
		/// </summary>
		public virtual CombatDecision HandleCombat(Zombie zombie, int diceRoll)
		{
			int want = GetModifiedCombatRoll(diceRoll);
			if (want >= zombie.CombatStrength)
			{
				return CombatDecision.FlawlessVictory;
			}
			
			int needed = zombie.CombatStrength - want;
			
			if (needed >= 3 && Hearts > 1)
			{
				return CombatDecision.UseHeart;
			}
			
			if (Bullets >= needed)
			{
				return CombatDecision.UseBullet;
			}
			
			if (Hearts > 1)
			{
				return CombatDecision.UseHeart;
			}

			return CombatDecision.AcceptLongPainfulDeath;
		}

		#region Movement

		public override void StartRollForMovement()
		{
			base.StartRollForMovement();
			// -1 marks that no movement roll has been made yet this turn.
			MovementRoll = -1;
			preRollForMovementTimer.Reset();
		}
		
		/// <summary>
		/// The location card is played before DetermineGoal, so that card is excluded from goal
		/// scoring. A general event card is tried only if no location card went out.
		/// </summary>
		void PreRollForMovement()
		{
			playedCard = PlayLocationalCard();
			
			DetermineGoal();
			
			if (playedCard == null)
			{
				playedCard = PlayEventCard();
			}				
			if (playedCard == null || playedCard.Key != "the_keys_are_still_in_it")
			{
				//	if played "the_keys..." set to not to roll
				rollMovementDieTimer.Reset();
			}
		}
		
		/// <summary>
		/// Rolls only if the game is still in the roll phase when the timer fires. Otherwise it
		/// does nothing.
		/// </summary>
		void DoRollForMovement()
		{
			if (CurrentPhase == Phase.RollForMovement)
			{
				MovementRoll = RollDie();
				Game.Log.Add(this, new MovementRollEvent(MovementRoll));
			}
		}
		
		public override void SetMovement(int value)
		{
			// The start timer is armed only when no movement was left, meaning the first move of
			// the turn. PickNewPath calls this with movement remaining and starts moving directly
			// instead.
			if (MovementRemaining == 0)
			{
				startMovementTimer.Reset();
			}			
			base.SetMovement(value);
			CalculateReachableLocations();
		}

		/// <summary>
		/// Scores a path to every selectable cell and follows the best one. Paths ending nearer the
		/// goal than the goal's recorded Distance gain goal_focus per step closer. For example,
		/// Distance 8, end 3 away and goal_focus 5 give +25. Kill goals also add kill_zombie per
		/// zombie on the path.
		/// </summary>
		void DoStartMoving()
		{
			path = null;
			
			numZombies = 0;
			var paths = new List<Path>();
			
			int shortestToGoal = 0;
			if (currentGoal != null)
			{
				shortestToGoal = Map.GetShortestPath(Token.Location, currentGoal.Cell.Location);
			}
			
			foreach (Location end in SelectableLocations)
			{
				if (end == Token.Location)	continue;		//	bad things might happen if SelectableLocations doesn't yeild here
				
				//	find best paths to selectable cells
				var cellPath = new List<Location>();
				Map.GetCellPath(Token.Location, end, ReachableLocations, cellPath);
				var aPath = new Path { Locations = cellPath };
				AssignScoreToPath(aPath);

				if (currentGoal != null)
				{
					int distTo = Map.GetShortestPath(end, currentGoal.Cell.Location);
					aPath.DistanceToGoal = distTo;
					if (distTo < currentGoal.Distance)
					{
						aPath.GoalBonus = (currentGoal.Distance - aPath.DistanceToGoal) * GetPriority("goal_focus");
						aPath.Score += aPath.GoalBonus;
					}
					
					if (currentGoal.Type == GoalType.Kills)
					{
						aPath.PointsOfInterest += aPath.NumZombies;
						aPath.Score += GetPriority("kill_zombie") * aPath.NumZombies;
					}
				}
				
				paths.Add(aPath);
			}

			if (paths.Count > 0)
			{
				paths.Sort(ComparePaths);
				
				path = paths[0].Locations;
				
				// The player stays put and ends movement when the best path collects nothing, gets
				// no closer to the goal, and the current cell is itself a legal place to stop.
				if (currentGoal != null &&
					paths[0].PointsOfInterest == 0 &&
					paths[0].DistanceToGoal >= shortestToGoal &&
					SelectableLocations.Contains(Token.Location))
				{
					EndMovement();
					return;
				}
				
				pathIndex = 0;

				state = State.Moving;
				
				// Zombies on the chosen path are counted before the event card is chosen, so
				// alternate_food_source is scored against this path. molotov_cocktail needs at
				// least 2 interior zombies on the path, and chainsaw needs at least 3 zombies.
				if (Game.AlternateFoodSource == false)
				{
					int insideCount = 0;
					foreach (var loc in path)
					{
						var cell = Map.GetCell(loc);
						if (cell.HasZombie)
						{
							numZombies++;
							
							if (cell.IsInterior)
							{
								insideCount++;
							}
						}
					}
					
					if (playedCard == null)
					{
						playedCard = PlayEventCard();
					}
					
					
					if (numZombies > 0)
					{
						foreach (var card in CardsInPlay)
						{
							switch (card.Key)
							{
							case "molotov_cocktail":
								if (insideCount >= 2)
								{
									Game.Log.Add(this, new ActivatedCardEvent(this, null, card));
								}
								break;

							case "chainsaw":
								if (numZombies >= 3)
								{
									Game.Log.Add(this, new ActivatedCardEvent(this, null, card));
								}
								break;
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Orders paths by descending Score. List.Sort is unstable, so equal scores have no fixed
		/// order.
		/// </summary>
		int ComparePaths(Path p1, Path p2)
		{
			return Math.Sign(p2.Score - p1.Score);
		}
		
		/// <summary>
		/// Starts one step. Switching to WaitingForMovement stops later Updates from starting
		/// another step until LogMovement sets Moving again. Location cards and in-play cards are
		/// reconsidered before every step.
		/// </summary>
		public override void Move()
		{
			if (state == State.Moving &&
				pathIndex < path.Count &&
				CurrentPhase == Phase.Movement)
			{
				playedCard = PlayLocationalCard();
				ActivateCardInPlay();
			
				state = State.WaitingForMovement;
				FollowPath();
			}
		}

		/// <summary>
		/// Clears the chosen path list in place and resets the step state, so Move stays idle until
		/// a new path is chosen.
		/// </summary>
		public override void EndMovement()
		{
			base.EndMovement();
			numZombies = 0;
			if (path != null) path.Clear();
			state = State.None;
		}

		/// <summary>
		/// Advances the index first, then animates the prop toward path[pathIndex] and calls
		/// LogMovement when it arrives.
		/// </summary>
		void FollowPath()
		{
			HumanProp prop = Game.GameScreen.MapRenderer.GetProp(this);
			pathIndex++;
			prop.AnimateMovement(path, pathIndex, LogMovement);
		}
		
		/// <summary>
		/// Reaching the goal cell adds the goal's priority, except for card goals. The first tile
		/// on the path needed by any hand card adds that card's priority once. Bullets count double
		/// when holding at most 1, and hearts count double when holding at most 2, up to the heart
		/// cap. A nonzero score then loses 1 per location. Example: 4 locations and one bullet with
		/// 3 held at the default of 10 give 10 - 4 = 6.
		/// </summary>
		void AssignScoreToPath(Path _path)
		{
			_path.Score = 0;
			var locations = _path.Locations;
			// big points for arriving at goal cell
			if (locations.Count > 0 &&
				currentGoal != null &&
				locations[locations.Count - 1] == currentGoal.Cell.Location &&
				currentGoal.Type != GoalType.Card)
			{
				_path.Score += currentGoal.Priority;
				_path.PointsOfInterest += 1;
			}
			
			int numPotentialHearts = 0;
			bool foundCardTile = false;
			for (int i = 1; i < locations.Count; i++)
			{
				var cell = Map.GetCell(locations[i]);
				
				//	foreach tile in cards in hand
				foreach (EventCard card in Hand)
				{
					if (!foundCardTile && card.HasRequiredLocation)
					{
						foreach (string req in card.RequiredLocations)
						{
							if (cell.Tile.Name == req)
							{
								//	assign lots of points for reaching it first
								foundCardTile = true;
								_path.Score += GetPriority(card.Key);
								_path.PointsOfInterest += 1;
								break;
							}
						}
					}
				}
				
				if (cell.HasBullet)
				{
					_path.NumBullets++;
					_path.Score += GetPriority("collect_bullet");
					if (Bullets <= 1)
					{
						_path.Score += GetPriority("collect_bullet");
					}
				}
				if (cell.HasHeart && (Hearts + numPotentialHearts < Game.RuleSet.MaxLifeTokens))
				{
					numPotentialHearts++;
					_path.NumHearts++;
					_path.Score += GetPriority("collect_heart");
					if (Hearts <= 2)
					{
						_path.Score += GetPriority("collect_heart");
					}
				}
				
				if (cell.HasZombie)
				{
					_path.NumZombies++;
				}
			}

			_path.PointsOfInterest += _path.NumBullets + _path.NumHearts;
			
			if (_path.Score == 0) return;
			_path.Score -= locations.Count;
		}

		/// <summary>
		/// Logs the step just animated. At the last cell it snaps the prop in place and either ends
		/// movement or replans after 0.5 s. Otherwise it sets Moving so the next Update takes the
		/// next step.
		/// </summary>
		void LogMovement()
		{
			HumanProp prop = Game.GameScreen.MapRenderer.GetProp(this);
			Game.Log.Add(this, new PlayerMovementEvent(this, path[pathIndex], PlayerMovementReason.Self));

			if (pathIndex == path.Count - 1)
			{
				prop.Position = MapRenderer.GetCellPosition(path[pathIndex]);
				prop.Idle();

				if (MovementRemaining == 0)
				{
					EndMovement();
				}
				else
				{
					pickNewPathTimer.Reset();
				}
			}
			else
			{
				state = State.Moving;
			}
		}

		/// <summary>
		/// Re-evaluates goals mid-move. It stops early when standing on a card goal's cell after an
		/// event card has already been played this turn. SetMovement recomputes the reachable cells
		/// without restarting the start timer, because movement remains.
		/// </summary>
		void PickNewPath()
		{
			if (MovementRemaining > 0)
			{
				DetermineGoal();
				if (currentGoal != null &&
					currentGoal.Type == GoalType.Card &&
					Token.Location == currentGoal.Cell.Location &&
					HasPlayedEventCard)
				{
					EndMovement();
					return;
				}
				SetMovement(MovementRemaining);
				DoStartMoving();
			}
		}
		
		#endregion
		
		#region Zombie Movement
		
		/// <summary>
		/// The timer's callback logs a zombie movement roll.
		/// </summary>
		public override void StartRollForZombieMovement()
		{
			//	2 second wait
			rollZombiesTimer.Reset();
		}
		
		public override void MoveZombies(List<Zombie> zombies)
		{
			Game.QueueAutoMoveZombie();
		}
		
		/// <summary>
		/// Ranks spawn cells starting from 200 per cell. For each player who may be targeted, the
		/// score drops by distance × max(grudge/10, 1), favouring cells near disliked players. For
		/// players not targeted, it rises by distance × 5, favouring cells far away. The player
		/// itself is targeted only when kill_zombie is positive. An opponent within numZombies
		/// trophies of the win count is not targeted. Example: a grudge of 150 at distance 4
		/// subtracts 60.
		/// </summary>
		public override void PlaceZombies(int numZombies, List<Location> validLocations)
		{
			for (int j = 0; j < validLocations.Count; j++)
			{
				Location spawnLocation = validLocations[j];
				spawnLocation.Score = 200;
				foreach (var player in Game.Players)
				{
					int dist = Map.GetShortestPath(spawnLocation, player.Token.Location);
					int grudge = Math.Max(GetGrudge(player.Color) / 10, 1);
					
					bool allowed = true;
					
					if (player.Color == Color)
					{
						allowed = GetPriority("kill_zombie") > 0;
					}
					else if (Math.Abs(player.Trophies - Game.RuleSet.TrophyWinCount) < numZombies)
					{
						allowed = false;
					}
					
					if (allowed)
					{
						spawnLocation.Score -= dist * grudge;
					}
					else
					{
						spawnLocation.Score += dist * 5;
					}
				}
				validLocations[j] = spawnLocation;
			}
			
			// After the descending sort, the best numZombies cells are spawned in order, and the
			// camera is focused only on the first.
			validLocations.Sort(CompareLocations);
			
			bool focusNeeded = true;
			for (int i = 0; i < numZombies && validLocations.Count > 0; i++)
			{
				if (focusNeeded)
				{
					Game.GameScreen.FocusOnCell(validLocations[0], ZoomMode.Default);
					focusNeeded = false;
				}
				Game.Log.Add(this, new SpawnZombieEvent(validLocations[0]));
				validLocations.RemoveAt(0);
			}
		}

		#endregion
		
		#region Buildings
		
		/// <summary>
		/// Prefers the valid tile with the most spawnable empty cells. For slight_miscalculation,
		/// that count is capped at the number of zombies already on the tile.
		/// </summary>
		public override void PickBuilding(EventCard card, List<MapTile> validTiles, BuildingSelectedEvent buildingSelectedEvent)
		{
			foreach (var tile in validTiles)
			{
				int numEmpty = 0;
				int numZombies = 0;
				for (int i = 0; i < MapTile.CellCount; i++)
				{
					var cell = tile.Cells[i / 3][i % 3];
					if (cell.IsSpawnable && !cell.HasZombie)
					{
						numEmpty++;
					}
					if (cell.HasZombie)
					{
						numZombies++;
					}
				}
				if (card.Key == "slight_miscalculation")
				{
					numEmpty = Math.Min(numEmpty, numZombies);
				}
				tile.Score = numEmpty;
			}
			
			validTiles.Sort(CompareBuildings);
			
			buildingSelectedEvent(validTiles[0]);
		}
		
		/// <summary>
		/// Orders tiles by descending Score.
		/// </summary>
		int CompareBuildings(MapTile t1, MapTile t2)
		{
			return t2.Score.CompareTo(t1.Score);
		}
		
		#endregion
		
		#region Event Cards

		/// <summary>
		/// Scans the hand from the end and plays the first card with a required location that
		/// reports Played. Returns null when an event card was already played this turn.
		/// </summary>
		EventCard PlayLocationalCard()
		{
			if (!HasPlayedEventCard)
			{
				for (int i = Hand.Count - 1; i >= 0; i--)
				{
					EventCard card = Hand[i];
					if (card.HasRequiredLocation)
					{
						if (card.IsPlayable(this, null) == EventCardResult.Played)
						{
							Game.Log.Add(this, new PlayedCardEvent(this, null, card, null));
							return card;
						}
					}	
				}
			}
			
			return null;
		}
		
		/// <summary>
		/// grenade fires only with more than 2 hearts and at least 3 zombies on interior cells of
		/// the token's tile. first_aid_kit fires whenever hearts are below the maximum.
		/// </summary>
		void ActivateCardInPlay()
		{
			for (int i = CardsInPlay.Count - 1; i >= 0; i--)
			{
				EventCard card = CardsInPlay[i];
				if (card.Activatable)
				{
					switch (card.Key)
					{
					case "grenade":
						if (Hearts <= 2)
						{
							break;
						}
						int numZombiesInTile = 0;
						for (int r = 0; r < 3; r++)
						{
							for (int c = 0; c < 3; c++)
							{
								if (Token.Tile.Cells[r][c].HasZombie
									&& Token.Tile.Cells[r][c].IsInterior)
								{
									numZombiesInTile++;
								}
							}
						}
						if (numZombiesInTile < 3)
						{
							break;
						}
						Game.Log.Add(this, new ActivatedCardEvent(this, null, card));
						break;

					case "first_aid_kit":
						if (Hearts < Game.RuleSet.MaxLifeTokens)
						{
							Game.Log.Add(this, new ActivatedCardEvent(this, null, card));
						}
						
						break;
					}
				}
			}
		}
		
		/// <summary>
		/// Scores and re-sorts the whole hand by descending score, then plays the first card with a
		/// positive score that reports Played. The walk stops, returning null, once a card's score
		/// falls more than 40 below the previous card's. For example, with 90, 60 and 10, the 10 is
		/// never tried. Location cards keep the score DetermineGoal gave them.
		/// </summary>
		EventCard PlayEventCard()
		{
			if (!HasPlayedEventCard)
			{
				if (Hand.Count > 0)
				{
					foreach (var card in Hand)
					{
						AssignCardScore(card);
					}
					
					Hand.Sort(CompareEventCards);
					int first = Hand[0].Score;

					for (int i = 0; i < Hand.Count; i++)
					{
						EventCard card = Hand[i];
						int delta = Math.Abs(card.Score - first);
						if (delta > 40) return null;
						if (card.Score > 0 && card.IsPlayable(this, card.TargetPlayer) == EventCardResult.Played)
						{
							Player target = card.TargetPlayer;
							if (!card.RequiresTarget)
							{
								// Cards that need no target are logged without one, even though
								// ranking chose one.
								target = null;
							}
							Game.Log.Add(this, new PlayedCardEvent(this, target, card, null));
							return card;
						}
						first = card.Score;
					}
				}
			}

			return null;
		}
		
		/// <summary>
		/// Sets Score and TargetPlayer. Each opponent starts at 50 plus a random 0–4, card-specific
		/// rules adjust it, and any positive result gains the grudge against that player. The
		/// highest score becomes the target, and no eligible opponent makes the card worthless.
		/// </summary>
		void AssignCardScore(EventCard card)
		{
			if (!card.HasRequiredLocation)
			{
				card.Score = GetPriority(card.Key);
			}

			card.TargetPlayer = null;
			
			if (card.RequiresTarget)
			{
				List<RankedPlayer> ranked = new List<RankedPlayer>();
				
				foreach (Player p in Game.Players)
				{
					if (p.Color != Color)
					{
						int score = 50 + ZombiesGame.Random.Next(5);
						switch (card.Key)
						{
						case "bad_sense_of_direction":
							// With more than one heart, the score becomes 3 per step of the
							// opponent's distance to Location.TownSquare, minus 50. For example,
							// 20 steps give roughly 10 before the random part.
							if (Hearts > 1)
							{
								score -= 100;
								int distFromHelipad = Map.GetCellPathLength(p.Token.Location, Location.TownSquare);
								score += distFromHelipad * 3;
							}
							else
							{
								score = 0;
							}
							break;
							
						case "claustrophobia":
							// Targets inside buildings gain 25 for each cell on their tile holding
							// a bullet or heart.
							if (p.Token.Cell.IsInterior || p.Token.Tile.TileData.IsNamedBuilding)
							{
	                			int pts = 0;
								for (int r = 0; r < 3; r++)
								{
									for (int c = 0; c < 3; c++)
									{
										if (p.Token.Tile.Cells[r][c].HasBullet ||
											p.Token.Tile.Cells[r][c].HasHeart)
										{
											pts++;
										}
									}
								}
	
								score += (pts / 1) * 25;
	                        }
							break;
							
						case "butterfingers":
							if (p.Bullets >= 1)
							{
								score += p.Bullets * 25;
							}
							else
							{
								score = 0;
							}
							break;
						}
						
						if (score > 0)
						{
							if (grudges.ContainsKey(p.Color))
							{
								score += grudges[p.Color].Score;
							}
							
							ranked.Add(new RankedPlayer(p, score));
						}
					}
				}
				
				//	select a player!
				if (ranked.Count > 0)
				{
					ranked.Sort(CompareTargetPlayer);
					card.TargetPlayer = ranked[0].Player;
				}
				else
				{
					//	there were no targets
					card.Score = 0;
				}
			}

			// alternate_food_source needs more than one zombie on the planned path and loses 5 per
			// bullet held. much_needed_rest gains 15 per missing heart when at least 2 are
			// missing, for example +45 for 3 missing, and is worthless at full health. The two
			// movement cards are worthless unless the goal is at least 6 steps away.
			switch (card.Key)
			{
			case "alternate_food_source":
				if (numZombies > 1)
				{
					card.Score -= Bullets * 5;
				}
				else
				{
					card.Score = 0;
				}
				break;
			
			case "much_needed_rest":
			{
				int diff = Game.RuleSet.MaxLifeTokens - Hearts;
				if (diff >= 2)
				{
					card.Score += diff * 15;
				}
				else if (diff == 0)
				{
					card.Score = 0;
				}
				break;
			}

			case "adrenaline_rush":
			case "the_keys_are_still_in_it":
				if (currentGoal == null || currentGoal.Distance < 6)
				{
					card.Score = 0;
				}
				break;
			}
		}
		
		/// <summary>
		/// Orders cards by descending Score.
		/// </summary>
		int CompareEventCards(EventCard c1, EventCard c2)
		{
			return c2.Score.CompareTo(c1.Score);
		}
		
		/// <summary>
		/// Orders candidate targets by descending Score.
		/// </summary>
		int CompareTargetPlayer(RankedPlayer p1, RankedPlayer p2)
		{
			return p2.Score.CompareTo(p1.Score);
		}
		
		#endregion Event Cards
		
		public override void EnterPhase(Phase phase)
		{
			base.EnterPhase(phase);
			switch (phase)
			{
			case Phase.ImpendingDoom:
				Game.EnterCombat();
				break;
				
			case Phase.DrawEventCards:
				Game.Log.Add(this, new EndDrawCardEvent());
				break;
				
			//	*This* event for ZOMBIES GO ARRRR!!!
			case Phase.RollForZombieMovement:
				// An event card is tried 2 s into this phase only if none was played earlier in
				// the turn.
				if (playedCard == null)
				{
					playEventCardTimer.Reset();
				}
				break;
				
			// The turn is ended 3.5 s after this phase begins.
			case Phase.EndTurn:
				endTurnTimer.Reset();
				break;
			}
		}
		
		/// <summary>
		/// Orders spawn locations by descending Score.
		/// </summary>
		int CompareLocations(Location l1, Location l2)
		{
			return l2.Score.CompareTo(l1.Score);
		}
	}
}
