/*
 * Holds the player and condition passed with a game over, except that trial mode replaces the
 * condition with TrialEnded.
 */
namespace Belvefen.Zombies.Game.Events
{
    struct GameOverEventArgs
    {
        private Player _player;
        private GameOverCondition _gameOverCondition;

        public Player Player
        {
            get { return _player; }
        }

        public GameOverCondition GameOverCondition
        {
            get { return _gameOverCondition; }
        }

        public GameOverEventArgs(Player player, GameOverCondition gameOverCondition)
        {
            _player = player;
            // In trial mode the condition passed in is ignored, so handlers always see TrialEnded.
            if (XnaGame.IsTrialMode()) 
            {
                _gameOverCondition = GameOverCondition.TrialEnded; 
            }
            else 
            {
                _gameOverCondition = gameOverCondition;
            }
        }
    }
}
