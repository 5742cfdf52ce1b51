using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;

using Belvefen.Zombies.Framework;
using Belvefen.Zombies.Game;

using FengShui;

namespace Belvefen.Zombies.MenuSystem
{
    /// <summary>
    /// Base for the game's menus. It dims the cutscene behind, picks the camera, fills elements per
    /// menu name, and handles back, touch and settings actions.
    /// </summary>
    class DefaultMenu : Menu
    {
        public bool FilmGrain { get; set; }
        public bool ManualFilmGrain { get; set; }
        public bool FadeScreen { get; set; }
        public CutsceneCamera Camera { get; set; }
        public bool ExitAppOnBackKey { get; set; }

        private Texture2D imgPixel;
        public ZombiesMenuSystem parent;
        private SaveGameInfo gameInfo;
        private MenuItem initialSelectedItem;

        public DefaultMenu(ZombiesMenuSystem menuSystem, ContentManager content) : base(menuSystem, content)
        {
            parent = menuSystem;
            imgPixel = menuSystem.imgPixel;
            FilmGrain = true;
            FadeScreen = true;
            Camera = CutsceneCamera.MenuCamera1;
        }

        // The menu's name is only set after it is constructed
        public override void preload()
        {
            switch (name) {
                case "stats":
                    // Only "stats" switches cameras; every other menu keeps MenuCamera1 from the
                    // constructor.
                    Camera = CutsceneCamera.MenuCamera2;
                    break;
            }
        }
        
        /*
         * SetButtonEnabled: Changes the text color of 
         * a button with underlying text_area element(s)
         *
         * item: button element containing 1 or more text_area elements as children
         */
        public void SetButtonEnabled(MenuItem item, bool enabled) {
            item.enabled = enabled;
            Color color = Color.White;
            if (!enabled) {
                // Disabled buttons have their text drawn 55% of the way from white to black.
                color = Color.Lerp(Color.White, Color.Black, 0.55f);
            }

            // Only direct children are recoloured, so text must sit directly under the button.
            foreach (MenuItem child in item.children) {
                child.color = color;
            }
        }

        public override void initialize()
        {
            base.initialize();

            // Ensure that this menu's camera is the active one
            if (ZombiesGame.ActiveGame == null && XnaGame.MenuBackgroundScreen.MenuCutscene.CutsceneCamera != Camera) {
                // The camera is only switched while no game is active, and only when it differs.
                XnaGame.MenuBackgroundScreen.MenuCutscene.CutsceneCamera = Camera;
            }
            
            // Setup any elements required by the menu
            switch (name) {
                case "mainmenu":
                    // Show the 'full game' button for the trial game only
                    itemsKeyed["full_game"].visible = XnaGame.IsTrialMode();

                    // Disable or hide buttons that require Xbox LIVE
                    SetButtonEnabled(itemsKeyed["achievements"], XnaGame.IsLiveEnabled);
                    SetButtonEnabled(itemsKeyed["leaderboards"], XnaGame.IsLiveEnabled);

                    // Don't show the 'continue game' button if its option is invalid in the current circumstances
                    //   1. If there is a saved game file whose game is active and the trial is active, the player has a purchase pending and after 
                    //      purchasing the app will restart. In this case there is a resume game file but not an active game.
                    //   2. Player has a game that is over
                    if (  XnaGame.Prefs.ActiveGame.Length > 0 &&  
                        (!XnaGame.IsTrialMode() || (XnaGame.WasResumed && (XnaGame.Prefs.ActiveGame == "trialmode.sav")))) 
                    {
                        // The header comes from the ".info" file beside the save, e.g. "game1.sav"
                        // gives "game1.info"; gameInfo is kept for the "continue" action.
                        gameInfo = ZombiesSaveGame.LoadHeader(Path.ChangeExtension(XnaGame.Prefs.ActiveGame, ".info"));
                        itemsKeyed["continue_game"].visible = gameInfo.IsValid;
                    } else {
                        itemsKeyed["continue_game"].visible = false;
                    }

                    // Show new game button only if the continue game button is not shown
                    itemsKeyed["play_game"].visible = (!itemsKeyed["continue_game"].visible);
                    
                    break;
                case "stats":
                    MenuItem item = itemsKeyed["stat"];
                    MenuItem container = itemsKeyed["scroll"];
                    // Add a menu item for each statistic
                    for (int i = 0; i < Prefs.DisplayedStats.Length; i++) {
                        // Rows go 4 below the current content height; prepare after each add keeps
                        // that height current for the next row.
                        MenuItem clone = item.clone(this);
                        clone.visible = true;
                        clone.children["name"].text = XnaGame.Text[Prefs.DisplayedStats[i]];
                        clone.children["value"].text = XnaGame.Prefs.GetStat(Prefs.DisplayedStats[i]).ToString();
                        clone.prepare();
                        clone.y = container.contentSizeHeight + 4;
                        container.children.Add(clone);
                        container.prepare();
                    }

                    // Add a menu item for each event card statistic
                    List<EventCardData> events = Content.Load<List<EventCardData>>("data/eventcards");
                    for (int i = 0; i < events.Count; i++) {
                        EventCardData evt = events[i];
                        MenuItem clone = item.clone(this);
                        clone.visible = true;
                        // The card title is a text key, and the card key is its stat name.
                        clone.children["name"].text = XnaGame.Text[evt.Title];
                        clone.children["value"].text = XnaGame.Prefs.GetStat(evt.Key).ToString();
                        clone.prepare();
                        clone.y = container.contentSizeHeight + 4;
                        container.children.Add(clone);
                        container.prepare();
                    }
                    break;
            }

            // Update strings in the settings menu
            configureSettings();
        }

