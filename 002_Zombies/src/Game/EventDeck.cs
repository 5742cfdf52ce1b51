/*
 * Holds a draw pile and a discard pile of event cards, using a List as a queue through the
 * extension methods below. Each card gets its image from cardAssets by asset name, so the textures
 * must be added there before AddCard, CreateCard or Discard(data) is called. When the draw pile
 * runs out, Draw moves the discards back into it and shuffles.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Game
{
    class EventDeck
    {
        ZombiesGame game;
        List<EventCard> cards;
		List<EventCard> discardPile;
        public Dictionary<string, Texture2D> cardAssets;

        public int Count { get { return this.cards.Count; } }
		public int DiscardCount { get { return this.discardPile.Count; } }

		public EventDeck(ZombiesGame game)
        {
            this.game = game;
            this.cards = new List<EventCard>();
			this.discardPile = new List<EventCard>();
            this.cardAssets = new Dictionary<string, Texture2D>();
        }

        public EventCard GetCard(int index)
        {
            return this.cards[index];
        }

		public EventCard GetDiscard(int index)
		{
			return this.discardPile[index];
		}

        /// <summary>
        /// Adds count separate cards that share one texture; an asset name missing from cardAssets
        /// throws KeyNotFoundException.
        /// </summary>
        public void AddCard(EventCardData data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                EventCard card = new EventCard(this.game, data);
                card.SmallImage = this.cardAssets[data.AssetName];
                card.DetailImage = card.SmallImage;
                this.cards.Enqueue(card);
            }
        }

		public EventCard CreateCard(EventCardData data)
		{
			EventCard card = new EventCard(this.game, data);
			card.SmallImage = this.cardAssets[data.AssetName];
			card.DetailImage = card.SmallImage;
			return card;
		}

        public void Shuffle()
        {
            // Takes a random remaining card at each step, so every order has an equal chance: 3
            // cards give picks from 3, then 2, then 1.
            List<EventCard> tempStorage = new List<EventCard>(this.cards);
            this.cards.Clear();

            while (tempStorage.Count > 0)
            {
                int randomIndex = ZombiesGame.Random.Next(tempStorage.Count);
                this.cards.Enqueue(tempStorage[randomIndex]);
                tempStorage.RemoveAt(randomIndex);
            }
        }

        public EventCard Draw()
        {
            // If the discard pile is also empty, the Dequeue below throws because index 0 doesn't
            // exist.
            if (this.cards.Count == 0)
            {
				foreach (EventCard card in this.discardPile)
					this.cards.Enqueue(card);
				this.discardPile.Clear();
				this.Shuffle();
            }
            return this.cards.Dequeue();
        }
		public void Discard(EventCard card)
		{
			this.discardPile.Add(card);
		}
		public void Discard(EventCardData data)
		{
			// Builds a fresh card from data instead of reusing an existing instance.
			EventCard card = new EventCard(this.game, data);
			card.SmallImage = this.cardAssets[data.AssetName];
			card.DetailImage = card.SmallImage;
			this.discardPile.Add(card);
		}
    }

    static class ExtensionMethods
    {
        /// <summary>
        /// Enqueue appends at the end and Dequeue takes index 0, so the first card added is the
        /// first drawn; RemoveAt(0) shifts every remaining element.
        /// </summary>
        public static void Enqueue<T>(this List<T> theList, T item)
        {
            theList.Add(item);
        }

        public static T Dequeue<T>(this List<T> theList)
        {
            T item = theList[0];
            theList.RemoveAt(0);
            return item;
        }

        public static T Peek<T>(this List<T> theList)
        {
            return theList[0];
        }
    }
}
