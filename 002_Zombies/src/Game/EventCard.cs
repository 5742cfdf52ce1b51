/*
 * Models one event card, from its localized text and attributes to its effects on players, the map
 * and shared game flags. IsPlayable decides whether a card in hand may be played, checking in
 * order the per-turn limit, phase, duplicates, required location and per-key board conditions.
 * PlayFromHand applies each key's immediate effect, refreshes the target's dice modifiers, and
 * moves the card from the player's hand into the target's CardsInPlay. Cards on the table are
 * checked by IsActivatable and fired by PlayFromTable, while Upkeep and Cleanup run delayed
 * effects and count down Counters each turn. GetCombatModifier and GetMovementModifier produce
 * dice bonuses and often use up the card by setting Discard. RemoveFromPlay sends the card to the
 * event deck's discard, and HasBeenDiscarded clears the game's NoZombiesMove or
 * AlternateFoodSource flag and resets the card so it can be dealt again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Game
{
	/// <summary>
	/// Implementation of an individual event card.
	/// </summary>
	internal class EventCard
	{
		/// <summary>
		/// Every switch below compares Key against these strings. A card whose data key matches
		/// none of them still plays, but it gets only the shared checks and a neutral dice
		/// modifier.
		/// </summary>
		public const string AdrenalineRush = "adrenaline_rush";
		public const string AllTheMarbles = "all_the_marbles";
		public const string AlternateFoodSource = "alternate_food_source";
		public const string BadSenseOfDirection = "bad_sense_of_direction";
		public const string ButterFingers = "butterfingers";
		public const string Chainsaw = "chainsaw";
		public const string Claustrophobia = "claustrophobia";
		public const string Fear = "fear";
		public const string FireAxe = "fire_axe";
		public const string FirstAidKit = "first_aid_kit";
		public const string Grenade = "grenade";
		public const string HeyLookAShotgun = "hey_look_a_shotgun";
		public const string HystericalParalysis = "hysterical_paralysis";
		public const string IDontThinkTheyreDead = "i_dont_think_theyre_dead";
		public const string JustWhenYouThoughtItCouldntGetAnyWorse = "just_when_you_thought_it_couldnt_get_any_worse";
		public const string LotsOfAmmo = "lots_of_ammo";
		public const string MolotovCocktail = "molotov_cocktail";
		public const string MuchNeededRest = "much_needed_rest";
		public const string Skateboard = "skateboard";
		public const string SlightMiscalculation = "slight_miscalculation";
		public const string TheKeysAreStillInIt = "the_keys_are_still_in_it";
		public const string WereScrewed = "were_screwed";
		public const string YourShoesUntied = "your_shoes_untied";
		public const string ZombieMaster = "zombie_master";

		/// <summary>
		/// The card's own copy of its data attributes, filled once in the constructor. HasAttribute
		/// and the location, cell, weapon, global and secret properties read it.
		/// </summary>
		private readonly Dictionary<string, string> attributes;
		/// <summary>
		/// Supplies the rule set, map, log, event deck and the shared NoZombiesMove and
		/// AlternateFoodSource flags.
		/// </summary>
		private ZombiesGame game;
		/// <summary>
		/// Lazily filled cache for RequiredLocations; it stays null until that getter first runs.
		/// </summary>
		private string[] _requiredLocations;

		public int Score;

		/// <summary>
		/// Gets the key that uniquely identifies this event card.
		/// </summary>
		public string Key { get; protected set; }

		/// <summary>
		/// Gets whether or not this event requires another player as a target.
		/// </summary>
		public bool RequiresTarget { get; protected set; }

		/// <summary>
		/// Gets whether or not this event card is activatable.
		/// </summary>
		public bool Activatable { get; protected set; }

		/// <summary>
		/// Gets the player to which this event card applies.
		/// </summary>
		public Player TargetPlayer { get; set; }

		/// <summary>
		/// Gets the name of the card to which this event applies.
		/// </summary>
		public string TargetCard { get; set; }

		/// <summary>
		/// Gets the player who placed this card on the table.
		/// </summary>
		public Player Owner { get; set; }

		/// <summary>
		/// Gets the count of the number of times this event can still be used;
		/// however, it varies based on the resource.
		/// </summary>
		public int Counters { get; set; }

		/// <summary>
		/// Whether or not to show the counters for this card.
		/// </summary>
		public bool VisibleCounters
		{
			// Only the presence of the attribute counts, and its value is ignored.
			get { return HasAttribute("visible_counters"); }
		}

		/// <summary>
		/// Gets whether or not this event is a weapon card.
		/// </summary>
		public bool IsWeaponCard
		{
			get { return HasAttribute("weapon"); }
		}

		/// <summary>
		/// Gets whether or not this is a new event card.
		/// </summary>
		public bool IsNew { get; set; }

		/// <summary>
		/// Gets the list of locations required to activate this event card.
		/// </summary>
		public string[] RequiredLocations
		{
			get
			{
				// The split is done once and then reused. A value such as "hospital,drug_store"
				// yields two names, and Split does not trim them, so each must match a tile name
				// exactly.
				if ( _requiredLocations == null )
				{
					if ( attributes.ContainsKey("location") )
					{
						_requiredLocations = attributes[ "location" ].Split(',');
					}
					else
					{
						// An empty array, not null, so Array.IndexOf in VerifyLocation needs no
						// null check.
						_requiredLocations = new string[ 0 ];
					}
				}

				return _requiredLocations;
			}
		}

		/// <summary>
		/// Gets whether or not this card has any required locations.
		/// </summary>
		public bool HasRequiredLocation
		{
			// Reads the dictionary directly, so this does not fill the RequiredLocations cache.
			get { return attributes.ContainsKey("location"); }
		}

		/// <summary>
		/// Gets an attribute that identifies a cell that must contain the attribute.
		/// </summary>
		public string RequiredCell
		{
			get
			{
				string attr;

				// A null result means no cell constraint, and VerifyLocation skips that test.
				if ( attributes.TryGetValue("cell", out attr) )
				{
					return attr;
				}

				return null;
			}
		}

		/// <summary>
		/// Gets whether or not this card is a global card.
		/// </summary>
		public bool Global
		{
			get { return HasAttribute("global"); }
		}

		/// <summary>
		/// True only when a "secret" attribute is present; its value is ignored.
		/// </summary>
		public bool IsSecret
		{
			get { return HasAttribute("secret"); }
		}

		/// <summary>
		/// Gets the name of the image used to represent this card.
		/// </summary>
		public string ImageName { get; protected set; }

		/// <summary>
		/// Gets the title to appear on the card.
		/// </summary>
		public string Title { get; protected set; }

		/// <summary>
		/// Gets the description appearing on the card.
		/// </summary>
		public string Description { get; protected set; }

		/// <summary>
		/// Gets and sets the <see cref="Texture2D" /> for the small image.
		/// </summary>
		public Texture2D SmallImage { get; set; }

		/// <summary>
		/// Gets and sets the <see cref="Texture2D" /> for the large image.
		/// </summary>
		public Texture2D DetailImage { get; set; }

		/// <summary>
		/// Gets or sets whether or not this card should be discarded.
		/// </summary>
		public bool Discard { get; set; }

		/// <summary>
		/// Gets or sets whether or not this card was played and is active.
		/// </summary>
		public bool WasPlayed { get; set; }

		/// <summary>
		/// Gets or sets whether or not this event card has been activated in a given phase.
		/// </summary>
		public bool WasActivated { get; set; }

		/// <summary>
		/// Set only when a Molotov cocktail is activated from the table. GetCombatModifier compares
		/// it with the owner's current tile name.
		/// </summary>
		public string InitialLocation { get; protected set; }

		/// <summary>
		/// Creates a new instance of <see cref="EventCard" />.
		/// </summary>
		/// <param name="data">The <see cref="EventCardData" /> describing this card's contents.</param>
		public EventCard(ZombiesGame game, EventCardData data)
		{
			this.game = game;
			attributes = new Dictionary<string, string>();

			// Entries are copied into this card's own dictionary, so later changes to
			// data.Attributes do not reach it.
			foreach ( var key in data.Attributes.Keys )
			{
				attributes.Add(key, data.Attributes[ key ]);
			}

			Key = data.Key;

			// data.Title and data.Description are keys into XnaGame.Text, and the card keeps the
			// resolved text.
			Title = XnaGame.Text[ data.Title ];
			Description = XnaGame.Text[ data.Description ];

			RequiresTarget = data.RequiresTarget;
			Activatable = data.IsActivatable;
			ImageName = data.AssetName;
			Discard = false;
		}

		/// <summary>
		/// Both constraints must hold. A card with neither a location nor a cell attribute passes
		/// on any cell. With location "hospital,fire_station" and the token on a tile named
		/// "toy_store", IndexOf returns -1 and the result is false.
		/// </summary>
		public bool VerifyLocation(Cell cell)
		{
			if ( HasRequiredLocation && Array.IndexOf(RequiredLocations, cell.Tile.Name) == -1 )
			{
				return false;
			}

			if ( RequiredCell != null && !cell.ContainsAttribute(RequiredCell) )
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Checks run in a fixed order and the first failure is returned, so a card that breaks
		/// several rules reports the earliest one. It changes no card state, but the building scan
		/// below rewrites tile.Score.
		/// </summary>
		public virtual EventCardResult IsPlayable(Player player, Player target)
		{
			// HasPlayedEventCard is set by PlayFromHand, which limits a player to one play until
			// something clears it, unless the rule set allows unlimited plays.
			if ( player.HasPlayedEventCard && !game.RuleSet.UnlimitedCardPlays )
			{
				return EventCardResult.TooManyPlays;
			}

			if ( WasPlayed )
			{
				return EventCardResult.AlreadyInPlay;
			}

			// No card may be played during tile placement or while combat is being resolved.
			if ( player.CurrentPhase == Phase.PlaceTile || player.IsResolvingCombat )
			{
				return EventCardResult.OutOfPhase;
			}

			// Only the playing player's own table is searched. A card with the same key there that
			// is not yet marked Discard blocks a second copy.
			foreach ( var card in player.CardsInPlay )
			{
				if ( card.Discard == false && card.Key.Equals(Key) )
				{
					return EventCardResult.AlreadyInPlay;
				}
			}

			// With EasyAccessWeapons on, location and cell requirements are skipped for every
			// card.
			if ( game.RuleSet.EasyAccessWeapons == false && VerifyLocation(player.Token.Cell) == false )
			{
				return EventCardResult.WrongLocation;
			}

			switch ( Key )
			{
				case TheKeysAreStillInIt :
					// SkipMovementPhase is set by a Fear card's Upkeep, so this card cannot be
					// played while movement is being skipped.
					if ( player.SkipMovementPhase )
					{
						return EventCardResult.OutOfPhase;
					}

					// && binds tighter than ||, so this reads: RollForMovement, or DrawEventCards
					// with no combat pending. The empty branch is the allowed case.
					if ( player.CurrentPhase == Phase.RollForMovement ||
					     player.CurrentPhase == Phase.DrawEventCards && player.HasCombatPending == false )
					{
					}
					else
					{
						return EventCardResult.OutOfPhase;
					}

					break;

				case MuchNeededRest :
					if ( player.CurrentPhase == Phase.RollForMovement ||
					     player.CurrentPhase == Phase.DrawEventCards && player.HasCombatPending == false )
					{
					}
					else
					{
						return EventCardResult.OutOfPhase;
					}

					break;

				// Allowed while rolling for movement or during combat. PlayFromHand then treats
				// the two phases differently.
				case AdrenalineRush :
					if ( player.CurrentPhase == Phase.RollForMovement || player.CurrentPhase == Phase.Combat )
					{
					}
					else
					{
						return EventCardResult.OutOfPhase;
					}

					break;

				// Cards that place zombies across the map cannot be played mid-combat.
				case ZombieMaster :
				case WereScrewed :
					if ( player.IsInCombat )
					{
						return EventCardResult.OutOfPhase;
					}

					break;

				case SlightMiscalculation :
				case JustWhenYouThoughtItCouldntGetAnyWorse :
					if ( player.IsInCombat )
					{
						return EventCardResult.OutOfPhase;
					}

					//
					// Can only play if some zombie is in a building with spawnable locations
					//
					var possibleTiles = new List<MapTile>();

					// For each placed named building, space counts empty spawnable interior cells
					// and zombie counts interior cells holding a zombie. For example, 2 zombies
					// and 3 free cells qualify for both keys, while 0 zombies and 3 free cells
					// qualify only for JustWhenYouThoughtItCouldntGetAnyWorse.
					foreach ( var tile in game.Map.PlacedTiles )
					{
						if ( tile.TileData.IsNamedBuilding )
						{
							var zombie = 0;
							var space = 0;

							for ( var c = 0; c < 3; ++c )
							{
								for ( var r = 0; r < 3; ++r )
								{
									var cell = tile.Cells[ c ][ r ];

									if ( cell.IsInterior )
									{
										if ( cell.IsSpawnable && cell.HasZombie == false )
										{
											++space;
										}
										if ( cell.HasZombie )
										{
											++zombie;
										}
									}
								}
							}

							// tile.Score is overwritten with the zombie count on every scan,
							// including scans that only test playability.
							tile.Score = zombie;

							if ( Key == SlightMiscalculation && zombie > 0 && space > 0 )
							{
								possibleTiles.Add(tile);
							}
							else if ( Key == JustWhenYouThoughtItCouldntGetAnyWorse && space > 0 )
							{
								possibleTiles.Add(tile);
							}
						}
					}

					// When no building qualifies, the result is OutOfPhase, since there is no
					// dedicated result for it.
					if ( possibleTiles.Count == 0 )
					{
						return EventCardResult.OutOfPhase;
					}
					break;
			}

			// The target check comes last, so phase and location failures are reported before a
			// missing target.
			if ( RequiresTarget && target == null )
			{
				return EventCardResult.RequiresTargetPlayer;
			}

			return EventCardResult.Played;
		}

		/// <summary>
		/// IsPlayable runs again here, so callers need not call it first. The later per-key
		/// branches that return OutOfPhase do so after HasPlayedEventCard, TargetPlayer and the
		/// stats have already been updated.
		/// </summary>
		public virtual EventCardResult PlayFromHand(Player player, Player target, EventCard targetCard)
		{
			var isPlayable = IsPlayable(player, target);

			if ( isPlayable != EventCardResult.Played )
			{
				return isPlayable;
			}

			// Stats are counted only for signed-in gamers: one count per card key and one overall
			// "cards_played" count.
			if ( player.IsSignedInGamer )
			{
				XnaGame.Prefs.IncrementStat(Key);
				XnaGame.Prefs.IncrementStat("cards_played");
			}

			player.HasPlayedEventCard = true;
			// With no target, the player targets themselves, so self-targeted cards land in the
			// player's own CardsInPlay.
			TargetPlayer = target != null ? target : player;
			// Only the key of the target card is stored; the card object itself is used directly
			// in the ButterFingers branch.
			TargetCard = targetCard != null ? targetCard.Key : null;

			switch ( Key )
			{
				case LotsOfAmmo :
					{
						// Adds three bullets with no cap and flags the card for discard at once.
						player.Bullets += 3;
						Discard = true;
						WasActivated = true;
						break;
					}

				case WereScrewed :
				case ZombieMaster :
					{
						Discard = true;

						// WereScrewed places 10 zombies and ZombieMaster places 5.
						var count = 0;

						if ( Key == WereScrewed )
						{
							count = 10;
						}
						else if ( Key == ZombieMaster )
						{
							count = 5;
						}

						var possibleZombieLocations = new List<Location>();

						foreach ( var tile in game.Map.PlacedTiles )
						{
							for ( var c = 0; c < 3; ++c )
							{
								for ( var r = 0; r < 3; ++r )
								{
									var cell = tile.Cells[ c ][ r ];

									// Candidates come from every placed tile, not only buildings:
									// interior or road cells without a zombie. ZombieMaster also
									// excludes cells that hold a player.
									var isValid = (cell.IsInterior || cell.IsRoad) && cell.HasZombie == false;

									if ( Key == ZombieMaster && cell.HasPlayer )
									{
										isValid = false;
									}

									if ( isValid )
									{
										possibleZombieLocations.Add(cell.Location);
									}
								}
							}
						}

						player.PlaceZombies(count, possibleZombieLocations);
						break;
					}

				case SlightMiscalculation :
				case JustWhenYouThoughtItCouldntGetAnyWorse :
					{
						Discard = true;

						//
						// Can only play if some zombie is in a building with spawnable locations
						//
						var possibleTiles = new List<MapTile>();

						// Repeats IsPlayable's building scan to rebuild the candidate list, and
						// rewrites tile.Score again.
						foreach ( var tile in game.Map.PlacedTiles )
						{
							if ( tile.TileData.IsNamedBuilding )
							{
								var space = 0;
								var zombie = 0;

								for ( var c = 0; c < 3; ++c )
								{
									for ( var r = 0; r < 3; ++r )
									{
										var cell = tile.Cells[ c ][ r ];

										if ( cell.IsInterior )
										{
											if ( cell.IsSpawnable && cell.HasZombie == false )
											{
												++space;
											}
											if ( cell.HasZombie )
											{
												++zombie;
											}
										}
									}
								}

								tile.Score = zombie;

								if ( Key == SlightMiscalculation && zombie > 0 && space > 0 )
								{
									possibleTiles.Add(tile);
								}
								else if ( Key == JustWhenYouThoughtItCouldntGetAnyWorse && space > 0 )
								{
									possibleTiles.Add(tile);
								}
							}
						}

						if ( possibleTiles.Count > 0 )
						{
							// Placement is deferred until the player picks a building and
							// OnBuildingSelected runs. That callback places zombies through Owner,
							// which this method assigns only near its end.
							player.PickBuilding(
								this,
								possibleTiles,
								new BuildingSelectedEvent(OnBuildingSelected)
								);
						}

						break;
					}

				case ButterFingers :
					{
						// With no target card, the target loses 2 bullets, floored at zero (1
						// becomes 0). Otherwise the chosen card is flagged and taken out of play.
						if ( targetCard == null )
						{
							target.Bullets = Math.Max(target.Bullets - 2, 0);
						}
						else
						{
							targetCard.Discard = true;
							targetCard.RemoveFromPlay();
						}

						WasActivated = true;
						Discard = true;
						break;
					}

				case IDontThinkTheyreDead :
					{
						// Trophies drop by 2, floored at zero: 3 becomes 1 and 1 becomes 0.
						target.Trophies = Math.Max(target.Trophies - 2, 0);
						WasActivated = true;
						Discard = true;
						break;
					}

				case HystericalParalysis :
				// Only marks the card as activated. The effect lands in Upkeep, which sets
				// SkipMovementPhase for Fear or SkipTurn for HystericalParalysis on the target and
				// then discards the card.
				case Fear :
					{
						WasActivated = true;
						break;
					}

				case BadSenseOfDirection :
					{
						WasActivated = true;

						Discard = true;
						game.Log.Add(
							Owner,
							new PlayerMovementEvent(
								TargetPlayer,
								Location.TownSquare,
								PlayerMovementReason.EventCard
								)
							);

						// Costs Owner a heart, and at zero or fewer hearts the game kills that
						// player.
						Owner.Hearts -= 1;

						if ( Owner.Hearts <= 0 )
						{
							game.KillPlayer(Owner);
						}

						break;
					}

				case YourShoesUntied :
					{
						WasActivated = true;
						break;
					}

				case Claustrophobia :
					{
						WasActivated = true;
						TargetPlayer.IsClaustrophobic = true;
						// Reachable locations are recomputed only while the target still has
						// movement left, so a player who is mid-move sees the new limit at once.
						if ( TargetPlayer.MovementRemaining > 0 )
						{
							TargetPlayer.CalculateReachableLocations();
						}

						// A self-targeted card is discarded now. Otherwise Upkeep sets the flag
						// again and discards it then.
						if ( TargetPlayer == Owner )
						{
							Discard = true;
						}

						break;
					}

				case TheKeysAreStillInIt :
					{
						if ( player.CurrentPhase == Phase.RollForMovement ||
						     player.CurrentPhase == Phase.DrawEventCards && player.HasCombatPending == false )
						{
							game.EndMovementRoll(false);
							player.InsertPhase(Phase.Movement);
							// Inserts an extra Movement phase with a fixed 10 points of movement
							// and starts the move immediately.
							player.SetMovement(10);
							player.Move();

							WasActivated = true;
							Discard = true;
						}
						else
						{
							return EventCardResult.OutOfPhase;
						}

						break;
					}

				case HeyLookAShotgun :
					{
						// Three uses. Each call to GetCombatModifier spends one for +1, and the
						// card is discarded after the third.
						Counters = 3;
						break;
					}

				case MuchNeededRest :
					{
						if ( player.CurrentPhase == Phase.RollForMovement ||
						     player.CurrentPhase == Phase.DrawEventCards && player.HasCombatPending == false )
						{
							game.EndMovementRoll(true);
							// Heals 2, capped at the rule set's maximum: with a maximum of 5, 4
							// hearts become 5.
							player.Hearts = Math.Min(player.Hearts + 2, game.RuleSet.MaxLifeTokens);
							Discard = true;
						}
						else
						{
							return EventCardResult.OutOfPhase;
						}

						break;
					}

				case AdrenalineRush :
					{
						// In the movement roll it only marks activation, and GetMovementModifier
						// later doubles the roll. In combat WasActivated stays false, and the +2
						// comes from GetCombatModifier below.
						if ( player.CurrentPhase == Phase.RollForMovement )
						{
							WasActivated = true;
						}
						else if ( player.IsInCombat == false )
						{
							return EventCardResult.OutOfPhase;
						}
					}
					break;

				case AlternateFoodSource :
					{
						// Sets the shared flag for two Cleanup passes. Upkeep reasserts it and
						// HasBeenDiscarded clears it.
						Counters = 2;
						WasActivated = true;
						game.AlternateFoodSource = true;
						break;
					}
			}

			// Refreshes the target's dice modifiers after the effect. Calling GetCombatModifier or
			// GetMovementModifier here can itself use the card up, for example AdrenalineRush's
			// one-time bonus or a shotgun counter. A modifier that changes nothing is not added.
			if ( TargetPlayer.IsInCombat )
			{
				if ( TargetPlayer.IsResolvingCombat == false )
				{
					var combat = GetCombatModifier();

					if ( combat.Modifier != 0 )
					{
						TargetPlayer.Modifiers.Add(combat);
					}

					TargetPlayer.CalculateCombatModifier();
				}
			}
			else if ( TargetPlayer.CurrentPhase == Phase.RollForMovement )
			{
				var movement = GetMovementModifier();

				if ( movement.Modifier != 0 || movement.Multiplier != 1f )
				{
					TargetPlayer.Modifiers.Add(movement);
				}

				TargetPlayer.CalculateMovementModifier();
			}

			// master_of_arms is awarded once every weapon entry in game.EventCards has a positive
			// stat. This card's stat was raised above, so playing the last unused weapon completes
			// the set.
			if ( IsWeaponCard && player.IsSignedInGamer )
			{
				var getAchievement = true;
				foreach ( var key in game.EventCards.Keys )
				{
					var eventCard = game.EventCards[ key ];

					if ( eventCard.Attributes.ContainsKey("weapon") &&
					     XnaGame.Prefs.GetStat(eventCard.Key) <= 0 )
					{
						getAchievement = false;
						break;
					}
				}

				if ( getAchievement )
				{
					XnaGame.AwardAchievement("master_of_arms");
				}
			}

			// Owner and WasPlayed are set only on success, after every effect above has run.
			Owner = player;
			WasPlayed = true;

			// Activatable cards go to the front of the target's table and all others are appended.
			if ( Activatable )
			{
				TargetPlayer.CardsInPlay.Insert(0, this);
			}
			else
			{
				TargetPlayer.CardsInPlay.Add(this);
			}

			// The card is removed from the hand last, so it never sits in both the hand and a
			// table during the effects above.
			player.Hand.Remove(this);

			return EventCardResult.Played;
		}

		/// <summary>
		/// Only the owner, matched by Color, may activate a card, and only once it has been played,
		/// outside combat resolution, and only if the card is Activatable.
		/// </summary>
		public virtual bool IsActivatable(Player player, Player target)
		{
			if ( player.Color != Owner.Color || WasPlayed == false )
			{
				return false;
			}

			if ( player.IsResolvingCombat )
			{
				return false;
			}

			if ( Activatable == false )
			{
				return false;
			}

			switch ( Key )
			{
				case Grenade :
					{
						if ( Discard )
						{
							return false;
						}

						// A grenade is usable only when some interior cell on the player's current
						// tile holds a zombie.
						var tile = player.Token.Tile;

						for ( var c = 0; c < 3; ++c )
						{
							for ( var r = 0; r < 3; ++r )
							{
								var cell = tile.Cells[ c ][ r ];

								if ( cell.HasZombie && cell.IsInterior )
								{
									return true;
								}
							}
						}
					}
					return false;

				case MolotovCocktail :
					{
						// A Molotov cocktail needs the owner standing in an interior cell and must
						// not already be used or flagged for discard.
						if ( Owner.Token.Cell.IsInterior == false ||
						     Discard ||
						     WasActivated )
						{
							return false;
						}

						return true;
					}

				case FirstAidKit :
					{
						if ( Discard || WasActivated )
						{
							return false;
						}

						// A first aid kit is offered only when the owner is below the maximum
						// number of hearts.
						return Owner.Hearts < game.RuleSet.MaxLifeTokens;
					}
			}

			// Any other activatable key is usable while it is neither flagged for discard nor
			// already activated.
			return Discard == false && WasActivated == false;
		}

		/// <summary>
		/// Returns WasActivated, so true means an effect fired during this call. Cards not named in
		/// the switch only refresh dice modifiers.
		/// </summary>
		public virtual bool PlayFromTable(Player player, Player target)
		{
			if ( IsActivatable(player, target) == false )
			{
				return false;
			}

			ZombieToken zombie;

			switch ( Key )
			{
				case Grenade :
					{
						if ( Discard )
						{
							break;
						}

						var tile = player.Token.Tile;
						// Kills every zombie in an interior cell of the player's tile. Any kill
						// costs the thrower one heart, so 3 kills still cost 1 heart. The death
						// check runs after the card leaves play.
						var count = 0;

						for ( var c = 0; c < 3; ++c )
						{
							for ( var r = 0; r < 3; ++r )
							{
								var cell = tile.Cells[ c ][ r ];

								if ( cell.IsInterior )
								{
									zombie = cell.GetToken<ZombieToken>();
									if ( zombie != null )
									{
										++count;
										game.KillZombie(zombie.Owner, Owner, true);
									}
								}
							}
						}

						if ( count > 0 )
						{
							WasActivated = true;
							player.Hearts -= 1;

							// Awarded when a grenade goes off while an alternate food source is
							// active.
							if ( player.IsSignedInGamer && game.AlternateFoodSource )
							{
								XnaGame.AwardAchievement("zombie_interrupted");
							}

							RemoveFromPlay();

							if ( player.Hearts <= 0 )
							{
								game.KillPlayer(player);
							}
						}

						break;
					}

				case FirstAidKit :
					{
						if ( Discard == false && player.Hearts < game.RuleSet.MaxLifeTokens )
						{
							WasActivated = true;
							// One heart, one use, and then the kit leaves play.
							player.Hearts += 1;

							RemoveFromPlay();
						}
						break;
					}

				case Chainsaw :
					{
						// Gives +2 in GetCombatModifier while activated, even though it is flagged
						// for discard at once.
						WasActivated = true;
						Discard = true;
						break;
					}

				case MolotovCocktail :
					{
						if ( Owner.Token.Cell.IsInterior == false ||
						     WasActivated )
						{
							break;
						}

						// Remembers the tile where the fire started. GetCombatModifier gives +2
						// only while the owner stays inside that tile and otherwise removes the
						// card.
						InitialLocation = Owner.Token.Tile.Name;
						WasActivated = true;
						Discard = true;
						break;
					}

				case AllTheMarbles :
					{
						if ( Discard == false && WasActivated == false )
						{
							WasActivated = true;
							// Freezes zombie movement for two Cleanup passes. Upkeep reasserts the
							// flag and HasBeenDiscarded clears it.
							Counters = 2;
							game.NoZombiesMove = true;
						}
						break;
					}
			}

			// Same modifier refresh as in PlayFromHand, but applied to the activating player.
			if ( player.IsInCombat )
			{
				if ( player.IsResolvingCombat == false )
				{
					var combat = GetCombatModifier();

					if ( combat.Modifier != 0 )
					{
						player.Modifiers.Add(combat);
					}

					player.CalculateCombatModifier();
				}
			}
			else if ( player.CurrentPhase == Phase.RollForMovement )
			{
				var movement = GetMovementModifier();

				if ( movement.Modifier != 0 || movement.Multiplier != 1f )
				{
					player.Modifiers.Add(movement);
				}

				player.CalculateMovementModifier();
			}

			// RemoveFromPlay resets WasActivated, so a grenade or first aid kit that took effect
			// still returns false here.
			return WasActivated;
		}

		/// <summary>
		/// Runs delayed effects at the start of a turn. Fear and HystericalParalysis apply their
		/// skip flag to TargetPlayer once and then flag the card for discard. BadSenseOfDirection
		/// is simply discarded, and the two global cards reassert their game flags.
		/// </summary>
		public virtual void Upkeep()
		{
			IsNew = false;
			switch ( Key )
			{
				case Fear :
					{
						if ( WasActivated )
						{
							TargetPlayer.SkipMovementPhase = true;
							WasActivated = false;
							Discard = true;
						}
						break;
					}

				case HystericalParalysis :
					{
						if ( WasActivated )
						{
							TargetPlayer.SkipTurn = true;
							WasActivated = false;
							Discard = true;
						}
						break;
					}

				case Claustrophobia :
					{
						if ( WasActivated )
						{
							TargetPlayer.IsClaustrophobic = true;
							Discard = true;
						}
						break;
					}

				case BadSenseOfDirection :
					{
						WasActivated = false;
						Discard = true;
						break;
					}

				case AllTheMarbles :
					{
						if ( WasActivated )
						{
							game.NoZombiesMove = true;
						}
						break;
					}

				case AlternateFoodSource :
					{
						game.AlternateFoodSource = true;
						break;
					}
			}
		}

		/// <summary>
		/// Counts down per-turn cards with a prefix decrement: 2 becomes 1 and the card is kept,
		/// then 1 becomes 0 and it is removed. AllTheMarbles counts only after activation, while
		/// AlternateFoodSource counts every pass.
		/// </summary>
		public virtual void Cleanup()
		{
			switch ( Key )
			{
				case AllTheMarbles :
					{
						if ( WasActivated && --Counters <= 0 )
						{
							RemoveFromPlay();
						}
						break;
					}

				case AlternateFoodSource :
					{
						if ( --Counters <= 0 )
						{
							RemoveFromPlay();
						}

						break;
					}
			}
		}

		/// <summary>
		/// No per-frame behaviour by default; subclasses may override it.
		/// </summary>
		public virtual void Update(GameTime gameTime)
		{
		}

		/// <summary>
		/// Starts from a neutral modifier (+0, ×1). Several keys consume themselves: a shotgun
		/// spends a counter, AdrenalineRush gives +2 once and leaves play on the next call, and a
		/// Molotov cocktail outside its starting tile leaves play. A fire axe gives +1 with no
		/// limit while not discarded.
		/// </summary>
		public virtual DiceModifier GetCombatModifier()
		{
			var ret = new DiceModifier
			          {
				          Card = this, Multiplier = 1.0f
			          };

			switch ( Key )
			{
				case HeyLookAShotgun :
					{
						if ( Discard == false )
						{
							ret.Modifier = 1;

							if ( --Counters <= 0 )
							{
								Discard = true;
							}
						}
						break;
					}

				case Chainsaw :
					{
						if ( WasActivated )
						{
							ret.Modifier = 2;
						}
						break;
					}

				case MolotovCocktail :
					{
						if ( WasActivated )
						{
							if ( Owner.Token.Cell.IsInterior &&
							     Owner.Token.Tile.Name.CompareTo(InitialLocation) == 0 )
							{
								ret.Modifier = 2;
							}
							else
							{
								RemoveFromPlay();
							}
						}
						break;
					}

				case FireAxe :
					{
						if ( Discard == false )
						{
							ret.Modifier = 1;
						}

						break;
					}

				case AdrenalineRush :
					{
						if ( Discard == false )
						{
							ret.Modifier = 2;
							Discard = true;
						}
						else
						{
							RemoveFromPlay();
						}
						break;
					}
			}

			return ret;
		}

		public virtual DiceModifier GetMovementModifier()
		{
			var ret = new DiceModifier
			          {
				          Card = this, Multiplier = 1.0f
			          };

			// A card already flagged for discard gives no movement change at all.
			if ( Discard == false )
			{
				switch ( Key )
				{
					case YourShoesUntied :
						// Halves the roll once and then flags the card, so a later call returns
						// the neutral modifier.
						ret.Multiplier = .5f;
						Discard = true;
						break;

					case AdrenalineRush :
						ret.Multiplier = 2f;
						Discard = true;
						break;

					case Skateboard :
						if ( Discard == false )
						{
							// A flat +2 that is not used up, so a skateboard helps every movement
							// roll.
							ret.Modifier = 2;
						}

						break;
				}
			}

			return ret;
		}

		/// <summary>
		/// Callback for PickBuilding. It counts interior zombies and collects empty spawnable
		/// interior cells on the chosen tile. SlightMiscalculation places as many zombies as are
		/// already inside, limited by free cells: 2 zombies and 3 free cells place 2, while 4 and 3
		/// place 3. The other key fills every free cell.
		/// </summary>
		private void OnBuildingSelected(MapTile tile)
		{
			var zombies = 0;
			var locations = new List<Location>();

			for ( var c = 0; c < 3; ++c )
			{
				for ( var r = 0; r < 3; ++r )
				{
					var cell = tile.Cells[ c ][ r ];
					var isValid = cell.IsInterior && cell.IsSpawnable && cell.HasZombie == false;

					if ( cell.HasZombie && cell.IsInterior )
					{
						++zombies;
					}

					if ( isValid )
					{
						locations.Add(cell.Location);
					}
				}
			}

			switch ( Key )
			{
				case SlightMiscalculation :
					{
						Owner.PlaceZombies(Math.Min(zombies, locations.Count), locations);
						break;
					}

				case JustWhenYouThoughtItCouldntGetAnyWorse :
					{
						Owner.PlaceZombies(locations.Count, locations);
						break;
					}
			}
		}

		/// <summary>
		/// Takes the card off Owner's table and puts it in the deck's discard pile, then resets it.
		/// After this returns, Discard is false again.
		/// </summary>
		public void RemoveFromPlay()
		{
			Discard = true;
			Owner.CardsInPlay.Remove(this);
			game.EventDeck.Discard(this);
			HasBeenDiscarded();
		}

		/// <summary>
		/// Clears the shared game flag only if this card set it, then resets counters and flags so
		/// the card can be dealt and played again.
		/// </summary>
		public virtual void HasBeenDiscarded()
		{
			switch ( Key )
			{
				case AllTheMarbles :
					{
						if ( WasActivated )
						{
							game.NoZombiesMove = false;
						}
						break;
					}

				case AlternateFoodSource :
					{
						if ( WasPlayed )
						{
							game.AlternateFoodSource = false;
						}

						break;
					}
			}

			Counters = 0;
			Discard = false;
			WasActivated = false;
			WasPlayed = false;
		}

		public bool HasAttribute(string attribute)
		{
			return attributes.ContainsKey(attribute);
		}

		/// <summary>
		/// Like HasAttribute, but also returns the attribute's value; value is null when the
		/// attribute is absent.
		/// </summary>
		public bool HasAttribute(string attribute, out string value)
		{
			return attributes.TryGetValue(attribute, out value);
		}

		public override string ToString()
		{
			return Key;
		}
	}
}
