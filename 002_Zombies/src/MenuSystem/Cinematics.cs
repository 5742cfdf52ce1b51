namespace Belvefen.Zombies.MenuSystem
{
	/// <summary>
	/// Contains a reference to every possible cinematic during the game
	/// </summary>
	internal enum Cinematics
	{
		/// <summary>
		/// No cinematic should play, player is in a menu
		/// </summary>
		None,

		/// <summary>
		/// Intro cinematic. Every new game begins with this.
		/// </summary>
		Intro,

		/// <summary>
		/// The end of the game if a team got to the helipad first
		/// </summary>
		HelipadWin,

		/// <summary>
		/// The end of the game when a certain number of zombies had been killed without any survivors dying
		/// </summary>
		ZombieKills,

		/// <summary>
		/// The end of the game if the zombies wiped out all of the survivors
		/// </summary>
		ZombieGenocide,

		/// <summary>
		/// Like the others, this value is its position in the list, so inserting members above it
		/// shifts its number.
		/// </summary>
		SurvivalDeath
	}
}