        /*
         * configureSettings: Update strings based on application settings
         */
        private void configureSettings() 
        {
            MenuItem item;

            // TryGetValue lets menus without these settings items skip them.
            if (itemsKeyed.TryGetValue("sound", out item)) {
                // The value item's text_key must name a format string with a {0} placeholder.
                item.children["value"].text = string.Format(
                    XnaGame.Text[item.children["value"].text_key], getVolumeLevel(XnaGame.Prefs.SoundLevel));
                item.prepare();
            }

            if (itemsKeyed.TryGetValue("music", out item)) {
                string text = (XnaGame.Prefs.MusicLevel == 1) ? 
                    XnaGame.Text["value_on"] : XnaGame.Text["value_off"];
                item.children["value"].text = string.Format(
                    XnaGame.Text[item.children["value"].text_key], text);
                item.prepare();
            }

            if (itemsKeyed.TryGetValue("vibration", out item)) {
                string text = (XnaGame.Prefs.VibrationEnabled) ?
                    XnaGame.Text["value_on"] : XnaGame.Text["value_off"];
                item.children["value"].text = string.Format(
                    XnaGame.Text[item.children["value"].text_key], text);
                item.prepare();
            }

            // Tips are only relabelled while a game is active, because the setting belongs to the
            // current player.
            if (itemsKeyed.TryGetValue("tips", out item) && ZombiesGame.ActiveGame != null) {
                Player player = ZombiesGame.ActiveGame.CurrentPlayer;
                bool val = (player.TutorialTipsEnabled || player.CardTipsEnabled);
                string text = (val) ?
                    XnaGame.Text["value_on"] : XnaGame.Text["value_off"];
                item.children["value"].text = string.Format(
                    XnaGame.Text[item.children["value"].text_key], text);
                item.prepare();
            }
        }

        private string getVolumeLevel(int value) {
            // Levels 0 to 3 map to off, low, med and high; any other value gives an empty string.
            switch (value) {
                case 0: return XnaGame.Text["value_off"];
                case 1: return XnaGame.Text["value_low"];
                case 2: return XnaGame.Text["value_med"];
                case 3: return XnaGame.Text["value_high"];
                default: return "";
            }
        }

