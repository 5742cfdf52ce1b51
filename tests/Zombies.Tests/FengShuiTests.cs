/*
 * Exercises the FengShui menu library on menu trees built by hand, without menu files. The tests
 * cover touch hit-testing and selection, actions routed through the MenuSystem, show and hide
 * transitions, cloning, ticker scrolling, and two drawing paths that need a live graphics device.
 * Item, Hidden and MenuWith build items and a menu as the reader would leave them, keying every
 * item by name so that actions can find it. The last test builds an .xnb byte stream by hand and
 * loads an image pack through ImagePackReader with a service that offers no device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Belvefen.Toolchain.ImagePacker;
using FengShui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Zombies.Tests
{
    public class FengShuiTests
    {
        static MenuItem Item(string name, int x, int y, int w, int h, string action = "")
        {
            // The action string goes in nav_select, the action that a tap on the item fires in
            // these tests.
            return new MenuItem(name) { x = x, y = y, placement_width = w, placement_height = h, nav_select = action };
        }

        // hidden as FengShuiReader leaves an item the data makes invisible
        static MenuItem Hidden(MenuItem item)
        {
            item.visible = false;
            item.isHidden = true;
            return item;
        }

        static Menu MenuWith(params MenuItem[] items)
        {
            // No game and an empty string table are enough for logic-only tests; 800 is also how
            // far right a slide-in starts, as the transition test shows.
            var menu = new Menu(new MenuSystem(null, null, new Dictionary<string, string>(), 800, 480), null);
            foreach (var item in items)
            {
                menu.items.Add(item);
                Key(menu, item);
            }
            return menu;
        }

        static void Key(Menu menu, MenuItem item)
        {
            // A name that is already keyed keeps its first item, so duplicate names do not throw.
            if (!menu.itemsKeyed.ContainsKey(item.name))
                menu.itemsKeyed.Add(item.name, item);
            // Children are keyed too, so actions can name nested items.
            foreach (var child in item.children)
                Key(menu, child);
        }

        // as MenuScreen sends a tap
        static void Tap(Menu menu, int x, int y)
        {
            // Press and release come 80 ms apart at the same point, so the release lands on the
            // pressed item.
            menu.handleTouch(new TouchEvent(x, y, TouchType.Press, 1000));
            menu.handleTouch(new TouchEvent(x, y, TouchType.Release, 1080));
        }

        static GameTime Ms(int ms)
        {
            // Only the elapsed time matters to the updates here; total time stays zero.
            return new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(ms));
        }

        [Fact]
        public void PressAndReleaseOverAButtonFiresItsAction()
        {
            // "toggle" is MenuSystem's action: Menu.handleAction declines it first
            var button = Item("button", 100, 50, 120, 40, "toggle panel");
            button.insertChild(0, Item("label", 10, 5, 100, 30));
            var panel = Hidden(Item("panel", 0, 0, 10, 10));
            var menu = MenuWith(button, panel);

            // (150, 70) lies inside the button's 120 by 40 box at (100, 50) and also over its
            // label, yet the button is what gets selected.
            Tap(menu, 150, 70);

            Assert.Same(button, menu.selectedItem);
            // The hidden panel was toggled on by the button's action.
            Assert.True(panel.IsShown());
        }

        [Fact]
        public void SelectActionFocusesItsItemOnAMenuWithNoneSelectedYet()
        {
            var target = Hidden(Item("target", 0, 0, 10, 10));
            var menu = MenuWith(Item("button", 100, 50, 120, 40), target);
            Assert.Null(menu.selectedItem);

            // Goes through the MenuSystem's handler the way a tap's action would; selecting also
            // focuses and reveals the hidden target.
            menu.parent.actionHandler(menu, null, "select target");

            Assert.Same(target, menu.selectedItem);
            Assert.True(target.hasFocus);
            Assert.True(target.IsShown());
        }

        [Fact]
        public void TouchesHitByScreenPositionAndMissOutsideAndHiddenItems()
        {
            var container = Item("container", 100, 50, 300, 200);
            var button = Item("button", 40, 30, 60, 20, "toggle panel");
            button.alignment = Alignment.HCENTER;
            container.insertChild(0, button);
            container.scroll_y = -(10 << 8);
            var panel = Hidden(Item("panel", 0, 0, 10, 10));
            var menu = MenuWith(container, panel);

            // x is 100 + 40 - 60 / 2 = 110, since HCENTER takes x as the centre; y is 50 + 30 - 10
            // = 70, since the scroll counts in 256ths of a pixel.
            Assert.Equal(new Rectangle(110, 70, 60, 20), button.Bounds);
            Assert.Same(button, container.handleTouch(new TouchEvent(115, 75, TouchType.Press, 0), 0, 0));
            // The button's own local coordinates miss, because hits are tested against screen
            // positions.
            Assert.Null(container.handleTouch(new TouchEvent(40, 30, TouchType.Press, 0), 0, 0));

            Tap(menu, 5, 5);
            Assert.Null(menu.selectedItem);
            Assert.False(panel.IsShown());

            // A hidden item no longer takes touches, so the tap that hit it before now selects
            // nothing.
            button.hide();
            Tap(menu, 115, 75);
            Assert.Null(menu.selectedItem);
            Assert.False(panel.IsShown());
        }

        [Fact]
        public void ShowAndHidePassThroughTheirTransitions()
        {
            var item = Item("panel", 0, 0, 10, 10);
            item.trans_out = TransitionStyle.TRANSITION_FADE;
            item.trans_out_duration = 200;
            item.trans_in = TransitionStyle.TRANSITION_SLIDE_LEFT;
            item.trans_in_delay = 100;
            item.trans_in_duration = 200;
            var menu = MenuWith(item);

            item.hide();
            // Hiding starts the 200 ms fade: the item still draws but already counts as not shown.
            Assert.Equal(MenuItemState.STATE_TRANSITION_OUT, item.state);
            Assert.True(item.visible);
            Assert.False(item.IsShown());
            menu.update(Ms(100));
            // Halfway through the fade, alpha is near half of 255.
            Assert.InRange(item.alpha, 100, 155);
            Assert.NotEqual(Menu.STATE_IDLE, menu.state);
            // At 200 ms the fade ends and the item turns invisible.
            menu.update(Ms(100));
            Assert.False(item.visible);
            Assert.Equal(MenuItemState.STATE_IDLE, item.state);
            item.visible = true;                    // as the HUD brings back its dice
            Assert.True(item.IsShown());
            Assert.Equal(255, item.alpha);
            item.visible = false;

            // The slide first waits out its 100 ms delay, so it sits 800 pixels to the right after
            // 100 ms, is mid-slide after 200 ms and is in place after 300 ms.
            item.show();
            Assert.True(item.isBusy());
            menu.update(Ms(100));
            Assert.Equal(800, item.dx);
            menu.update(Ms(100));
            Assert.InRange(item.dx, 1, 799);
            menu.update(Ms(100));
            Assert.Equal(0, item.dx);
            Assert.True(item.IsShown());
            Assert.Equal(Menu.STATE_IDLE, menu.state);

            // leaving the menu fades its items out but keeps them to come back
            menu.startTransitionOut();
            // The menu's own fade-out takes two 100 ms steps before the menu is idle again.
            menu.update(Ms(100));
            Assert.Equal(Menu.STATE_TRANSITION_OUT, menu.state);
            menu.update(Ms(100));
            Assert.Equal(Menu.STATE_IDLE, menu.state);
            Assert.Equal(0, item.alpha);
            // Alpha is 0 but the item still counts as shown: leaving the menu does not hide its
            // items.
            Assert.True(item.IsShown());

            // made invisible directly it is not hiding (the HUD checks so before it hides a button); made visible
            // again after its menu came back without it, it shows whole
            item.visible = false;
            Assert.False(item.isHidden);
            menu.startTransitionIn();
            item.visible = true;
            Assert.Equal(255, item.alpha);
        }

        class OwnItem : MenuItem
        {
            public OwnItem(string name) : base(name) { }
        }

        class OwnMenu : Menu
        {
            public override MenuItem createMenuItem(string name) { return new OwnItem(name); }
        }

        [Fact]
        public void CloneCopiesTheTreeThroughTheMenusItems()
        {
            var entry = Item("entry", 0, 40, 100, 30, "set loading");
            entry.insertChild(0, Item("name", 5, 5, 50, 20));
            var list = Item("list", 0, 0, 100, 100);
            list.insertChild(0, entry);

            // OwnMenu's factory makes every copied node, so both the copy and its child are
            // OwnItem.
            var copy = entry.clone(new OwnMenu());
            copy.children["name"].x = 9;

            Assert.IsType<OwnItem>(copy);
            Assert.IsType<OwnItem>(copy.children["name"]);
            // Copied children are parented to the copy, while the copy keeps the original's
            // parent.
            Assert.Same(copy, copy.children["name"].parent);
            Assert.Same(list, copy.parent);
            // The copy is deep: moving the copied child left the original at x 5.
            Assert.Equal(5, entry.children["name"].x);
            // nav_select is carried over as the first select action.
            Assert.Equal("set loading", copy.actions_select[0]);
        }

        [Fact]
        public void TickerTextScrollsLeftAndLeavesItsParentOnceOut()
        {
            var log = Item("log", 0, 0, 300, 20);
            var text = Item("event", 10, 0, 50, 20);
            text.type = MenuItemType.TYPE_TEXT;
            text.isAnimating = true;
            text.anim_speed = 100;
            text.marqueeLoop = false;
            log.insertChild(0, text);

            log.update(Ms(500));
            // At 100 pixels a second, 500 ms moves the text 50 pixels left, and its right edge
            // still sits at 10.
            Assert.Equal(-50, text.dx);
            Assert.Same(log, text.parent);
            // Another 200 ms brings dx to -70, which puts the right edge of the 10 + 50 pixel text
            // at -10, and the ticker drops it from its parent.
            log.update(Ms(200));
            Assert.Null(text.parent);
            Assert.Empty(log.children);

            // slower than a pixel a frame, it still scrolls at its speed: 30 pixels a second over sixty 16 ms frames
            var slow = Item("event", 10, 0, 50, 20);
            slow.type = MenuItemType.TYPE_TEXT;
            slow.isAnimating = true;
            slow.anim_speed = 30;
            log.insertChild(0, slow);
            for (int i = 0; i < 60; i++)
                log.update(Ms(16));
            // Sixty 16 ms frames make 960 ms, or 28.8 pixels at 30 a second, read as -28. At 0.48
            // pixels a frame, nothing would move unless the fractions carry over.
            Assert.Equal(-28, slow.dx);
        }

        [Fact]
        public void TiledItemWithoutChildrenGivesBackTheViewportForWhatFollows()
        {
            // Runs on the shared game so that a real graphics device exists.
            RunningGame.Instance.Do(() =>
            {
                GraphicsDevice device = RunningGame.Instance.Game.GraphicsDevice;
                Viewport whole = device.Viewport;
                var tiled = Item("tiled", 100, 50, 64, 32);
                var after = Item("after", 0, 0, 800, 480);
                tiled.type = after.type = MenuItemType.TYPE_PLACEMENT;
                tiled.tile = true;
                // The item tiles 32 by 32 content across its 64 by 32 area and has no children to
                // draw.
                tiled.contentSizeWidth = tiled.contentSizeHeight = 32;
                var menu = MenuWith(after, tiled);      // drawn last to first: the tiles, then the item after
                try
                {
                    using (var batch = new SpriteBatch(device))
                    {
                        batch.Begin();
                        menu.render(batch, 0, 0, 255);
                        // After the tiles are drawn, the viewport must be whole again for the item
                        // that is drawn next.
                        Assert.Equal(whole.Bounds, device.Viewport.Bounds);
                        batch.End();
                    }
                }
                finally
                {
                    // Restored even when the assertion fails, so later tests on the shared device
                    // start from the full viewport.
                    device.Viewport = whole;
                }
            });
        }

        [Fact]
        public void MenusSwitchedToTheBackBufferDrawThroughIt()
        {
            RunningGame.Instance.Do(() =>
            {
                Game game = RunningGame.Instance.Game;
                var menus = new MenuSystem(game, null, new Dictionary<string, string>(), 800, 480);
                // The test passes if the draw sequence below, in this order, runs without
                // throwing.
                menus.BackBuffer = true;
                using (var batch = new SpriteBatch(game.GraphicsDevice))
                {
                    menus.RenderBackBuffer(batch);
                    menus.BeginDraw(batch);
                    menus.Draw(batch);
                    menus.EndDraw(batch);
                }
            });
        }

        class NoDevice : IGraphicsDeviceService, IServiceProvider
        {
            /// <summary>
            /// A null device is enough because the pack below has no texture.
            /// </summary>
            public GraphicsDevice GraphicsDevice { get { return null; } }
            /// <summary>
            /// Declared only because the interface requires them; nothing here raises them.
            /// </summary>
            public event EventHandler<EventArgs> DeviceCreated, DeviceDisposing, DeviceReset, DeviceResetting;
            /// <summary>
            /// Answers only the graphics-device service that the ContentManager asks for.
            /// </summary>
            public object GetService(Type t) { return t == typeof(IGraphicsDeviceService) ? this : null; }
        }

        class XnbContent : ContentManager
        {
            readonly byte[] xnb;
            public XnbContent(byte[] xnb) : base(new NoDevice()) { this.xnb = xnb; }
            protected override Stream OpenStream(string assetName) { return new MemoryStream(xnb); }
        }

        [Fact]
        public void ImagePackFramesAreFoundByNameWithTheirSizes()
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write((byte)1);                       // the pack, read by reader 1
            w.Write((byte)0);                       // no texture
            w.Write(2); w.Write(40); w.Write(30); w.Write(16); w.Write(16);
            w.Write(3); w.Write("btn"); w.Write(2); w.Write(1); w.Write(""); w.Write(1); w.Write(1); w.Write("icon"); w.Write(1); w.Write(1);
            w.Write(4);
            w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(40); w.Write(30); w.Write(0); w.Write(0);
            w.Write(0x80 | 1); w.Write(0); w.Write(0); w.Write(0);       // a frame that reuses frame 0
            w.Write(0x80 | 1); w.Write(0); w.Write(0); w.Write(0);       // the unnamed image's, kept but not listed
            w.Write(0); w.Write(1); w.Write(40); w.Write(0); w.Write(16); w.Write(16); w.Write(2); w.Write(3);
            w.Flush();

            var head = new MemoryStream();
            var h = new BinaryWriter(head);
            // The standard XNB header: the magic letters, the 'd' platform, version 5 and no
            // flags.
            h.Write(new[] { (byte)'X', (byte)'N', (byte)'B', (byte)'d', (byte)5, (byte)0 });
            // Placeholder for the size, overwritten below once the total length is known.
            h.Write(0);
            // One type reader, named by its full type name and assembly, with version 0.
            h.Write((byte)1);
            h.Write(typeof(ImagePackReader).FullName + ", " + typeof(ImagePackReader).Assembly.GetName().Name);
            h.Write(0);
            h.Write((byte)0);                       // no shared resources
            h.Write(body.ToArray());
            byte[] xnb = head.ToArray();
            // The total length goes at byte 6, right after the six header bytes.
            BitConverter.GetBytes(xnb.Length).CopyTo(xnb, 6);

            // The asset name matters only to the ContentManager; XnbContent serves the same bytes
            // for any name.
            ImagePack pack = new XnbContent(xnb).Load<ImagePack>("menus/test_pack");

            Assert.Equal(new[] { "btn", "icon" }, new List<string>(pack.Keys).ToArray());
            // The unnamed image counts toward PackCount, though Keys lists only the two named
            // images.
            Assert.Equal(3, pack.PackCount);
            Assert.Equal(2, pack["btn"].FramesWide);
            Assert.Equal(40, pack["btn"].FrameWidth);
            Assert.Equal(30, pack["btn"].Frames[1].Height);
            Assert.Equal(16, pack["icon"].FrameWidth);
            Assert.Equal(new Point(3, 2), pack["icon"].Frames[0].Offset);
        }
    }
}
