namespace Belvefen.Zombies.Views
{
	internal enum MovementViewState
	{
		RollingForMovement,
		RollingMovement = RollingForMovement,
		SelectingDestination,
		Moving,
		WaitingForMovement
	}
}