        /*
         * HandleBackKey: Return true if the backkey was handled by this menu.
         */
        public virtual bool HandleBackKey() {

            // Only exit the app from the trial upsell screen
            if (name == "upsell") {
                // ExitAppOnBackKey is set when the upsell was opened by pressing Back on the main
                // menu in the trial.
                if (ExitAppOnBackKey) {
                    XnaGame.GetInstance().Exit();
                }
                else {
                    // Resume game
                    if (ZombiesGame.ActiveGame != null) {
                        parent.back();
                    }
                    else {
                        parent.back("mainmenu");
                    }
                    AudioManager.PlayCue(AudioManager.SoundCue.Back);
                }
                return true;
            }

            // No previous menus means the main menu is showing.
            if (parent.previousMenus.Count == 0) {
                // Exit the application when on the main menu, showing the upsell first in the trial

                if (XnaGame.IsTrialMode()) {
                    // The upsell is the last stop before exiting, and the flag makes its next Back
                    // close the app. parent.nextMenu must be a DefaultMenu.
                    parent.set("upsell");
                    ((DefaultMenu)parent.nextMenu).ExitAppOnBackKey = true;
                }
                else {
                    XnaGame.GetInstance().Exit();
                }
                return true;
            }
            else if (state == STATE_IDLE) {
                // Traverse the menu heirarchy backwards.
                parent.back();
                AudioManager.PlayCue(AudioManager.SoundCue.Back);
                return true;
            }

            // Back during a menu transition is not handled.
            return false;
        }

        public override MenuItem createMenuItem(string name)
        {
            // Only items on the main menu get a black stroke colour; other menus keep the item's
            // default.
            ZombiesMenuItem item = new ZombiesMenuItem(name);

            // Only have a stroke if the item has focus
            if (this.name.Equals("mainmenu")) {
                item.stroke_color = Color.Black;
            }

            return item;
        }
        
        /*
         * handleTouch: For menu navigation, only respond to taps if 
         *  it was a short press on an item
         */
        public override bool handleTouch(TouchEvent touch)
        {
            // Disable scrolling if the first touch was a selection of an item 
            // and the second one was a different item
            if (touch.type == TouchType.Move && initialSelectedItem != selectedItem) {
                // A move away from the item the press started on ends handling of this touch, so
                // scrolling stops.
                HandleCurrentTouch = false;
            }

            /*
             * The base menu system performs hit detection for the touch held 
             *  (continuous), released (end), and press (start) actions
             *  and sets the selectedItem if there is a hit.
             *  It also calls either handleMove or handleSelect if an item
             *  is hit.
            */
            bool result = base.handleTouch(touch);

            switch (touch.type) {
                // Store item that was under touch start
                case TouchType.Press:
                    initialSelectedItem = selectedItem;
                    break;
                
                // Do selection if initialSelected was not hit but selected was
                case TouchType.Release:
                    if (initialSelectedItem == null && selectedItem != null) {
                        // A release within 40 pixels of where the touch started counts as a tap,
                        // even if the press landed on no item.
                        float distance = Vector2.Distance(TouchStart, new Vector2() { X = touch.x, Y = touch.y });
                        if (distance <= 40f) {
                            initialSelectedItem = selectedItem;
                        }
                    }
                    break;
                
                // Require a stationary click for selection to fire.
                case TouchType.Move:
                    // Any move clears the pressed item, so a drag never fires a selection.
                    initialSelectedItem = null;
                    break;
            }

            return result;
        }

        public override void itemWasActivated(FengShui.MenuItem item)
        {
            // Plays the select sound only for buttons and for focusable items that have a
            // nav_select target.
            if (item.type == MenuItemType.TYPE_BUTTON || (item.allowFocus && (item.nav_select.Length > 0))) {
                AudioManager.PlayCue(AudioManager.SoundCue.Select);
            }
        }

