/*
 * Steps of zombie movement: rolling, selecting, moving one zombie, or automating.
 */
namespace Belvefen.Zombies.Views
{
	internal enum ZombieMovementState
	{
		None,
		RollingForZombieMovement,
		SelectingZombie,
		MovingZombie,
		Automating
	}
}
