/*
 * Shows end-of-game results. Initialize sorts the players winner first, then by descending score,
 * counts the human players, and fills either the survival leaderboard for the signed-in player or
 * the classic ranking rows. After any delay, update tallies the signed-in player's score modifiers
 * one at a time: it shows a modifier row, adds its value, waits for the row to settle, refreshes
 * the score and hides the row. In classic play with one human, "next" swaps the ranking for that
 * leaderboard; otherwise it returns to the main menu. Detached cloned items are updated and drawn
 * separately and dropped once idle.
 */
using System;
using System.Collections.Generic;
using Belvefen.Zombies.Game;
using FengShui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using MenuItem = FengShui.MenuItem;

namespace Belvefen.Zombies.MenuSystem
{
    internal class GameOverMenu : DefaultMenu
    {
        /// <summary>
        /// Clones made by AnimateText; they have no parent, so this menu updates and renders them
        /// itself.
        /// </summary>
        List<MenuItem> sprites;
        List<Player> players;
        /// <summary>
        /// The last player in sorted order whose IsSignedInGamer is true; the survival path and the
        /// modifier tally both read it.
        /// </summary>
        Player SignedInPlayer;
        MenuItem baseItem;
        GameType gameType;
        /// <summary>
        /// Set only in the survival path; elsewhere it stays at zero, so tallying is not delayed.
        /// </summary>
        TimeSpan delayTimer;
        int numHumanPlayers;

        public GameOverMenu(ZombiesMenuSystem menu, ContentManager content) : base(menu, content)
        {
            sprites = new List<MenuItem>();
        }

        public override void initialize()
        {
            base.initialize();
            XnaGame.MenuBackgroundScreen.Reactivate();
            AudioManager.PlayMusic(AudioManager.MusicLoop.Menu);
            itemsKeyed["fadescreen"].hide(10);
        }

        public override bool HandleBackKey()
        {
            // Returns false for the back key rather than deferring to the base menu.
            return false;
        }

        public void Initialize(GameType gameType, List<Player> players)
        {
            this.players = players;
            this.gameType = gameType;

            // Sorts the caller's list in place, and this menu keeps that same list.
            players.Sort(ComparePlayers);
            numHumanPlayers = 0;

            foreach (Player player in players)
            {
                if (player is HumanPlayer)
                    numHumanPlayers++;

                if (player.IsSignedInGamer)
                {
                    SignedInPlayer = player;
                }
            }

            switch (gameType)
            {
                case GameType.SurvivalHorror:
                    baseItem = itemsKeyed["survival"];
                    // Score is zeroed so that the tally rebuilds it from the modifiers. With
                    // modifiers of +100 and -20, the shown score goes 0, then 100, then 80.
                    SignedInPlayer.Score = 0;
                    UpdatePlayer(SignedInPlayer, baseItem.children["leaderboard"].children["player_0"], true);
                    // Gives a 500 ms pause before update starts tallying modifiers.
                    delayTimer = TimeSpan.FromMilliseconds(500);
                    break;
                default:
                    baseItem = itemsKeyed["classic"];
                    UpdatePlayers(players);
                    break;
            }

            baseItem.visible = true;
        }

        public void UpdatePlayers(List<Player> players)
        {
            int count = players.Count;

            // Fills one row per finished player, in sorted order, and hides the rest. If
            // MaxPlayers were 4 with two players, player_0 and player_1 are filled and player_2
            // and player_3 are hidden.
            for (int i = 0; i < ZombiesGame.MaxPlayers; i++)
            {
                if (i < count)
                {
                    UpdatePlayer(players[i], baseItem.children["ranking"].children[String.Format("player_{0}", i.ToString())], false);
                    continue;
                }

                baseItem.children["ranking"].children[String.Format("player_{0}", i.ToString())].visible = false;
            }
        }

        private void UpdatePlayer(Player player, MenuItem item, bool showScoring)
        {
            item.children["usericon"].image = player.Icon;
            item.children["name"].text = player.Name;

            if (showScoring)
            {
                item.children["stats"].text = String.Format(XnaGame.Text["lb_score"], player.Score);
            }
            else
            {
                // The singular text is used only for exactly 1; zero and larger counts take the
                // plural.
                string tp = player.Trophies == 1 ? XnaGame.Text["lb_kill_singular"] : XnaGame.Text["lb_kills"];
                string dp = player.Deaths == 1 ? XnaGame.Text["lb_death_singular"] : XnaGame.Text["lb_deaths"];
                item.children["stats"].text = String.Format(tp, player.Trophies) + Environment.NewLine + String.Format(dp, player.Deaths);
            }

            item.children["ui-frame"].color = player.Color;
            // Called after the children change so the item picks up its new text, icon and colour.
            item.prepare();
        }

        /// <summary>
        /// Comparison for List.Sort. Arguments are swapped so that true and higher values come
        /// first. If p2 is the winner and p1 is not, true.CompareTo(false) is 1, so p1 sorts after
        /// p2. With scores 50 for p1 and 80 for p2, 80.CompareTo(50) is 1, so p1 again sorts after
        /// p2.
        /// </summary>
        private int ComparePlayers(Player p1, Player p2)
        {
            //put the winner on top
            if (p1.IsWinner != p2.IsWinner)
                return p2.IsWinner.CompareTo(p1.IsWinner);

            //otherwise sort by score, highest first
            return p2.Score.CompareTo(p1.Score);
        }