        public override bool handleAction(MenuItem item, string action)
        {
            switch (action) {
                case "continue":
                    // gameInfo is only set in initialize when the continue button is shown, and
                    // this action comes from that button.
                    this.InitializeGame(gameInfo);
                    parent.set("loading");
                    return true;

                case "deny_update":
                    hide("game_update");
                    show("menu_items");
                    break;

                case "upsell_back":
                    // Resume game after seeing the trial upsell
                    if (ZombiesGame.ActiveGame != null) {
                        // The game is unpaused before going back, so it resumes straight away.
                        ZombiesGame.ActiveGame.IsPaused = false;
                        parent.back();
                    }
                    else if (ExitAppOnBackKey) {
                        XnaGame.GetInstance().Exit();
                    }
                    else {
                        parent.back("mainmenu");
                    }
                    break;

                case "accept_update":
                case "buy_game":
                    XnaGame.ShowMarketplace();
                    return true;

                case "sound":
                    // The sound level cycles 0, 1, 2, 3, then back to 0, which keeps it in the
                    // range getVolumeLevel knows.
                    if ((++XnaGame.Prefs.SoundLevel) > 3) {
                        XnaGame.Prefs.SoundLevel = 0;
                    }
                    configureSettings();
                    XnaGame.Prefs.Save();
                    return true;
                
                case "music":
                    if (XnaGame.Prefs.MusicLevel == 1) {
                        XnaGame.Prefs.MusicLevel = 0;
                    }
                    else {
                        XnaGame.Prefs.MusicLevel = 1;
                    }
                    configureSettings();
                    AudioManager.SetMusicEnabled(XnaGame.Prefs.MusicLevel == 1);
                    XnaGame.Prefs.Save();
                    return true;

                case "vibration":
                    XnaGame.Prefs.VibrationEnabled = !XnaGame.Prefs.VibrationEnabled;   //toggle
                    configureSettings();
                    if (XnaGame.Prefs.VibrationEnabled) {
                        // An 800 ms buzz confirms vibration only when it was just turned on.
                        XnaGame.Vibrate(TimeSpan.FromMilliseconds(800));
                    }
                    XnaGame.Prefs.Save();
                    return true;

                case "tips":
                    if (ZombiesGame.ActiveGame != null) {
                        Player player = ZombiesGame.ActiveGame.CurrentPlayer;
                        // Tips count as on if either kind is on, and both kinds are toggled
                        // together.
                        bool val = (player.TutorialTipsEnabled || player.CardTipsEnabled);
                        if (val) {
                            player.TutorialTipsEnabled = false;
                            player.CardTipsEnabled = false;
                        }
                        else {
                            player.TutorialTipsEnabled = true;
                            // Turning tips back on clears completed tips so they show again; for a
                            // signed-in gamer the stored list is cleared too.
                            player.CompletedTips.Clear();
                            if (player.IsSignedInGamer) {
                                XnaGame.Prefs.CompletedTips.Clear();
                            }
                            player.CardTipsEnabled = true;
                        }
                        if (player.IsSignedInGamer && XnaGame.Prefs.SignedInPlayer != null) {
                            XnaGame.Prefs.SignedInPlayer.CardTipsEnabled = player.CardTipsEnabled;
                        }
                    }
                    configureSettings();
                    return true;

                case "reset":
                    XnaGame.Prefs.Reset();
                    // The reset settings are saved, then music is turned on or off to match them.
                    XnaGame.Prefs.Save();
                    XnaGame.Prefs.ResetStats();
                    configureSettings();
                    AudioManager.SetMusicEnabled(XnaGame.Prefs.MusicLevel == 1);
                    return true;
                
                // Go straight to the game setup when there is no saved game to choose
                case "set choose_game":
                    XnaGame.Prefs.UpdateGameList();
                    if (!XnaGame.Prefs.HasSavedGame() || XnaGame.IsTrialMode()) {
                        // With no saved game, or in the trial, the choice screen is skipped and
                        // the parent's result is returned as is.
                        return parent.handleAction(this, item, "set gamesetup");
                    }
                    break;
            }
            return base.handleAction(item, action);
        }

        protected void InitializeGame(SaveGameInfo game)
        {
            GameParams parameters = new GameParams();
            parameters.SaveFile = game.Name;
            parameters.Players = new List<PlayerData>();
            // j numbers human players only, so the third human gets "player 3" even if an earlier
            // one was a signed-in gamer.
            int j = 0;  // Count human players for naming purposes
            for (int i = 0; i < game.Players.Count; i++) 
            {
                // Create player data for AI players
                PlayerInfo player = game.Players[i];
                
                PlayerData data;
                if (player.Brain == Brain.Computer) {
                    // Computer players start from the parent's AI entry with their name; their
                    // icon always comes from the token colour.
                    data = parent.AiPlayers[player.Name].Clone();
                    data.Icon = parent.HumanIcons[player.TokenColor];
                }
                // Custom settings for a human player
                else {
                    data = new PlayerData();
                    if (player.IsSignedInGamer && XnaGame.GetInstance().SignedInGamer != null) {
                        data.Name = XnaGame.GetInstance().SignedInGamer.Gamertag;
                        data.Icon = XnaGame.GetInstance().GamerIcon;
                    }
                    else {
                        // "player_name" must be a format string with {0} for the number.
                        data.Name = string.Format(XnaGame.Text["player_name"], j + 1);
                        data.Icon = parent.HumanIcons[player.TokenColor];
                    }
                    j++;
                }

                data.IsSignedInGamer = player.IsSignedInGamer;
                data.Color = player.Color;
                data.PlayerTokenColor = player.TokenColor;
                parameters.Players.Add(data);
            }

            // Set Game Type
            if (parameters.Players.Count == 1) {
                // One player means survival; any other count, including zero, means pass and play.
                parameters.GameType = GameType.SurvivalHorror;
            }
            else {
                parameters.GameType = GameType.PassAndPlay;
            }
            
            // Set Zombie Rules
            parameters.RuleSet = parent.RuleSets[game.RuleSet];

            //Pass it back up to the parent for game setup
            parent.GameParams = parameters;
        }

