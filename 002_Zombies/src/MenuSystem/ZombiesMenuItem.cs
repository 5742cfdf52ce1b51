/*
 * Extends the base menu item with an integer slot that starts at -1 and a text stroke of width 2
 * shown while a focusable item holds focus.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using FengShui;

namespace Belvefen.Zombies.MenuSystem
{
    class ZombiesMenuItem : MenuItem
    {
        public int intValue;

        public ZombiesMenuItem() { init(); }

        public ZombiesMenuItem(string name) : base(name) { init(); }

        private void init() {
            intValue = -1;
        }

        public override void prepare()
        {
            base.prepare();
        }

        public override void gotFocus()
        {
            base.gotFocus();
            if (allowFocus) {
                stroke_width = 2;
            }
        }

        public override void lostFocus()
        {
            // Checked before base.lostFocus runs, so an item that never had focus keeps its stroke
            // width.
            if (hasFocus && allowFocus) {
                stroke_width = 0;
            }
            base.lostFocus();
        }

        public override void copy(Menu menu, MenuItem item)
        {
            // Copying from a plain MenuItem leaves this item's intValue unchanged.
            if (item is ZombiesMenuItem) {
                ZombiesMenuItem zitem = (ZombiesMenuItem)item;
                intValue = zitem.intValue;
            }
            base.copy(menu, item);
        }

    }
}
