using Microsoft.Xna.Framework;

namespace Belvefen.Zombies.Framework
{
    /// <summary>
    /// Container object for the players' input: one <see cref="InputState"/> per <see cref="PlayerIndex"/>.
    /// Player one is read through <see cref="WindowsInputState"/>, which turns the mouse into touches.
    /// </summary>
    public class Input
    {
        /// <summary>
        /// One slot per PlayerIndex value. Slots stay null until Initialize runs, so the indexer
        /// and Update need it called first.
        /// </summary>
        private InputState[] states = new InputState[4];

        public InputState this[PlayerIndex playerIndex]
        {
            get { return states[(int)playerIndex]; }
        }

        public void Initialize()
        {
            states[0] = new WindowsInputState(PlayerIndex.One);
            for (int i = 1; i < states.Length; i++)
            {
                states[i] = new InputState((PlayerIndex)i);
            }
        }

        public void Update(GameTime gameTime)
        {
            foreach (InputState state in states)
            {
                state.Update(gameTime);
            }
        }
    }
}