        public override void update(GameTime gameTime)
        {
            base.update(gameTime);

            if (name == "mainmenu") {
                // Immediately hide full game upsell on main menu if fullgame purchased from another menu (ie Zombipedia)
                if (!XnaGame.IsTrialMode() && itemsKeyed["full_game"].visible && !itemsKeyed["full_game"].isHidden) {
                    // isHidden stops the hide from being restarted every frame while it runs.
                    itemsKeyed["full_game"].hide(0);
                }
            }
            else if (name == "upsell") {
                // User bought the full game and this screen was left on
                if (!XnaGame.IsTrialMode() && state == STATE_IDLE) {
                    // Waits for the idle state, so a screen that is still moving is not sent back.
                    parent.back("mainmenu");
                }
            }
        }

        #region Render

        public override void render(SpriteBatch spriteBatch, float offset_x, float offset_y, int alpha)
        {
            // Draw background pixel to dim the cutscene vision
            if (FadeScreen) {
                // A 25% black pixel stretched over the whole viewport.
                spriteBatch.Draw(imgPixel, spriteBatch.GraphicsDevice.Viewport.Bounds, Color.Black * 0.25f);
            }
            
            // Draw the menu items
         	base.render(spriteBatch, offset_x, offset_y, alpha);
        }

        public override void renderScrollbar(SpriteBatch spriteBatch, MenuItem item, float offset_x, float offset_y, int alpha)
        {
            // Alpha 0–255 becomes 0–1, and the bar is drawn at half of that, e.g. 255 gives 0.5.
            float alpha_f = alpha / 255.0f;
            Color color = Color.White * alpha_f * 0.5f;

            // Horizontal Scrolling
            if (item.contentSizeWidth > item.placement_width) {
                // The horizontal bar sits in an 8-pixel strip under the item, inset 2 pixels at
                // each end.
                int rect_x = (int)(offset_x + 2);
                int rect_y = (int)(offset_y + item.getHeight());

                int max_y = rect_y + 8;
                int max_x = rect_x + item.getWidth() - 4;

                // Scroll area
                int scroll_area_width = max_x - rect_x;
                int scroll_area_height = max_y - rect_y;


                // Scroll bar height
                int sb_width = (item.getWidth() * scroll_area_width) / item.contentSizeWidth;

                // Scroll bar location
                int scroll_range = item.contentSizeWidth - item.getWidth();

                // Difference between content start and current scroll point.
                int scroll_progress = (int)(item.scroll_x >> 8) * -1;
                // Bar length is the visible share of the area, e.g. width 400, content 800, area
                // 396 gives 198. scroll_x has 8 fraction bits and goes negative as content moves,
                // so -51200 is 200 pixels; with range 400 the bar starts 99 pixels in.
                int pos_x = rect_x + ((scroll_area_width - sb_width) * scroll_progress) / scroll_range;

                // Constrain the scrollbar
                if (pos_x < rect_x) {
                    // A bar past the start is shortened and pinned to the frame edge, not drawn
                    // outside it.
                    sb_width -= (rect_x - pos_x);
                    pos_x = rect_x;
                }
                if ((pos_x + sb_width) >= max_x) {
                    sb_width -= (pos_x + sb_width) - max_x;
                }

                // Draw the scrollbar
                if (sb_width > 0) {
                    // Nothing is drawn when clamping leaves no length, but the frame below is
                    // still drawn.
                    spriteBatch.Draw(imgPixel, new Rectangle(pos_x, rect_y, sb_width, scroll_area_height + 1), color);
                }

                // Draw the rectangle around the region
                spriteBatch.Draw(imgPixel, new Rectangle(rect_x, rect_y, scroll_area_width + 1, 1), color);
                spriteBatch.Draw(imgPixel, new Rectangle(rect_x, max_y, scroll_area_width + 1, 1), color);
                spriteBatch.Draw(imgPixel, new Rectangle(rect_x, rect_y, 1, scroll_area_height + 1), color);
                spriteBatch.Draw(imgPixel, new Rectangle(max_x, rect_y, 1, scroll_area_height + 1), color);
            }

            // Vertical scrolling
            if (item.contentSizeHeight > item.placement_height) {
                // The vertical bar sits in an 8-pixel strip just right of the item, full item
                // height.
                int rect_x = (int)(offset_x + item.getWidth());
                int rect_y = (int)offset_y;

                int max_x = rect_x + 8;
                int max_y = rect_y + item.getHeight();

                // Scroll area
                int scroll_area_width = max_x - rect_x;
                int scroll_area_height = max_y - rect_y;


                // Scroll bar height
                int sb_height = (item.getHeight() * scroll_area_height) / item.contentSizeHeight;

                // Scroll bar location
                int scroll_range = item.contentSizeHeight - item.getHeight();

                // Difference between content start and current scroll point.
                int scroll_progress = (int)(item.scroll_y >> 8) * -1;
                // Same rule as the horizontal bar, using scroll_y and the heights.
                int pos_y = rect_y + ((scroll_area_height - sb_height) * scroll_progress) / scroll_range;

                // Constrain the scrollbar
                if (pos_y < rect_y) {
                    sb_height -= (rect_y - pos_y);
                    pos_y = rect_y;
                }
                if ((pos_y + sb_height) >= max_y) {
                    sb_height -= (pos_y + sb_height) - max_y;
                }

                // Draw the scrollbar
                if (sb_height > 0) {
                    spriteBatch.Draw(imgPixel, new Rectangle(rect_x, pos_y, scroll_area_width + 1, sb_height), color);
                }
                
                // Draw the rectangle around the region
                spriteBatch.Draw(imgPixel, new Rectangle(rect_x, rect_y, scroll_area_width + 1, 1), color);
                spriteBatch.Draw(imgPixel, new Rectangle(rect_x, max_y, scroll_area_width + 1, 1), color);
                spriteBatch.Draw(imgPixel, new Rectangle(rect_x, rect_y, 1, scroll_area_height + 1), color);
                spriteBatch.Draw(imgPixel, new Rectangle(max_x, rect_y, 1, scroll_area_height + 1), color);
            }
        }

