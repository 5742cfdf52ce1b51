using System;
using System.Collections.Generic;

namespace Belvefen.Zombies.Game
{
    class MapDeck
    {
        private List<MapTile> tiles;

        /// <summary>
        /// Gets the number of tiles still on the deck.
        /// </summary>
        public int Count
        {
            get { return tiles.Count; }
        }

        /// <summary>
        /// Creates a new empty MapDeck.
        /// </summary>
        public MapDeck()
        {
            tiles = new List<MapTile>();
        }

        /// <summary>
        /// Create a copy of this MapDeck and its contents.
        /// </summary>
        public MapDeck Clone()
        {
            // Copies the list only; the MapTile objects are shared with the original deck.
            return new MapDeck()
            {
                tiles = new List<MapTile>(this.tiles)
            };
        }



        /// <summary>
        /// Add a Tile to the bottom of the deck.
        /// </summary>
        public void AddTile(MapTile tile)
        {
            tiles.Enqueue(tile);
        }

        public MapTile this[int index]
        {
            get
            {
                return tiles[index];
            }
            set
            {
                tiles[index] = value;
            }
        }
        /// <summary>
        /// Add a TileData definition to the bottom of the deck.
        /// </summary>
        public void AddCard(TileData tile)
        {
            tiles.Enqueue(new MapTile(tile));
        }



        /// <summary>
        /// Insert a TileData definition randomly between two bounds within this deck.
        /// </summary>
        public void RandomInsert(TileData tile, int start, int end)
        {
            List<MapTile> newtiles = new List<MapTile>(this.tiles);

            // The resulting index must lie between 0 and Count, or Insert throws.
            int index = ZombiesGame.Random.Next(start, end);
            newtiles.Insert(index, new MapTile(tile));

            this.tiles = new List<MapTile>(newtiles);
        }


        /// <summary>
        /// Shuffle this deck, randomizing the order.
        /// </summary>
        public void Shuffle()
        {
            // The copy is needed because tiles is cleared and refilled from it. Each step moves a
            // random remaining tile, removing it so no tile is picked twice.
            List<MapTile> temp = new List<MapTile>(tiles);
            tiles.Clear();

            while (temp.Count > 0)
            {
                int pos = ZombiesGame.Random.Next(temp.Count);
                tiles.Enqueue(temp[pos]);
                temp.RemoveAt(pos);
            }
        }


        /// <summary>
        /// Take the top card off the deck.
        /// </summary>
        /// <returns>The top card or null if the deck is empty.</returns>
        public MapTile Draw()
        {
            // An empty deck yields null here instead of reaching Dequeue.
            if (tiles.Count == 0)
                return null;

            return tiles.Dequeue();
        }

        /// <summary>
        /// Get the top card without taking it off the deck.
        /// </summary>
        /// <returns>The top card or null if the deck is empty.</returns>
        public MapTile Peek()
        {
            // An empty deck yields null here instead of reaching Peek.
            if (tiles.Count == 0)
                return null;

            return tiles.Peek();
        }
    }
}
