namespace Belvefen.Zombies.Framework
{
	/// <summary>
	/// All possible states a screen can be in
	/// </summary>
    public enum ScreenState
    {
		/// <summary>
		/// The screen is not active. Will be the state after a screen has been removed.
		/// </summary>
        None,
		/// <summary>
		/// Playing the loading animation or otherwise occupying the screen while Game is updating
		/// </summary>
        Loading,
		/// <summary>
		/// Visible on the physical screen and can be interacted with (any single screen only)
		/// </summary>
		Active
    }
}
