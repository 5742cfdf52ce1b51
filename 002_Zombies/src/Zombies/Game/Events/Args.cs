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
}
