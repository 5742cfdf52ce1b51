namespace Belvefen.Zombies.Game
{
	/// <summary>
	/// Player intelligence
	/// </summary>
	public enum Brain
	{
		/// <summary>
		/// A human player
		/// </summary>
		Human,

		/// <summary>
		/// A computer player
		/// </summary>
		Computer
	}
}
