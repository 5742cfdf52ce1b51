/*
 * Plain mutable holder grouping a save file name, game type, rule set and player data list, with
 * no logic of its own.
 */
using System.Collections.Generic;

// -----------------------------------------------------------------------------
namespace Belvefen.Zombies.Game
{
    // -------------------------------------------------------------------------
    class GameParams
    {
        public string SaveFile;
        public GameType GameType;
        public RuleSet RuleSet;
        public List<PlayerData> Players;
    }
}
