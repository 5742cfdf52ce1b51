namespace Belvefen.Zombies.Game
{
	/// <summary>
	/// Cardinal swivel locations on the game board. Dice are four-sided with two pips per side.
	/// </summary>
	public enum CardinalDirection
	{
		/// <summary>
		/// The "1" pip of the four-sided pips swivel die
		/// </summary>
		North, 

		/// <summary>
		/// The "5" pip of the four-sided pips swivel die
		/// </summary>
		South, 

		/// <summary>
		/// The "3" pip of the four-sided pips swivel die
		/// </summary>
		East, 

		/// <summary>
		/// The "6" pip of the four-sided pips swivel die
		/// </summary>
		West
	}
}
