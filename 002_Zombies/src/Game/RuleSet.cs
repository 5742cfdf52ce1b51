/*
 * Builds the setup screen's view of one rule set from loaded RuleSetData. It reads numeric and
 * flag parameters by key and localizes the name and description through XnaGame.Text. It also
 * prepares Parameters, a list of localized summary lines that GameSetup lays out in columns. The
 * setters are protected, so outside subclasses the values are fixed once constructed.
 */
using System.Collections.Generic;

namespace Belvefen.Zombies.Game
{
    class RuleSet
    {
        public string Key { get; protected set; }

        public string Name { get; protected set; }
        public string Description { get; protected set; }

        public int StartingHeartTokens { get; protected set; }
        public int StartingBulletTokens { get; protected set; }
        public int MaxLifeTokens { get; protected set; }
        public int MaxHandSize { get; protected set; }
        public int TrophyWinCount { get; protected set; }
        public bool EarlyHelipad { get; protected set; }
        public bool PacifistZombies { get; protected set; }
        public bool EasyAccessWeapons { get; protected set; }
        public bool UnlimitedCardPlays { get; protected set; }
        public int MinPlayers { get; protected set; }
        public int MaxPlayers { get; protected set; }
        public bool AutoGenerateMap { get; protected set; }

        public List<string> Parameters { get; protected set; }

        public string TileDeck { get; protected set; }
        public string EventDeck { get; protected set; }

        public RuleSet(RuleSetData data)
        {
            Key = data.Key;
            // Name and Description hold localized text, not keys; GameSetup saves Name to
            // preferences and matches it later.
            Name = XnaGame.Text[data.Name];
            Description = XnaGame.Text[data.Description];
            StartingHeartTokens = data.GetParameterAsInt("StartingHeartTokens");
            StartingBulletTokens = data.GetParameterAsInt("StartingBulletTokens");
            MaxLifeTokens = data.GetParameterAsInt("MaxLifeTokens");
            MaxHandSize = data.GetParameterAsInt("MaxHandSize");
            TrophyWinCount = data.GetParameterAsInt("TrophyWinCount");
            // Flags are stored as integers and only exactly 1 counts as true, so 0, 2 or -1 all
            // mean off.
            EarlyHelipad = (data.GetParameterAsInt("EarlyHelipad") == 1);
            AutoGenerateMap = (data.GetParameterAsInt("AutoGenerateMap") == 1);
            MinPlayers = data.GetParameterAsInt("MinPlayers");
            MaxPlayers = data.GetParameterAsInt("MaxPlayers");
            TileDeck = data.GetParameter("TileDeck");
            EventDeck = data.GetParameter("EventDeck");
            PacifistZombies = (data.GetParameterAsInt("PacifistZombies") == 1);
            EasyAccessWeapons = (data.GetParameterAsInt("EasyAccessWeapons") == 1);
            UnlimitedCardPlays = (data.GetParameterAsInt("UnlimitedCardPlays") == 1);

            Parameters = new List<string>();
            Parameters.Add(string.Format(XnaGame.Text["ruleset_starting_hearts"], StartingHeartTokens));
            Parameters.Add(string.Format(XnaGame.Text["ruleset_starting_bullets"], StartingBulletTokens));
            Parameters.Add(string.Format(XnaGame.Text["ruleset_max_life"], MaxLifeTokens));
            Parameters.Add(string.Format(XnaGame.Text["ruleset_max_hand"], MaxHandSize));
            Parameters.Add(string.Format(XnaGame.Text["ruleset_zombie_kill_win"], TrophyWinCount));
            if(EarlyHelipad) { Parameters.Add(XnaGame.Text["ruleset_early_helipad"]); }
            if(AutoGenerateMap) { Parameters.Add(XnaGame.Text["ruleset_autogen_map"]); }
            // With MinPlayers 2 and MaxPlayers 4, the players line is formatted with 2 and 4;
            // MaxPlayers of 1 or less shows the solo-play line instead, whatever MinPlayers is.
            if(MaxPlayers > 1)
            {
                Parameters.Add(string.Format(XnaGame.Text["ruleset_num_players"], MinPlayers, MaxPlayers));
            }
            else
            {
                Parameters.Add(XnaGame.Text["ruleset_solo_play"]);
            }
        }
    }
}
