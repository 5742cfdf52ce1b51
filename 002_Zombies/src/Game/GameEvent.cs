/*
 * Record types for actions taken during a game, all derived from GameEvent, which carries an
 * owning player and an optional callback. Each subclass captures the data of one action in its
 * constructor, and its protected setters keep that data fixed for outside code. Several subclasses
 * hold no data at all, so their type alone says what happened. Dice results share a Value through
 * DiceRollEvent, and the roll kind is told apart by subclass. ZombieMovementView, for example,
 * builds a ZombieMovementEvent and hands it to the game log together with the current player.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Belvefen.Zombies.Framework;
using Microsoft.Xna.Framework;

namespace Belvefen.Zombies.Game
{
    // -------------------------------------------------------------------------
    abstract class GameEvent
    {
        /// <summary>
        /// No constructor in this hierarchy sets Owner, so it stays null until assigned from
        /// outside.
        /// </summary>
        public Player Owner { get; set; }
        public Action Callback { get; set; }

        public override string ToString()
        {
            // base.ToString() is object's default and returns the full type name, so the result
            // reads like "<owner> - Belvefen.Zombies.Game.EndTurnEvent". A null Owner formats as
            // an empty string, giving " - " followed by the type name.
            return string.Format( "{0} - {1}", Owner, base.ToString() );
        }
    }

    // -------------------------------------------------------------------------
    class PlacedTileEvent : GameEvent
    {
        public MapTile Tile { get; protected set; }

        public PlacedTileEvent( MapTile tile )
        {
            Tile = tile;
        }
    }

    // -------------------------------------------------------------------------
    class PlacePopulatedTileEvent : GameEvent
    {
        public Location Location { get; protected set; }
        public CardinalDirection Facing { get; protected set; }
        /// <summary>
        /// The three location lists share one form: each is a read-only view built in the
        /// constructor.
        /// </summary>
        public ReadOnlyCollection<Location> Zombies { get; protected set; }
        public ReadOnlyCollection<Location> Hearts { get; protected set; }
        public ReadOnlyCollection<Location> Bullets { get; protected set; }

        public PlacePopulatedTileEvent(
            Location tileLocation,
            CardinalDirection facing,
            IList<Location> zombies,
            IList<Location> hearts,
            IList<Location> bullets )
        {
            Location = tileLocation;
            Facing = facing;

            // ReadOnlyCollection wraps the caller's list without copying it, so later changes to
            // that list still show through. A null list throws ArgumentNullException.
            Zombies = new ReadOnlyCollection<Location>( zombies );
            Hearts = new ReadOnlyCollection<Location>( hearts );
            Bullets = new ReadOnlyCollection<Location>( bullets );
        }
    }

    // -------------------------------------------------------------------------
    class DrawEventCardsEvent : GameEvent
    {
        /// <summary>
        /// Stored as given, with no check; zero or a negative count is kept as is.
        /// </summary>
        public int CardsNeeded { get; protected set; }

        public DrawEventCardsEvent( int cardsNeeded )
        {
            CardsNeeded = cardsNeeded;
        }
    }

    // -------------------------------------------------------------------------
    class EndDrawCardEvent : GameEvent
    {
    }

    // -------------------------------------------------------------------------
    class DiscardTileEvent : GameEvent
    {
    }

    // -------------------------------------------------------------------------
    abstract class DiceRollEvent : GameEvent
    {
        /// <summary>
        /// The roll result is stored without a range check. Subclasses add only their type, which
        /// tells which roll the value belongs to.
        /// </summary>
        public int Value { get; protected set; }

        public DiceRollEvent( int value )
        {
            Value = value;
        }
    }

    // -------------------------------------------------------------------------
    class CombatRollEvent : DiceRollEvent
    {
        public CombatRollEvent( int value )
            : base( value )
        {
        }
    }

    // -------------------------------------------------------------------------
    class MovementRollEvent : DiceRollEvent
    {
        public MovementRollEvent( int value )
            : base( value )
        {
        }
    }

    // -------------------------------------------------------------------------
    class ZombieMovementRollEvent : DiceRollEvent
    {
        public ZombieMovementRollEvent( int value )
            : base( value )
        {
        }
    }

    // -------------------------------------------------------------------------
    class PlayerMovementEvent : GameEvent
    {
        public Player Player { get; protected set; }
        public Location Location { get; protected set; }
        /// <summary>
        /// Records why the player moved, alongside the destination.
        /// </summary>
        public PlayerMovementReason Reason { get; protected set; }

        public PlayerMovementEvent( Player player, Location location, PlayerMovementReason reason )
        {
            this.Player = player;
            this.Location = location;
            this.Reason = reason;
        }
    }

    // -------------------------------------------------------------------------
    class EndMovementEvent : GameEvent
    {
    }

    // -------------------------------------------------------------------------
    class ZombieMovementEvent : GameEvent
    {
        public Zombie Zombie { get; protected set; }
        public Location Location { get; protected set; }

        public ZombieMovementEvent( Zombie zombie, Location location )
        {
            Zombie = zombie;
            Location = location;
        }
    }

    // -------------------------------------------------------------------------
    class CombatResolvedEvent : GameEvent
    {
        int heartsUsed;
        int bulletsUsed;
        bool playerWin;

        public Player Player { get; protected set; }
        public Zombie Zombie { get; protected set; }

        public CombatResolvedEvent( Player player, Zombie zombie )
        {
            this.Player = player;
            this.Zombie = zombie;
            // These copy the player's state at the moment of construction: the win flag is true
            // when Hearts is above 0. Later changes to the player do not alter the copies.
            this.playerWin = player.Hearts > 0;
            this.heartsUsed = player.HeartsUsed;
            this.bulletsUsed = player.BulletsUsed;
        }
    }

    // -------------------------------------------------------------------------
    class RespawnEvent : GameEvent
    {
        /// <summary>
        /// Unlike the other events, this is a readonly public field, assigned only in the
        /// constructor.
        /// </summary>
        public readonly Player Player;

        public RespawnEvent( Player player )
        {
            this.Player = player;
        }
    }

    // -------------------------------------------------------------------------
    class EndTurnEvent : GameEvent
    {
    }

    // -------------------------------------------------------------------------
    class SpawnZombieEvent : GameEvent
    {
        public Location Location { get; protected set; }

        public SpawnZombieEvent( Location location )
        {
            this.Location = location;
        }
    }

    // -------------------------------------------------------------------------
    class MoveZombieEvent : GameEvent
    {
        public Zombie Zombie { get; protected set; }
        public Location Location { get; protected set; }

        public MoveZombieEvent( Zombie zombie, Location location )
        {
            this.Zombie = zombie;
            this.Location = location;
        }
    }

    // -------------------------------------------------------------------------
    class MessageEvent : GameEvent
    {
        /// <summary>
        /// Importance levels for MessageEvent. The constructor defaults to MEDIUM when no level is
        /// passed.
        /// </summary>
        public const int DEBUG = 0;
        public const int MEDIUM = 1;
        public const int CRITICAL = 2;

        public string Text { get; protected set; }
        public int Importance { get; protected set; }

        public MessageEvent( string text, int importance = MEDIUM )
        {
            this.Text = text;
            this.Importance = importance;
        }
    }

    // -------------------------------------------------------------------------
    class PlayedCardEvent : GameEvent
    {
        public EventCard Card { get; protected set; }
        public Player Player { get; protected set; }
        public Player Target { get; protected set; }
        /// <summary>
        /// Besides the playing player and the card, a target player and a target card are stored
        /// exactly as passed, null included.
        /// </summary>
        public EventCard TargetCard{ get; protected set; }

        public PlayedCardEvent( Player player, Player target, EventCard card, EventCard targetCard )
        {
            this.Card = card;
            this.Player = player;
            this.Target = target;
            this.TargetCard = targetCard;
        }
    }

    // -------------------------------------------------------------------------
    class ActivatedCardEvent : GameEvent
    {
        public EventCard Card { get; protected set; }
        public Player Player { get; protected set; }
        public Player Target { get; protected set; }

        /// <summary>
        /// Same shape as PlayedCardEvent but with no target card. Card, target and player are
        /// stored as passed.
        /// </summary>
        public ActivatedCardEvent( Player player, Player target, EventCard card )
        {
            this.Card = card;
            this.Target = target;
            this.Player = player;
        }
    }
}
