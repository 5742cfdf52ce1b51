namespace Belvefen.Zombies.Game
{
    /// <summary>
    /// A change to a die roll granted by an event card.
    /// </summary>
    class DiceModifier
    {
        public EventCard Card { get; set; }
        public int Modifier { get; set; }
        public float Multiplier { get; set; }

        /// <summary>
        /// Reads through Card, so Card must be set first.
        /// </summary>
        public string Key { get { return Card.Key; } }
    }
}
