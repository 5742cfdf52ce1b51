using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies.Game
{
	/// <summary>
	/// Gender of a zombie
	/// </summary>
	public enum Gender { 
		/// <summary>
		/// Male
		/// </summary>
		Male,
		
		/// <summary>
		/// Female
		/// </summary>
		Female 
	}

	/// <summary>
	/// Location of a zombie when it was placed on the board. Used to determine the number of kill
	/// trophies a player wins.
	/// </summary>
	internal enum ZombieOrigin
	{ 
		/// <summary>
		/// The zombie was placed with an invalid origin
		/// </summary>
		Unknown,

		/// <summary>
		/// Zombie origin is a building entrance tile
		/// </summary>
		Tile,

		/// <summary>
		/// Zombies added by special event card
		/// </summary>
		EventCard
	};

	/// <summary>
	/// This struct holds no ZombieOrigin. A default instance reads as Male, facing North, with
	/// IsDead false.
	/// </summary>
	public struct ZombieSaveData
	{
		public Location Location;
		public Gender Gender;
		public bool IsDead;
		public CardinalDirection Facing;
	}
}
