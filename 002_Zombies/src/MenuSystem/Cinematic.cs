using System;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Belvefen.Zombies.Game;
using FengShui;

namespace Belvefen.Zombies.MenuSystem
{
    /// <summary>
    /// Plays a cutscene on the menu background screen, then goes on to the next menu.
    /// </summary>
    internal class Cinematic : DefaultMenu
    {
        /// <summary>
        /// The menu to switch to once the cutscene ends.
        /// </summary>
        private Menu nextMenu;

        /// <summary>
        /// Drawn over the cutscene (dialog bubbles, "Game Over" text); set by the cutscenes.
        /// </summary>
        public Action<SpriteBatch> RenderOverlay { get; set; }

        public Cinematic(ZombiesMenuSystem menu, ContentManager content) : base(menu, content)
        {
            FadeScreen = false;
        }

        public void QueueCinematic(Cinematics cinematic, Menu next, Player player)
        {
            MenuBackgroundScreen background = XnaGame.MenuBackgroundScreen;

            nextMenu = next;
            background.CinematicMenu = this;

            // A value not listed here starts no cutscene, but nextMenu and CinematicMenu are still
            // set.
            switch (cinematic)
            {
                case Cinematics.Intro:
                    background.StartIntro(player);
                    break;
                case Cinematics.HelipadWin:
                    background.StartHelipadWinCutscene(player);
                    break;
                case Cinematics.ZombieKills:
                case Cinematics.ZombieGenocide:
                    // Both kill cinematics use one cutscene; the flag picks the genocide variant.
                    background.StartZombieKillCutscene(player, cinematic == Cinematics.ZombieGenocide);
                    break;
                case Cinematics.SurvivalDeath:
                    background.StartSurvivalDeathCutscene(player);
                    break;
            }
        }

        public void EndCinematic()
        {
            // Ends the cutscene (the intro's end starts the game) and hides the background screen
            XnaGame.MenuBackgroundScreen.End();
            // The background screen is ended before the next menu is set.
            parent.set(nextMenu);
        }

        public override bool HandleBackKey()
        {
            // Back is never handled during a cinematic; false means "not handled", as in
            // DefaultMenu.
            return false;
        }

        public override void render(SpriteBatch spriteBatch, float offset_x, float offset_y, int alpha)
        {
            base.render(spriteBatch, offset_x, offset_y, alpha);

            // Drawn after the menu items so it appears on top; with no overlay set, nothing extra
            // is drawn.
            if (RenderOverlay != null)
            {
                RenderOverlay(spriteBatch);
            }
        }
    }
}