        public override void drawMenuItem(SpriteBatch spriteBatch, MenuItem menuItem, float x, float y, float alpha, float scale, float rotation)
        {
            // Every item here must be a ZombiesMenuItem, which is what createMenuItem builds.
            ZombiesMenuItem item = (ZombiesMenuItem)menuItem;
            // Draw a surrounding stroke
            if (item.stroke_width > 0) {
                // Skip strokes on non-text elements for now.
                if (item.type == MenuItemType.TYPE_MARQUEE_TEXT || item.type == MenuItemType.TYPE_WRAPPED_TEXT || item.type == MenuItemType.TYPE_TEXT) {
                    // A stroke wider than 1 draws a 3x3 grid of offsets (9 draws); a width of 1
                    // draws only the 4 diagonal corners.
                    int step = (item.stroke_width > 1) ? 1 : 2;

                    for (int i = -1; i <= 1; i += step) {
                        for (int j = -1; j <= 1; j += step) {
                            spriteBatch.DrawString(item.font, item.text, new Vector2(x + (i * item.stroke_width), y + (j * item.stroke_width)), item.stroke_color * alpha);
                        }
                    }
                }
            }

            // Items named "fillrect" are filled with their own colour; "frame" draws a black box
            // with a 1-pixel white border just outside it.
            if (menuItem.name.Equals("fillrect")) {
                spriteBatch.Draw(imgPixel, new Rectangle((int)x, (int)y, menuItem.getWidth(), menuItem.getHeight()), menuItem.color * alpha);
            }
            else if (menuItem.name.Equals("frame")) {
                spriteBatch.Draw(imgPixel, new Rectangle((int)x, (int)y, menuItem.getWidth(), menuItem.getHeight()), Color.Black * alpha);
                spriteBatch.Draw(imgPixel, new Rectangle((int)(x - 1), (int)(y - 1), menuItem.getWidth() + 2, 1), Color.White * alpha);
                spriteBatch.Draw(imgPixel, new Rectangle((int)(x - 1), (int)y, 1, menuItem.getHeight() + 1), Color.White * alpha);
                spriteBatch.Draw(imgPixel, new Rectangle((int)(x + menuItem.getWidth()), (int)y, 1, menuItem.getHeight() + 1), Color.White * alpha);
                spriteBatch.Draw(imgPixel, new Rectangle((int)(x - 1), (int)(y + menuItem.getHeight() + 1), menuItem.getWidth() + 2, 1), Color.White * alpha);
            }

            // The base draw comes after the stroke and boxes, so the item itself is on top.
            base.drawMenuItem(spriteBatch, item, x, y, alpha, scale, rotation);
        }
        #endregion


