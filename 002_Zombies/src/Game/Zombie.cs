/*
 * Holds the game-side state of one zombie: its token, its gender and origin, whether it was moved,
 * and whether it is in combat or dead. CalculateReachableLocations fills a reused list with the
 * cells it can step to this turn. Die records the killer and raises Died, so listeners see IsDead
 * and Killer already set. A second constructor rebuilds a zombie from save data on top of the
 * normal constructor.
 */
using System;
using System.Collections.Generic;

namespace Belvefen.Zombies.Game
{
	class Zombie
	{

		public ZombiesGame Game { get; protected set; }
		public ZombieToken Token { get; protected set; }
		public Gender Gender { get; protected set; }
		public bool WasMoved { get; set; }
    public virtual int CombatStrength { get { return 4; } }

    public virtual int Movement { get { return 1; } }

		public bool IsInCombat { get; protected set; }
                                          
		public bool IsDead { get; protected set; }
    public bool IsFriend { get { return false; } }

		public int Score { get; set; }
		public List<Location> ReachableLocations { get; protected set; }
		public bool Remove { get; set; }
		public Player Killer { get; set; }
		public ZombieOrigin Origin { get; protected set; }
		
		public event EventHandler Died;

		public Zombie(ZombiesGame game, Gender gender, ZombieOrigin origin)
		{
			Game = game;
			Token = new ZombieToken(this);
			Gender = gender;
			ReachableLocations = new List<Location>();
      this.Origin = origin;

		}

		/// <summary>
		/// Restored zombies always get ZombieOrigin.Unknown, because the save data supplies no
		/// origin.
		/// </summary>
		public Zombie( ZombiesGame game, ZombieSaveData data )
			: this( game, data.Gender, ZombieOrigin.Unknown )
    {
      this.Token.Facing = data.Facing;
      this.Token.Location = data.Location;
      this.IsDead = data.IsDead;
    }

		public void CalculateReachableLocations()
		{
			// The list is cleared first, so a zombie that was already moved ends up with an empty
			// list rather than stale cells.
			ReachableLocations.Clear();

			if (WasMoved)
			{
				return;
			}

			Game.Map.GetReachableCells(MovementRules.Zombie, Token.Location, this.Movement, ReachableLocations);

			// The search includes the start cell; removing it means staying put is never offered
			// as a move.
			ReachableLocations.Remove(Token.Location);
		}

		public void StartCombat(Player player)
		{
			IsInCombat = true;
		}

		public void EndCombat(Player player)
		{
      IsInCombat = false; 
		}
  
		public void Die(Player killer)
		{
      IsDead = true;
      Killer = killer;
			OnDied(EventArgs.Empty);
		}

		protected virtual void OnDied(EventArgs e)
		{
			// The handler is copied to a local first, so a subscriber that detaches between the
			// null check and the call cannot cause a null call.
			EventHandler handler = Died;
			if (handler != null)
			{
				handler(this, e);
			}
		}
	}
}
