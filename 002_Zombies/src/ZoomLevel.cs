/*
 * Named camera zoom levels, plus a mode that chooses default or cell-selection zooming.
 */
namespace Belvefen.Zombies
{
	internal enum ZoomLevel
	{
		None,
		TopDown,
		Medium,
		CloseUp,
		PopulateTile,
		CellSelectionClose,
		CellSelectionMedium,
		CellSelectionFar,
		TileSideView
	}

	internal enum ZoomMode
	{
		Default,
		CellSelection
	}
}
