namespace Belvefen.Zombies.Game
{
    /// <summary>
    /// One line of a player's final score tally.
    /// </summary>
    class ScoreModifier
    {
        /// <summary>
        /// ZombiesGame.ScoreReasons lists these in the order tallies are built.
        /// </summary>
        public enum ScoreReason { Kills, DistanceToHelipad, Death, Victory, Time }

        public ScoreReason Reason { get; set; }
        public int Value { get; set; }
    }
}
