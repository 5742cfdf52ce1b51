/*
 * Steps of the movement view, from rolling, to choosing a destination, to moving.
 */
namespace Belvefen.Zombies.Views
{
	internal enum MovementViewState
	{
		RollingForMovement,
		SelectingDestination,
		Moving,
		WaitingForMovement
	}
}
