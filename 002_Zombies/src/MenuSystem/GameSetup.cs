/*
 * Runs the pre-game setup menu, loading rule sets and AI personalities once at construction. Each
 * initialize call rebuilds the rule-set and CPU popups from templates, restores or creates the
 * player list, then refreshes the screen. Actions arriving through handleAction edit Players,
 * CurrentPlayer and CurrentRuleSet, and each change is followed by UpdatePlayers or UpdateRuleSet
 * so the slots, add buttons and rule summary match the data. AssignColor and AddCpuPlayer pick the
 * first free color and the first unused personality. The "set loading" action packs the final
 * players and rule set into GameParams and writes them to preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FengShui;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Tutorial;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.MenuSystem
{
    class GameSetup : DefaultMenu
    {
        Texture2D imgPixel;

        /// <summary>
        /// Players in seat order; index i is shown in the menu item keyed player_i, and this same
        /// list object is handed to GameParams when the game starts.
        /// </summary>
        List<PlayerData> Players;
        /// <summary>
        /// One template per AI personality, in load order; rows in the CPU popup are named by their
        /// index into this list.
        /// </summary>
        List<PlayerData> AiPlayers;
        /// <summary>
        /// All loaded rule sets; outside trial mode initialize removes the first entry, so the
        /// names of the popup rows index the shortened list.
        /// </summary>
        List<RuleSet> RuleSets;

        RuleSet CurrentRuleSet;
        /// <summary>
        /// The player being edited, set by the edit_player and add_player actions and read by the
        /// per-player actions.
        /// </summary>
        PlayerData CurrentPlayer;
        /// <summary>
        /// Copy of the clicked player row shown inside the edit popup; UpdatePlayers refreshes it
        /// along with the seat slots.
        /// </summary>
        MenuItem CurrentPlayerItem;
        Dictionary<PlayerTokenColor, Texture2D> HumanIcons;

        /// <summary>
        /// Popup of color choices; AssignColor reads its children, so this must be set by
        /// initialize before any color is assigned.
        /// </summary>
        MenuItem editColor;
        MenuItem editOptions;

        public int NumberOfPlayers { get { return Players.Count; } }

        public GameSetup(ZombiesMenuSystem menu, ContentManager content)
            : base(menu, content)
        {
            this.imgPixel = menu.imgPixel;
            this.Players = new List<PlayerData>();

            // Each RuleSetData becomes a RuleSet, which localizes its name and builds its summary
            // lines once, here.
            List<RuleSetData> ruleSets = content.Load<List<RuleSetData>>("data/rulesets");
            RuleSets = new List<RuleSet>();

            for (int i = 0; i < ruleSets.Count; ++i)
            {
                RuleSets.Add(new RuleSet(ruleSets[i]));
            }

            List<AiPersonality> ai = parent.Content.Load<List<AiPersonality>>("data/ai_personalities");
            this.AiPlayers = new List<PlayerData>();
            // Each personality is wrapped in a PlayerData template; seated players are always made
            // from clones, never from the templates themselves.
            for (int i = 0; i < ai.Count; ++i)
            {
                PlayerData player = new PlayerData(ai[i]);
                AiPlayers.Add(player);
            }

            HumanIcons = this.parent.HumanIcons;

            Camera = CutsceneCamera.MenuCamera3;
        }

        /// <summary>
        /// Closes the first open popup, checking the rule list, then the CPU list, then the player
        /// editor, and reports the key as handled; only when none is open does the base menu handle
        /// it.
        /// </summary>
        public override bool HandleBackKey()
        {
            if (this.itemsKeyed["edit_rules"].visible)
            {
                this.itemsKeyed["edit_rules"].hide(0);
                return true;
            }

            if (this.itemsKeyed["cpu_list"].visible)
            {
                this.itemsKeyed["cpu_list"].hide(0);
                return true;
            }

            if (this.itemsKeyed["edit_player"].visible)
            {
                this.itemsKeyed["edit_player"].hide(0);
                return true;
            }

            return base.HandleBackKey();
        }

        public override void preload()
        {
        }

        public override void initialize()
        {
            base.initialize();

            editColor = this.itemsKeyed["edit_player"].children["edit_color"].children["popup"];
            editOptions = this.itemsKeyed["edit_player"].children["edit_options"].children["popup"];

            // Players is rebuilt on every initialize, either from preferences or from the defaults
            // below.
            this.Players.Clear();
            // RuleSets[1] is picked before the first entry is removed below, so outside trial mode
            // the default is the set that becomes RuleSets[0]; the saved preference is matched
            // against the localized Name.
            CurrentRuleSet = RuleSets[1];
            if (XnaGame.Prefs.RuleSet.Length > 0)
            {
                // Fall back to the default rule set if the saved rule set no longer exists.
                foreach (RuleSet ruleSet in RuleSets)
                {
                    if (ruleSet.Name == XnaGame.Prefs.RuleSet)
                    {
                        CurrentRuleSet = ruleSet;
                        break;
                    }
                }
            }

            // Trial mode always plays the first rule set and hides the change button; otherwise
            // that first set is dropped from the list, and the button shows only when at least two
            // sets remain.
            if (XnaGame.IsTrialMode())
            {
                CurrentRuleSet = RuleSets[0];
                itemsKeyed["change_ruleset"].visible = false;
            }
            else
            {
                RuleSets.RemoveAt(0);
                itemsKeyed["change_ruleset"].visible = (RuleSets.Count > 1);
            }

            // Setup rule set selection popup menu
            MenuItem rulePopup = itemsKeyed["edit_rules"].children["popup"].children["scrollbox"];
            // The template row is kept as the only child, then one clone per rule set is appended;
            // each clone is named by its RuleSets index, which select_ruleset parses back.
            MenuItem ruleTemplate = rulePopup.children["ruleset"];
            rulePopup.children.Clear();
            rulePopup.children.Add(ruleTemplate);
            rulePopup.prepare();
            for (int i = 0; i < RuleSets.Count; ++i)
            {
                MenuItem newChild = ruleTemplate.clone(this);
                newChild.name = "" + i;
                newChild.visible = true;
                newChild.children["name"].text = RuleSets[i].Name;
                newChild.children["description"].text = RuleSets[i].Description;
                newChild.prepare();

                // Each row is placed 20 below the content measured so far; calling prepare after
                // each add updates contentSizeHeight for the next row.
                newChild.y = rulePopup.contentSizeHeight + 20;
                rulePopup.children.Add(newChild);
                rulePopup.prepare();
            }

            // The CPU popup is built the same way with a spacing of 10, its rows named by
            // AiPlayers index for select_cpu and show cpu_list.
            MenuItem cpuPopup = itemsKeyed["cpu_list"].children["popup"].children["scrollbox"];
            MenuItem cpuTemplate = cpuPopup.children["cpu"];
            cpuPopup.children.Clear();
            cpuPopup.children.Add(cpuTemplate);
            cpuPopup.prepare();
            for (int i = 0; i < AiPlayers.Count; ++i)
            {
                PlayerData ai = AiPlayers[i];
                MenuItem newChild = cpuTemplate.clone(this);
                newChild.name = "" + i;
                newChild.visible = true;
                newChild.children["name"].text = ai.Name;
                newChild.children["description"].text = XnaGame.Text[ai.Personality.Description];
                newChild.prepare();
                newChild.y = cpuPopup.contentSizeHeight + 10;
                cpuPopup.children.Add(newChild);
                cpuPopup.prepare();
            }

            // Saved players are restored only outside trial mode, and at most
            // ZombiesGame.MaxPlayers entries are read even if more were saved.
            if (XnaGame.Prefs.Players.Count > 0 && !XnaGame.IsTrialMode())
            {
                // The counter rises for every human, signed in or not, so in a saved order of
                // human, CPU, human the second human is numbered 2.
                int personalityNameCount = 1;
                for (int i = 0; i < XnaGame.Prefs.Players.Count && i < ZombiesGame.MaxPlayers; ++i)
                {
                    PlayerData player = XnaGame.Prefs.Players[i];
                    if (player.Brain == Brain.Human)
                    {
                        // A signed-in player takes the current gamertag and gamer picture; if no
                        // gamer is signed in, it falls back to a numbered name and the color icon.
                        if (player.IsSignedInGamer && XnaGame.GetInstance().SignedInGamer != null)
                        {
                            player.Name = XnaGame.GetInstance().SignedInGamer.Gamertag;
                            player.Icon = XnaGame.GetInstance().GamerIcon;
                        }
                        else
                        {
                            player.Name = string.Format(XnaGame.Text["player_name"], personalityNameCount);
                            player.Icon = HumanIcons[player.PlayerTokenColor];
                        }
                        // Tutorial tips start off for a signed-in player who has completed every
                        // tip; select_tutorial clears that record when tips are turned back on.
                        if(player.IsSignedInGamer && XnaGame.Prefs.CompletedTips.Count >= TutorialTipData.NUM_TUTORIAL_TIPS)
                        {
                            player.TutorialTipsEnabled = false;
                        }
                        personalityNameCount++;
                    }
                    else
                    {
                        // A saved computer player stores its personality key as its name; the
                        // matching template takes the saved colors and is cloned, and if no key
                        // matches, the saved entry is kept as loaded.
                        foreach (PlayerData ai in AiPlayers)
                        {
                            if (ai.Personality.Key == player.Name)
                            {
                                ai.Color = player.Color;
                                ai.PlayerTokenColor = player.PlayerTokenColor;

                                player = ai.Clone();
                                player.Icon = HumanIcons[player.PlayerTokenColor];

                                player.CardTipsEnabled = true;
                                break;
                            }
                        }
                    }
                    Players.Add(player);
                }
            }
            else
            {
                // With no saved players to restore, setup starts with one local human flagged as
                // signed in and given the first free color, plus one CPU in trial mode or two
                // otherwise.
                PlayerData player = new PlayerData();
                player.Brain = Brain.Human;
                player.IsSignedInGamer = true;
                AssignColor(player);
                if (XnaGame.GetInstance().SignedInGamer != null)
                {
                    player.Name = XnaGame.GetInstance().SignedInGamer.Gamertag;
                    player.Icon = XnaGame.GetInstance().GamerIcon;
                }
                else
                {
                    player.Name = string.Format(XnaGame.Text["player_name"], (Players.Count + 1).ToString());
                    player.Icon = HumanIcons[player.PlayerTokenColor];
                }
                player.IsLocalPlayer = true;
                Players.Add(player);

                AddCpuPlayer();
                if (!XnaGame.IsTrialMode()) { AddCpuPlayer(); }
            }

            // UpdatePlayers draws the slots first; UpdateRuleSet then tops up CPUs to the rule
            // set's minimum, hides slots beyond its maximum and draws its summary.
            UpdatePlayers();
            UpdateRuleSet();
        }

        /// <summary>
        /// Slot i shows its placeholder when no player sits there and the player info otherwise;
        /// both add buttons are disabled once Players reaches the rule set's MaxPlayers.
        /// </summary>
        public void UpdatePlayers()
        {
            for (int i = 0; i < ZombiesGame.MaxPlayers; ++i)
            {
                MenuItem player = this.itemsKeyed[string.Format("player_{0}", i.ToString())];
                player.children["placeholder"].visible = (i >= Players.Count);
                player.children["player_info"].visible = (i < Players.Count);
                if (i < Players.Count)
                {
                    UpdatePlayer(player.children["player_info"], Players[i]);
                }
            }

            if (CurrentPlayerItem != null)
            {
                UpdatePlayer(CurrentPlayerItem, CurrentPlayer);
            }

            bool maxPlayers = (Players.Count >= CurrentRuleSet.MaxPlayers);
            SetButtonEnabled(itemsKeyed["add_human"], !maxPlayers);
            SetButtonEnabled(itemsKeyed["add_cpu"], !maxPlayers);
        }

        private void UpdatePlayer(MenuItem item, PlayerData data)
        {
            item.children["name"].text = data.Name;
            item.children["usericon"].image = data.Icon;
            item.children["usericon"].type = MenuItemType.TYPE_IMAGE;
            item.children["ui-usericonbox"].color = data.Color;
            
            item.children["token"].color = data.Color;
            // The token icon's frame is the integer value of the player's token color enum.
            item.children["icon_tokenman"].frame = (int)data.PlayerTokenColor;
            item.children["token"].animation = 1;

            item.prepare();
        }

        /// <summary>
        /// Resets every color choice to enabled with its cover rectangle hidden, so any color can
        /// be picked; the color action swaps colors if one is already taken.
        /// </summary>
        private void UpdateColor()
        {
            foreach (MenuItem colorItem in editColor.children["colors"].children)
            {
                Color color = colorItem.children["color"].color;
                bool colorEnabled = true;

                colorItem.enabled = colorEnabled;
                colorItem.children["fillrect"].visible = !colorEnabled;
            }
        }

        /// <summary>
        /// Gives the player the first color, in popup order, that no one in Players holds, and sets
        /// the matching token color from the item's name. The player should not be in Players yet,
        /// or its own color counts as taken. If every color is taken, the player's colors stay
        /// unchanged.
        /// </summary>
        private void AssignColor(PlayerData player)
        {
            foreach (MenuItem colorItem in editColor.children["colors"].children)
            {
                Color color = colorItem.children["color"].color;
                bool colorEnabled = true;

                foreach (PlayerData p in Players)
                {
                    if (p.Color == color)
                    {
                        colorEnabled = false;
                        break;
                    }
                }

                if (colorEnabled)
                {
                    player.Color = color;
                    // Maps the item name to a token color; a name outside these six leaves
                    // PlayerTokenColor as it was, although Color has already been set.
                    switch (colorItem.name)
                    {
                        case "green":
                            player.PlayerTokenColor = PlayerTokenColor.Green;
                            break;
                        case "blue":
                            player.PlayerTokenColor = PlayerTokenColor.Blue;
                            break;
                        case "yellow":
                            player.PlayerTokenColor = PlayerTokenColor.Yellow;
                            break;
                        case "red":
                            player.PlayerTokenColor = PlayerTokenColor.Red;
                            break;
                        case "black":
                            player.PlayerTokenColor = PlayerTokenColor.Black;
                            break;
                        case "orange":
                            player.PlayerTokenColor = PlayerTokenColor.Orange;
                            break;
                    }
                    colorItem.enabled = colorEnabled;
                    colorItem.children["fillrect"].visible = !colorEnabled;

                    break;
                }
            }
        }

        /// <summary>
        /// Fills each toggle's value text by formatting its localized template with on or off for
        /// CurrentPlayer; buttons missing from itemsKeyed are skipped.
        /// </summary>
        private void UpdateSettings()
        {
            MenuItem item;
            if (itemsKeyed.TryGetValue("btn_tutorial", out item))
            {
                String status = CurrentPlayer.TutorialTipsEnabled ? XnaGame.Text["value_on"] : XnaGame.Text["value_off"];
                item.children["value"].text = string.Format(XnaGame.Text[item.children["value"].text_key], status);
                item.prepare();
            }

            if (itemsKeyed.TryGetValue("btn_cardtips", out item))
            {
                String status = CurrentPlayer.CardTipsEnabled ? XnaGame.Text["value_on"] : XnaGame.Text["value_off"];
                item.children["value"].text = string.Format(XnaGame.Text[item.children["value"].text_key], status);
                item.prepare();
            }
        }

        /// <summary>
        /// Seats a clone of the first AI whose personality object no current player shares, giving
        /// it the first free color; if every personality is in use, nothing is added.
        /// </summary>
        private void AddCpuPlayer()
        {
            foreach (PlayerData ai in AiPlayers)
            {
                bool personalityUsed = false;
                foreach (PlayerData player in Players)
                {
                    if (player.Personality == ai.Personality)
                    {
                        personalityUsed = true;
                        break;
                    }
                }

                if (!personalityUsed)
                {
                    PlayerData cpuPlayer = ai.Clone();
                    AssignColor(cpuPlayer);
                    cpuPlayer.Icon = HumanIcons[cpuPlayer.PlayerTokenColor];
                    Players.Add(cpuPlayer);
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike AddCpuPlayer, this checks only computer players and compares personalities by
        /// key.
        /// </summary>
        private bool IsCpuUsed(AiPersonality ai)
        {
            foreach (PlayerData player in Players)
            {
                if (player.Brain == Brain.Computer && ai.Key == player.Personality.Key)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Renumbers humans who are not signed in by their position among all humans: signed-in,
        /// CPU, human, human gives player 2 and player 3, so names stay consecutive after deletions
        /// or type changes.
        /// </summary>
        private void UpdatePlayerNames()
        {
            int humanPlayers = 0;
            foreach (PlayerData player in Players)
            {
                if (player.Brain == Brain.Human)
                {
                    ++humanPlayers;

                    if(!player.IsSignedInGamer)
                        player.Name = string.Format(XnaGame.Text["player_name"], humanPlayers.ToString());
                }
            }
        }

        private void UpdateRuleSet()
        {
            // Seats CPU players until the new rule set's minimum is met; players above its maximum
            // stay until set loading trims them.
            while (Players.Count < CurrentRuleSet.MinPlayers)
            {
                AddCpuPlayer();
            }

            UpdatePlayers();

            // Slots beyond the rule set's MaxPlayers are hidden, not removed.
            for (int i = 0; i < ZombiesGame.MaxPlayers; ++i)
            {
                MenuItem player = this.itemsKeyed[string.Format("player_{0}", i.ToString())];
                player.visible = (i < CurrentRuleSet.MaxPlayers);
            }

            MenuItem currentRuleSet = itemsKeyed["current_ruleset"];
            currentRuleSet.children["name"].text = CurrentRuleSet.Name;

            // The column template is kept and cloned once per group of summary lines, each clone
            // placed right of the last with a gap of 2.
            MenuItem setRuleDescription = currentRuleSet.children["description"];
            MenuItem column = setRuleDescription.children["column"];
            setRuleDescription.children.Clear();
            setRuleDescription.children.Add(column);
            setRuleDescription.prepare();

            int max = CurrentRuleSet.Parameters.Count;
            int count = 0;
            while (count < max)
            {

                MenuItem newChild = column.clone(this);
                newChild.name = "" + count;
                newChild.visible = true;
                for (int i = 0; i < column.children.Count; ++i)
                {
                    int index = count + i;
                    if(index < max)
                    {
                        newChild.children[i].text = CurrentRuleSet.Parameters[index];
                    }
                }
                newChild.prepare();

                newChild.x = setRuleDescription.contentSizeWidth + 2;
                setRuleDescription.children.Add(newChild);
                setRuleDescription.prepare();

                count += column.children.Count;
            }
            currentRuleSet.prepare();

            bool maxPlayers = (Players.Count >= CurrentRuleSet.MaxPlayers);
            SetButtonEnabled(itemsKeyed["add_human"], !maxPlayers);
            SetButtonEnabled(itemsKeyed["add_cpu"], !maxPlayers);
        }

        public override bool handleAction(MenuItem item, string action)
        {
            switch (action)
            {
                case "edit_player":
                {
                    // The clicked row's parent is named player_N, and N is the seat index into
                    // Players.
                    int index = int.Parse(item.parent.name.Substring("player_".Length));
                    CurrentPlayer = Players[index];
                    MenuItem menuBtnDelete = this.itemsKeyed["btn_delete"];
                    // Deleting is blocked for a signed-in player, in trial mode, or when removing
                    // a player would drop below the rule set's minimum.
                    if(CurrentPlayer.IsSignedInGamer || NumberOfPlayers <= CurrentRuleSet.MinPlayers || XnaGame.IsTrialMode())
                    {
                        SetButtonEnabled(menuBtnDelete, false);
                    }
                    else
                    {
                        SetButtonEnabled(menuBtnDelete, true);
                    }

                    this.SetButtonEnabled(itemsKeyed["btn_type"], !CurrentPlayer.IsSignedInGamer);
                    this.SetButtonEnabled(itemsKeyed["btn_tips"], CurrentPlayer.Brain == Brain.Human);

                    UpdateColor();
                    UpdateSettings();

                    // A disabled copy of the row, without its edit button, is placed at the row's
                    // position and inserted into the edit popup at child index 1, replacing any
                    // earlier copy with the same name.
                    MenuItem newChild = item.clone(this);
                    newChild.enabled = false;
                    newChild.removeChild("player_edit");
                    newChild.x = item.getX();
                    newChild.y = item.getY();
                    newChild.trans_out = TransitionStyle.TRANSITION_SLIDE_RIGHT;
                    newChild.trans_out_delay = 500;
                    newChild.trans_out_duration = 400;

                    CurrentPlayerItem = newChild;

                    itemsKeyed["edit_player"].removeChild(newChild.name);
                    itemsKeyed["edit_player"].insertChild(1, newChild);

                    this.show("edit_player");
                    return true;
                }

                case "hide_color":
                    this.show("edit_options");
                    this.hide("edit_color");
                    return true;

                // Adds a local human named after the count of humans so far, so two existing
                // humans give player 3; nothing happens once MaxPlayers is reached.
                case "add_player":
                {
                    if (Players.Count < CurrentRuleSet.MaxPlayers)
                    {
                        CurrentPlayer = new PlayerData();
                        CurrentPlayer.IsSignedInGamer = false;
                        CurrentPlayer.CardTipsEnabled = true;
                        CurrentPlayer.TutorialTipsEnabled = true;
                        int humanPlayers = 0;
                        foreach (PlayerData player in Players)
                        {
                            if (player.Brain == Brain.Human) { ++humanPlayers; }
                        }
                        CurrentPlayer.Name = string.Format(XnaGame.Text["player_name"], (humanPlayers + 1).ToString());
                        AssignColor(CurrentPlayer);
                        CurrentPlayer.Icon = HumanIcons[CurrentPlayer.PlayerTokenColor];

                        Players.Add(CurrentPlayer);
                        UpdatePlayers();
                    }

                    return true;
                }

                case "show cpu_list":
                {
                    // At capacity, unless the player editor is shown, the action is consumed here
                    // without reaching base.handleAction.
                    if (Players.Count >= CurrentRuleSet.MaxPlayers && !itemsKeyed["edit_player"].IsShown()) { return true; }

                    MenuItem list = itemsKeyed["cpu_list"].children["popup"].children["scrollbox"];

                    // AIs already seated by a computer player are drawn at half tint with their
                    // select button hidden; rows are named by AiPlayers index.
                    foreach (MenuItem child in list.children)
                    {
                        if(child.visible)
                        {
                            int index = int.Parse(child.name);
                            Color c = Color.White;
                            bool enabled = !IsCpuUsed(AiPlayers[index].Personality);
                            if(!enabled) { c *= 0.5f; }
                            child.children["name"].color = c;
                            child.children["description"].color = c;
                            child.children["usericon"].color = c;
                            child.children["btn-select"].visible = enabled;
                        }
                    }

                    break;
                }

                case "delete":
                {
                    // Deletes only while above the rule set's minimum, removing the edit popup's
                    // row copy and renumbering the remaining humans.
                    if (CurrentPlayer != null && Players.Count > CurrentRuleSet.MinPlayers)
                    {
                        this.itemsKeyed["edit_player"].removeChild("player_info");
                        Players.Remove(CurrentPlayer);
                        UpdatePlayerNames();
                        UpdatePlayers();
                    }
                    return true;
                }

                case "select_human":
                {
                    // Switching to human keeps the color, replaces the icon with the color icon
                    // and renumbers names to include this human.
                    CurrentPlayer.Brain = Brain.Human;
                    UpdatePlayerNames();
                    CurrentPlayer.Icon = HumanIcons[CurrentPlayer.PlayerTokenColor];
                    SetButtonEnabled(itemsKeyed["btn_tips"], CurrentPlayer.Brain == Brain.Human);
                    UpdatePlayers();
                    return true;
                }

                case "select_cpu":
                {
                    // The row's parent is named by AiPlayers index, and the template is cloned so
                    // it is left unchanged.
                    int index = int.Parse(item.parent.name);
                    PlayerData ai = AiPlayers[index].Clone();

                    // While a player is being edited, that player becomes the chosen AI in place,
                    // keeping its seat and color; otherwise the clone joins as a new seat with the
                    // first free color.
                    if (CurrentPlayer != null && this.itemsKeyed["edit_player"].IsShown())
                    {
                        
                        CurrentPlayer.Brain = Brain.Computer;
                        CurrentPlayer.Name = ai.Name;
                        CurrentPlayer.Personality = ai.Personality;
                        
                        UpdatePlayerNames();
                        SetButtonEnabled(itemsKeyed["btn_tips"], CurrentPlayer.Brain == Brain.Human);
                        this.hide("edit_type");
                        this.show("edit_options");
                    }
                    else
                    {
                        if (!Players.Contains(ai))
                        {
                            AssignColor(ai);
                            ai.Icon = HumanIcons[ai.PlayerTokenColor];
                            Players.Add(ai);
                        }
                    }
                    UpdatePlayers();
                    this.hide("cpu_list");
                    return true;
                }

                case "select_ruleset":
                {
                    // The row's parent name indexes RuleSets as trimmed by initialize.
                    int index = int.Parse(item.parent.name);
                    CurrentRuleSet = RuleSets[index];

                    UpdateRuleSet();

                    this.hide("edit_rules");

                    return true;
                }

                case "select_tutorial":
                {
                    // Turning tips back on for a signed-in player clears the completed-tips
                    // record, so initialize no longer switches them off.
                    CurrentPlayer.TutorialTipsEnabled = !CurrentPlayer.TutorialTipsEnabled;
                    if(CurrentPlayer.IsSignedInGamer && CurrentPlayer.TutorialTipsEnabled)
                    {
                        XnaGame.Prefs.CompletedTips.Clear();
                    }
                    UpdateSettings();
                    return true;
                }

                case "select_cardtips":
                {
                    CurrentPlayer.CardTipsEnabled = !CurrentPlayer.CardTipsEnabled;
                    UpdateSettings();
                    return true;
                }

                case "color":
                {
                    // The chosen color comes from the item's color child, and the token color from
                    // the item's name.
                    Color color = item.children["color"].color;

                    PlayerData trade = null;
                    // If another player holds the chosen color, the two players swap colors and
                    // token colors instead of sharing one.
                    foreach (PlayerData player in Players)
                    {
                        if (player.Color == color && !player.Equals(CurrentPlayer))
                        {
                            trade = player;
                            break;
                        }
                    }
                    
                    if(trade != null)
                    {
                        trade.Color = CurrentPlayer.Color;
                        trade.PlayerTokenColor = CurrentPlayer.PlayerTokenColor;
                        // Icons follow the token color, except for a signed-in player while a
                        // gamer is signed in, who keeps the gamer picture.
                        if(!trade.IsSignedInGamer || XnaGame.GetInstance().SignedInGamer == null)
                            trade.Icon = HumanIcons[trade.PlayerTokenColor];
                    }

                        CurrentPlayer.Color = color;
                    switch (item.name)
                    {
                        case "green":
                            CurrentPlayer.PlayerTokenColor = PlayerTokenColor.Green;
                            break;
                        case "blue":
                            CurrentPlayer.PlayerTokenColor = PlayerTokenColor.Blue;
                            break;
                        case "yellow":
                            CurrentPlayer.PlayerTokenColor = PlayerTokenColor.Yellow;
                            break;
                        case "red":
                            CurrentPlayer.PlayerTokenColor = PlayerTokenColor.Red;
                            break;
                        case "black":
                            CurrentPlayer.PlayerTokenColor = PlayerTokenColor.Black;
                            break;
                        case "orange":
                            CurrentPlayer.PlayerTokenColor = PlayerTokenColor.Orange;
                        break;
                    }
                    if(!CurrentPlayer.IsSignedInGamer || XnaGame.GetInstance().SignedInGamer == null)
                    {
                            CurrentPlayer.Icon = HumanIcons[CurrentPlayer.PlayerTokenColor];
                        }

                    UpdateColor();
                    UpdatePlayers();

                    // The row copy in the edit popup is also updated directly.
                    MenuItem btnEditPlayer = this.itemsKeyed["edit_player"].children["player_info"];
                    btnEditPlayer.children["ui-usericonbox"].color = CurrentPlayer.Color;
                    btnEditPlayer.children["token"].color = CurrentPlayer.Color;
                    btnEditPlayer.children["usericon"].image = CurrentPlayer.Icon;

                    return true;
                }

                case "set loading":
                {
                    // Drops players from the end until the rule set's maximum is met, since
                    // switching rule sets does not trim them.
                    while (Players.Count > CurrentRuleSet.MaxPlayers)
                    {
                        Players.RemoveAt(Players.Count - 1);
                    }

                    GameParams param = new GameParams();
                    // A single player starts survival horror; two or more start pass-and-play.
                    if (Players.Count == 1)
                    {
                        param.GameType = GameType.SurvivalHorror;
                    }
                    else
                    {
                        param.GameType = GameType.PassAndPlay;
                    }
                    param.RuleSet = CurrentRuleSet;
                    param.Players = Players;
                    // The player list is always saved to preferences, but the rule set choice is
                    // saved only outside trial mode, where the first set is forced anyway.
                    XnaGame.Prefs.UpdatePlayersList(Players);
                    if (!XnaGame.IsTrialMode()) 
                    {
                        XnaGame.Prefs.RuleSet = CurrentRuleSet.Name;
                        XnaGame.Prefs.Save(); 
                    }
                    parent.GameParams = param;
                    break;
                }
            }

            // Actions that break out of the switch, and any not listed, go on to the base menu.
            return base.handleAction(item, action);
        }
    }
}