        #region Utility Methods

        public void SetCardImage(MenuItem item, Texture2D image)
        {
            item.image = image;
            // Card images are always cut with the shared card source rectangle.
            item.imageSrcRect = ZombiesMenuSystem.CardSourceRect;
            item.type = MenuItemType.TYPE_IMAGE;
        }
        #endregion
    }


    class AchievementMenu : DefaultMenu
    {
        List<ZombiesAchievement> achievements;
        Texture2D _image;

        /*
         * Remember to make sure this menu syncs with XnaGame.UpdateAchievements(), which 
         * is called as the app is being disposed, resumed, or suspended.
         */
        public AchievementMenu(ZombiesMenuSystem menu, ContentManager content) : base(menu, content)
        {
            // The list is fetched once, here; each initialize builds rows from it.
            achievements = XnaGame.GetAchievementList();
            Camera = CutsceneCamera.MenuCamera2;
        }

        public override void initialize()
        {
            base.initialize();

            MenuItem item = itemsKeyed["achievement"];
            MenuItem container = itemsKeyed["scrollbox"];
            int count = 0;
            int gscore = 0;
            int total_score = 0;

            // Add a menu item for each achievement
            for (int i = 0; i < achievements.Count; i++) {
                ZombiesAchievement achievement = achievements[i];
                total_score += achievement.GamerScore;
                MenuItem clone = item.clone(this);
                clone.visible = true;
                clone.children["name"].text = achievement.Name;
                clone.children["score"].text = achievement.GamerScore.ToString() + " g";
                clone.children["icon"].image = achievement.Picture;
                clone.children["icon"].type = MenuItemType.TYPE_IMAGE;
                
                // Display completed achievements with their description
                if (achievement.IsEarned) {
                    count++;
                    gscore += achievement.GamerScore;
                    clone.children["date"].text = XnaGame.Text["achievement_earned"];
                    clone.children["description"].children["text"].text = achievement.Description;
                }
                // Display incomplete achievements with their criteria
                else {
                    // Locked rows are drawn 60% of the way from white to black.
                    Color gray = Color.Lerp(Color.White, Color.Black, 0.6f);
                    clone.children["date"].text = XnaGame.Text["achievement_locked"];
                    clone.children["date"].color = gray;
                    clone.children["icon"].color = gray;
                    clone.children["name"].color = gray;
                    clone.children["score"].color = gray;
                    clone.children["description"].children["text"].text = achievement.HowToEarn;
                    clone.children["description"].children["text"].color = gray;
                }
                clone.prepare();
                // Rows go 6 below the current content height; prepare after each add keeps that
                // height current for the next row.
                clone.y = container.contentSizeHeight + 6;
                container.children.Add(clone);
                container.prepare();
            }

            // Update progress summary
            itemsKeyed["earned_gamerscore"].text = string.Format(
                    XnaGame.Text[itemsKeyed["earned_gamerscore"].text_key], gscore, total_score);
            // Both text keys must take two values: the earned amount as {0} and the total as {1}.
            itemsKeyed["earned_count"].text = string.Format(
                    XnaGame.Text[itemsKeyed["earned_count"].text_key], count, achievements.Count);
        }

    }
}