        /// <summary>
        /// Copies item at its current position, detached from its parent so the parent does not
        /// draw it, and slides the copy from its y to 100 above it. update drops it once it is
        /// idle.
        /// </summary>
        private void AnimateText(MenuItem item, string text)
        {
            MenuItem clone = item.clone(this);
            clone.parent = null; //don't want to add to parent
            clone.text = text;
            clone.prepare();

            clone.x = item.getX();
            clone.y = item.getY();
            clone.alignment = Alignment.BOTTOM | Alignment.HCENTER;
            clone.TransitionTo(TransitionEffect.SLIDE, clone.x, clone.y, clone.x, clone.y - 100, 0, 0, 1000, true);
            sprites.Add(clone);
        }

        public override bool handleAction(MenuItem item, string action)
        {
            switch (action)
            {
                case "back mainmenu":
                    // Leaving while a modifier row is still showing discards the untallied
                    // modifiers; this case then breaks to the base handler below.
                    if (itemsKeyed["modifier"].visible)
                    {
                        SignedInPlayer.ScoreModifiers.Clear();
                        itemsKeyed["modifier"].visible = false;
                    }
                    break;

                case "next":
                    //move to modifier (end game) scoring
                    if (itemsKeyed["ranking"].IsShown() && numHumanPlayers == 1)
                    {
                        itemsKeyed["label"].text = XnaGame.Text["menu_done"];
                        itemsKeyed["label"].prepare();
                        hide("ranking");
                        // Reset so the leaderboard tally starts from zero, as in the survival
                        // path.
                        SignedInPlayer.Score = 0;
                        UpdatePlayer(SignedInPlayer, baseItem.children["leaderboard"].children["player_0"], true);
                        baseItem.children["leaderboard"].show();
                        return true;
                    }
                    parent.back("mainmenu");
                    return true;
                
                default:
                    //handles transition to the desired menu
                    return base.handleAction(item, action);
            }

            // Reached only by the "back mainmenu" case, so that action also gets the base menu's
            // handling.
            return base.handleAction(item, action);
        }

        public override void update(GameTime gameTime)
        {
            base.update(gameTime);

            //update any animated menu items
            for (int i = sprites.Count - 1; i >= 0; i--)
            {
                sprites[i].update(gameTime);

                if (sprites[i].state == MenuItemState.STATE_IDLE)
                    sprites.RemoveAt(i);
            }

            //wait for the delay before tallying score modifiers
            if (delayTimer.TotalMilliseconds > 0)
            {
                // Counts down until the value is zero or below; the frame that crosses it still
                // returns early.
                delayTimer -= gameTime.ElapsedGameTime;
                return;
            }

            switch (gameType)
            {
                // Survival tallies on every frame after the delay; other modes wait until "next"
                // has made the leaderboard visible.
                case GameType.SurvivalHorror:
                    UpdateScore();
                    return;

                default:
                    if (baseItem.children["leaderboard"].visible)
                        UpdateScore();

                    return;
            }
        }

        /// <summary>
        /// Runs as a small cycle driven by the row's visibility. While the row is hidden and
        /// modifiers remain, the first modifier is applied and the row is shown. Once the shown row
        /// is no longer busy, the score line is refreshed and the row hides over 500. The score
        /// line therefore lags the added value until the row's show transition ends.
        /// </summary>
        private void UpdateScore()
        {
            MenuItem item = baseItem.children["leaderboard"].children["modifier"];
            //tally any remaining modifiers one at a time
            if (!item.visible && SignedInPlayer.ScoreModifiers.Count > 0)
            {
                ScoreModifier modifier = SignedInPlayer.ScoreModifiers[0];
                SignedInPlayer.Score += modifier.Value;
                SignedInPlayer.ScoreModifiers.RemoveAt(0);
                // The text key is built from the enum name of Reason, so each reason needs a
                // matching "gameover_" entry.
                item.children["name"].text = XnaGame.Text["gameover_" + modifier.Reason.ToString()];
                // Only positive values get a plus sign; -20 shows as "-20", and 50 shows as "+50".
                item.children["value"].text = (modifier.Value > 0 ? "+" : "") + modifier.Value.ToString();
                item.prepare();
                item.show();
                return;
            }

            //is the score entry label no longer busy?
            if (item.IsShown() && !item.isBusy())
            {
                UpdatePlayer(SignedInPlayer, baseItem.children["leaderboard"].children["player_0"], true);
                item.hide(500);
            }
        }

        public override void render(SpriteBatch spriteBatch, float offset_x, float offset_y, int alpha)
        {
            base.render(spriteBatch, offset_x, offset_y, alpha);

            // Drawn after the base menu so they sit on top, with no offset and full alpha,
            // whatever the menu's own offset and alpha are.
            for (int i = 0; i < sprites.Count; i++)
            {
                MenuItem item = sprites[i];
                renderContent(spriteBatch, item, 0, 0, 255);
            }

        }

        public override void drawMenuItem(SpriteBatch spriteBatch, MenuItem menuItem, float x, float y, float alpha, float scale, float rotation)
        {
            // User icons are stretched to the item's size and tinted by colour times alpha; every
            // other item uses the default drawing.
            if (menuItem.name.CompareTo("usericon") == 0 && menuItem.image != null)
            {
                spriteBatch.Draw(menuItem.image, new Rectangle((int)x, (int)y, menuItem.getWidth(), menuItem.getHeight()), menuItem.color * alpha);
            }
            else
            {
                base.drawMenuItem(spriteBatch, menuItem, x, y, alpha, scale, rotation);
            }
        }
    }
}
