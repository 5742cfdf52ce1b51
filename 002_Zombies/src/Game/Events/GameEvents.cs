/*
 * Immutable argument structs for message and event-card notifications. Each value is set once in
 * its constructor and read back through a getter only.
 */
using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Rendering;

namespace Belvefen.Zombies.Game.Events
{
    // -------------------------------------------------------------------------
    struct MessageEventArgs
    {
        /// <summary>
        /// A default-constructed MessageEventArgs has a null Text and an Importance of 0.
        /// </summary>
        private string _text;
        public string Text
        {
            get
            {
                return _text;
            }
        }

        private int _importance;
        public int Importance
        {
            get
            {
                return _importance;
            }
        }

        public MessageEventArgs( string text, int importance )
        {
            _text = text;
            _importance = importance;
        }
    }

    // -------------------------------------------------------------------------
    struct EventCardEventArgs
    {
        /// <summary>
        /// Holds the reference it is given, so the struct carries the same EventCard instance
        /// rather than a copy of it.
        /// </summary>
        private EventCard _eventCard;
        public EventCard EventCard
        {
            get
            {
                return _eventCard;
            }
        }

        public EventCardEventArgs( EventCard eventCard )
        {
            _eventCard = eventCard;
        }
    }
}
