/*
 * Names three menu camera choices for cutscenes.
 */
namespace Belvefen.Zombies.MenuSystem
{
	internal enum CutsceneCamera
	{
		MenuCamera1,
		MenuCamera2,
		MenuCamera3
	}
}
