/*
 * Builds and runs the screen shown before each turn. initialize fills in the current player, a
 * horizontal strip of that player's cards in play cloned from a template item, the round number, a
 * preview of the players who come next, a turn summary and an optional tutorial button, then
 * points the game camera at the current player's token. The turn begins when the start_turn action
 * fires or, in survival horror after the session's first turn, when update's two-second countdown
 * runs out. Both paths set PoiEnabled, switch the menu to the game HUD and queue the turn start on
 * it; Back opens the pause menu.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using FengShui;
using Belvefen.Zombies.Game;
using Belvefen.Zombies.Tutorial;

namespace Belvefen.Zombies.MenuSystem
{
    internal class TurnStartMenu : DefaultMenu
    {
        /// <summary>
        /// In milliseconds; initialize loads it into autoAdvanceTimer when auto-advance applies.
        /// </summary>
        private const int AUTO_ADVANCE_DELAY = 2000; // 2 seconds

        private ZombiesGame game;
        private GameHud gameHud;
        /// <summary>
        /// The highest trophy count among players with at least one trophy, or -1 when none has
        /// any; UpdatePlayer highlights the players who match it.
        /// </summary>
        private int mostKills;
        /// <summary>
        /// Counts down in update; zero or less means no auto-advance is pending.
        /// </summary>
        private TimeSpan autoAdvanceTimer = TimeSpan.Zero;
        /// <summary>
        /// 60% of the way from white to black, used for trophy counts that are not the highest.
        /// </summary>
        private Color darkenedKills = Color.Lerp(Color.White, Color.Black, 0.6f);

        public TurnStartMenu(ZombiesMenuSystem menu, ContentManager content)
            : base(menu, content)
        {
            this.FadeScreen = false;

            // Captured once at construction, so this menu keeps referring to whichever game was
            // active at that moment.
            game = ZombiesGame.ActiveGame;
            gameHud = (GameHud)parent.load("game");
        }

        public override bool HandleBackKey()
        {
            // Returning true marks the back key as handled after switching to the pause menu.
            parent.set("pause");
            return true;
        }

        public override void hasLoaded()
        {
            base.hasLoaded();

            AudioManager.ResumeMusic();
        }

        public override void initialize()
        {
            base.initialize();

            // Starting at -1 keeps players with zero trophies from matching. Trophies of 3, 5 and
            // 0 give 5, so only the player with 5 is shown in white, and tied leaders are all
            // highlighted.
            mostKills = -1;
            foreach (var p in game.Players)
            {
                if (p.Trophies > 0)
                    mostKills = Math.Max(mostKills, p.Trophies);
            }

            // Update current player display
            UpdatePlayer(itemsKeyed["current_player"], game.CurrentPlayer);

            FengShui.MenuItem scrollBox = itemsKeyed["scrollbox"];
            FengShui.MenuItem cardsInPlayContainer = itemsKeyed["cardsinplay"];
            FengShui.MenuItem cardTemplate = itemsKeyed["card"];

            // Remove children for any lingering "dummy" cards
            cardsInPlayContainer.children.Clear();
            // The template goes back in as the first child after the clear, and each clone below
            // is appended after it.
            cardsInPlayContainer.insertChild(0, cardTemplate);

            // Update cards in play
            for (int i = 0; i < game.CurrentPlayer.CardsInPlay.Count; i++)
            {
                var card = game.CurrentPlayer.CardsInPlay[i];

                var newCardMenuItem = cardTemplate.clone(this);
                newCardMenuItem.visible = true;
                newCardMenuItem.name = i.ToString();
                
                SetCardImage(newCardMenuItem, card.DetailImage);

                newCardMenuItem.prepare();
                // Each card is placed after everything already in the container plus a 6-unit gap;
                // prepare after the add refreshes contentSizeWidth for the next card.
                newCardMenuItem.x = cardsInPlayContainer.contentSizeWidth + 6;
                cardsInPlayContainer.children.Add(newCardMenuItem);
                cardsInPlayContainer.prepare();
            }

            // change the alignment of the cards depending upon if the # of cards will fit
            if (cardsInPlayContainer.getWidth() > scrollBox.getWidth())
            {
                // A strip wider than the scroll box is pinned left at x = 2 so it starts at its
                // first card; a narrower one is centred at its laid-out x.
                cardsInPlayContainer.x = 2;
                cardsInPlayContainer.alignment = FengShui.Alignment.TOP | FengShui.Alignment.LEFT;
            }
            else
            {
                cardsInPlayContainer.x = cardsInPlayContainer.placement_x;
                cardsInPlayContainer.alignment = FengShui.Alignment.TOP | FengShui.Alignment.HCENTER;
            }

            scrollBox.prepare();

            // Update turn text
            FengShui.MenuItem roundContainer = itemsKeyed["round"];
            // Integer division counts completed rotations: 3 players with TurnCount 7 give 7 / 3 +
            // 1 = round 3.
            int round = (game.TurnCount / game.Players.Count) + 1;

            // The text item's text_key selects a format string from XnaGame.Text, which receives
            // the round number.
            roundContainer.children["text"].text = String.Format(
                XnaGame.Text[roundContainer.children["text"].text_key],
                round.ToString());

            // Update turn color
            foreach (var i in roundContainer.children)
            {
                if (i.name == "fillrect")
                    i.color = game.CurrentPlayer.Color;
            }
            roundContainer.prepare();

            // Update upcoming player line-up (preview of the next 4 turns)
            int playerIndex = game.CurrentPlayer.TurnOrder;
            for (int i = 0; i < 4; i++)
            {
                if (++playerIndex >= game.Players.Count)
                    playerIndex = 0;

                string id = String.Format("player_{0}", i);
                // Only Players.Count - 1 slots are used, one per other player. With 3 players and
                // TurnOrder 2, slot 0 shows index 0, slot 1 shows index 1, and slots 2 and 3 are
                // hidden.
                if (i < game.Players.Count - 1)
                {
                    UpdatePlayer(itemsKeyed[id], game.Players[playerIndex]);
                }
                else
                {
                    itemsKeyed[id].visible = false; 
                }
            }               

            ////////////////////////////////////
            ///////// FAST ADVANCE /////////////
            autoAdvanceTimer = TimeSpan.Zero; // reset to zero
            // Auto-advance applies only in survival horror once the session has played a turn; the
            // start button is then hidden and the countdown begins.
            if (game.SessionTurnCount >= 1 && game.GameType == GameType.SurvivalHorror)
            {
                autoAdvanceTimer = TimeSpan.FromMilliseconds(AUTO_ADVANCE_DELAY);

                // this hides the button and will automatically advance us
                itemsKeyed["start"].visible = false;
            }
            else
            {
                // Re-enabling matters because handleAction disables the item that triggered
                // start_turn.
                itemsKeyed["start"].visible = true;
                itemsKeyed["start"].enabled = true;
            }

            
            //////////////////////////////
            ////// TURN TEXT /////////////
            if (game.GameType == GameType.SurvivalHorror)
                itemsKeyed["turn_txt"].text = String.Format(XnaGame.Text["start_turn_survival_txt"], game.Zombies.Count.ToString());
            else
                itemsKeyed["turn_txt"].text = String.Format(XnaGame.Text["start_turn_classic_txt"], game.MapDeck.Count.ToString());

            // The turn text, which shows the zombie count in survival and the tiles left in the
            // map deck in classic, is laid out again after it changes.
            itemsKeyed["turn_txt"].prepare();
            
            // Focus on the current player's token
            game.FocusOnToken(game.CurrentPlayer.Token);

            // show tutorial button, if this is the tutorial
            if (game.CurrentPlayer.TutorialTipsEnabled &&
                game.CurrentPlayer is HumanPlayer &&
                !game.CurrentPlayer.CompletedTips.Contains(TutorialTip.Introduction))
            { 
                // The button appears at most once per player, on the first turn start where that
                // player is human, has tips on and has not completed the introduction tip. The tip
                // is then marked done for the player and, for a signed-in gamer, in XnaGame.Prefs.
                itemsKeyed["tutorial"].visible = true;

                game.CurrentPlayer.CompletedTips.Add(TutorialTip.Introduction);

                if (game.CurrentPlayer.IsSignedInGamer && !XnaGame.Prefs.CompletedTips.Contains(TutorialTip.Introduction))
                {
                    XnaGame.Prefs.CompletedTips.Add(TutorialTip.Introduction); // remove the '[New]' text on the Tutorial's menu.
                }
            }
            else
            {
                itemsKeyed["tutorial"].visible = false;
            }
        }

        /// <summary>
        /// Fills one player panel. The item needs children name, fillrect, ui-usericonbox, usericon
        /// and kills, while hearts and bullets are filled only if present; mostKills must be
        /// computed before this is called.
        /// </summary>
        private void UpdatePlayer(FengShui.MenuItem item, Player player)
        {
            item.children["name"].text = player.Name;
            item.children["fillrect"].color = player.Color;
            item.children["ui-usericonbox"].color = player.Color;
            item.children["usericon"].image = player.Icon;
            item.children["usericon"].type = MenuItemType.TYPE_IMAGE;

            // Highlight the player with the most trophies
            FengShui.MenuItem kills = item.children["kills"];
            kills.children["value"].text = player.Trophies.ToString();                
            Color color = player.Trophies == mostKills ? Color.White : darkenedKills;
            SetItemColor(kills, color);

            FengShui.MenuItem hearts;
            if (item.children.TryGetValue("hearts", out hearts))
                hearts.children["value"].text = player.Hearts.ToString();

            FengShui.MenuItem bullets;
            if (item.children.TryGetValue("bullets", out bullets))
                bullets.children["value"].text = player.Bullets.ToString();


            item.prepare();
        }
        /// <summary>
        /// Sets the colour on each direct child only, not on the item itself or on deeper
        /// descendants.
        /// </summary>
        private void SetItemColor(FengShui.MenuItem item, Color color)
        {
            foreach (MenuItem childItem in item.children)
            {
                childItem.color = color;
            }
        }
        public override void update(GameTime gameTime)
        {
            base.update(gameTime);

            // Counts down only while time remains, so the advance below runs once, on the frame
            // the timer reaches zero or less.
            if (autoAdvanceTimer.TotalMilliseconds > 0)
            {
                autoAdvanceTimer -= gameTime.ElapsedGameTime;
                if (autoAdvanceTimer.TotalMilliseconds <= 0)
                {
                    // force advance
                    game.GameScreen.PoiEnabled = true;

                    parent.set(gameHud);
                    gameHud.queueBeginTurn = true;
                }
            }
        }

        public override bool handleTouch(TouchEvent touch)
        {
            base.handleTouch(touch);

            // Prevent input passing through to previous screens
            return true;
        }

        public override bool handleAction(MenuItem item, string action)
        {
            if (action == "start_turn")
            {
                // prevent multiple clicks
                item.enabled = false;
                game.GameScreen.PoiEnabled = true;

                parent.set(gameHud);
                gameHud.queueBeginTurn = true;
            }

            // Base handling still runs for start_turn after the menu switch.
            return base.handleAction(item, action);
        }

        public override void drawMenuItem(SpriteBatch spriteBatch, MenuItem menuItem, float x, float y, float alpha, float scale, float rotation)
        {
            // User icons are drawn here, stretched to the item's width and height and tinted by
            // its colour times alpha. They rotate about the top-left corner, since the origin is
            // (0, 0).
            if (menuItem.name.Equals("usericon") && menuItem.image != null)
            {
                int centerX = 0;
                int centerY = 0;

                spriteBatch.Draw(menuItem.image, 
                    new Rectangle((int)(x + centerX), (int)(y + centerY), menuItem.getWidth(), menuItem.getHeight()), 
                    menuItem.image.Bounds, 
                    menuItem.color * alpha, 
                    MathHelper.ToRadians(rotation), 
                    new Vector2(centerX, centerY), // origin
                    SpriteEffects.None, 
                    0f);
            }
            else
                base.drawMenuItem(spriteBatch, menuItem, x, y, alpha, scale, rotation);
        }
    }
}
