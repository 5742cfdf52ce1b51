/*
 * Base for anything placed on a map. Setting Location moves the token from the old cell's token
 * list to the new one, caches the new cell, then raises LocationChanged with the previous
 * location.
 */
using System.Collections.Generic;

namespace Belvefen.Zombies.Game
{
    abstract class Token
    {
        private Location _location;

        public Map Map { get; protected set; }
        public Cell Cell { get; protected set; }
        public MapTile Tile { get { return Cell.Tile; } }
        public Location Location {
            get { return _location; }
            set {
                Cell oldCell = Map.GetCell(_location);
                // Removal is skipped when the old location resolves to no cell.
                if (oldCell != null) oldCell.Tokens.Remove(this);
                Cell = Map.GetCell(value);
                // The new location must resolve to a cell, or this throws.
                Cell.Tokens.Add(this);
                Location oldLocation = _location;
                _location = value;
                // This is raised last, so handlers already see the new Location and Cell.
                OnLocationChanged(oldLocation);
            }
        }
        public CardinalDirection Facing { get; set; }

        public event LocationChangedEventHandler LocationChanged;

        public Token(Map map) { Map = map; }

        protected virtual void OnLocationChanged(Location previousLocation) {
            LocationChangedEventHandler handler = LocationChanged;
            if (handler != null) handler(this, previousLocation);
        }
    }
}
