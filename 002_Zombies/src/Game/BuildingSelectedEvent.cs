/*
 * Delegate for handlers that receive one MapTile and return nothing.
 */
namespace Belvefen.Zombies.Game
{
	internal delegate void BuildingSelectedEvent(MapTile tile);
}
