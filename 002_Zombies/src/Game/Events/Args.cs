/*
 * Read-only value types that carry the player, phase or token an event concerns. Each constructor
 * stores its arguments, and each property returns the stored field.
 */
namespace Belvefen.Zombies.Game.Events
{
    struct PlayerEventArgs
    {
        private Player _player;
        public Player Player { get { return _player; } }

        public PlayerEventArgs(Player player) {
            _player = player;
        }
    }

    struct PhaseEventArgs
    {
        private Player _player;
        public Player Player { get { return _player; } }

        private Phase _phase;
        public Phase Phase { get { return _phase; } }

        /// <summary>
        /// This constructor assigns both fields, because a C# struct constructor must assign every
        /// field before it returns.
        /// </summary>
        public PhaseEventArgs(Player player, Phase phase) {
            _player = player;
            _phase = phase;
        }
    }

    struct TokenEventArgs
    {
        private Token _token;
        public Token Token { get { return _token; } }

        public TokenEventArgs(Token token) {
            _token = token;
        }
    }
}
