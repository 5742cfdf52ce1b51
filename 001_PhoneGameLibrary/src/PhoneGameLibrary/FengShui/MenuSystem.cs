/*
 * Manages a stack of menus, loading each menu's definition through the content pipeline and
 * resolving every item's image, packed image or font from menu-local, shared or newly loaded
 * assets. set and back only record the target in nextMenu and start the current menu's transition
 * out. Once that menu reports idle, process finishes and unloads it, reloads the incoming menu if
 * its content was dropped, and transitions it in. Item actions go through actionHandler to the
 * menu and to handleAction's string commands. Drawing renders the menus directly or through a
 * render target redrawn only when dirty.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Belvefen.Toolchain.ImagePacker;

namespace FengShui
{
    /// <summary>
    /// Push and Pop let a List act as the menu stack, with its end as the top.
    /// </summary>
    internal static class ExtensionMethods
    {
        /// <summary>
        /// Add an item to the end of a <see cref="List{T}"/>.
        /// </summary>
        /// <typeparam name="T">The type of elements contained in the list.</typeparam>
        /// <param name="theList">The list to which you want to add an item.</param>
        /// <param name="item">The item you want to add to the list.</param>
        public static void Push<T>(this List<T> theList, T item)
        {
            theList.Add(item);
        }

        /// <summary>
        /// Remove and return the last item in a <see cref="List{T}"/>.
        /// </summary>
        /// <typeparam name="T">The type of elements contained in the list.</typeparam>
        /// <param name="theList">The list from which you want to remove and return an item.</param>
        /// <returns>The item at the end of the list.</returns>
        public static T Pop<T>(this List<T> theList)
        {
            // On an empty list Count - 1 is -1 and the indexer throws ArgumentOutOfRangeException,
            // so callers check Count first.
            T result = theList[theList.Count - 1];
            theList.RemoveAt(theList.Count - 1);
            return result;
        }
    }

    public class MenuSystem
    {
        /// <summary>
        /// Static, so every MenuSystem shares them; the constructor and the Width and Height
        /// properties write to these.
        /// </summary>
        public static int SCREEN_W;
        public static int SCREEN_H;

        /// <summary>
        /// Starts true so the first RenderBackBuffer call draws; processMenu ORs in each menu's
        /// flag and Render clears it.
        /// </summary>
        private bool IsDirty = true;
        private bool backBuffer;
        // switched on after construction (the game is known by then): the menus are then drawn through a render target
        public bool BackBuffer {
            get { return backBuffer; }
            set {
                backBuffer = value;
                // The target is created once, at the presentation bounds and formats, the first
                // time back buffering is enabled; disabling it later keeps the target.
                if (value && RenderTarget == null)
                    RenderTarget = new RenderTarget2D(Game.GraphicsDevice, Game.GraphicsDevice.PresentationParameters.Bounds.Width, Game.GraphicsDevice.PresentationParameters.Bounds.Height, false, Game.GraphicsDevice.PresentationParameters.BackBufferFormat, Game.GraphicsDevice.PresentationParameters.DepthStencilFormat);
            }
        }
        private RenderTarget2D RenderTarget;

        public int Width {
            get { return MenuSystem.SCREEN_W; }
            set { MenuSystem.SCREEN_W = value; }
        }
        public int Height {
            get { return MenuSystem.SCREEN_H; }
            set { MenuSystem.SCREEN_H = value; }
        }

        public string AssetPath {
            get;
            set;
        }

        public Game Game {
            get;
            protected set;
        }
        public ContentManager Content {
            get;
            protected set;
        }

        public Menu currentMenu;
        /// <summary>
        /// A non-null nextMenu means a swap is pending; process makes it current once the current
        /// menu is idle.
        /// </summary>
        public Menu nextMenu;

        public Dictionary<string, string> Text {
            get;
            protected set;
        }

        /// <summary>
        /// Shared assets keyed by name, checked after a menu's localAssets and before loading from
        /// content.
        /// </summary>
        public Dictionary<string, object> assets;
        /// <summary>
        /// Menu stack, bottom first; Render draws its visible menus beneath currentMenu.
        /// </summary>
        public List<Menu> previousMenus;

        public MenuSystem(Game game, ContentManager content, Dictionary<string, string> text, int width, int height)
        {
            init();

            Game = game;
            Text = text;
            Content = content;

            MenuSystem.SCREEN_W = width;
            MenuSystem.SCREEN_H = height;
        }

        private void init()
        {
            previousMenus = new List<Menu>();
            assets = new Dictionary<string, object>();
        }

        public virtual void preloadAssets()
        {
        }
        
        public virtual Menu createMenu(string name)
        {
            // Each menu gets its own ContentManager, which lets unload drop one menu's assets
            // without touching the shared Content.
            ContentManager local_content = new ContentManager(Game.Services, "Content");

            return new Menu(this, local_content);
        }
        
        public Menu load(string menu_name)
        {
            Menu loadedMenu = createMenu(menu_name);
            loadedMenu.name = menu_name;
            loadedMenu.preload();

            // The definition comes through the shared Content from AssetPath plus the name
            // ("menus/" and "main" give "menus/main"); its items are copied into fresh items of
            // the new menu.
            MenuData data = Content.Load<MenuData>(AssetPath + menu_name);
            lock (loadedMenu.Content)
            {
                loadedMenu.LoadContent(loadedMenu.Content);
            
				for(int i = 0; i < data.items.Count; i++) {
	                MenuItem li = data.items[i];
	                MenuItem item = loadedMenu.createMenuItem(li.name);
	                item.copy(loadedMenu, li);
	                loadedMenu.items.Add(item);
	
	                loadMenuItem(loadedMenu, item);
	            }
            }
            
            // Every item is loaded and registered before any is prepared.
            foreach(MenuItem item in loadedMenu.items) {
            	item.prepare();
            }

            loadedMenu.hasLoaded();

            if (loadedMenu.selectedItem != null)
                loadedMenu.selectedItem.gotFocus();

            return loadedMenu;
        }

        private void loadMenuItem(Menu menu, MenuItem item)
        {
            #region load contents

            if(!menu.itemsKeyed.ContainsKey(item.name))
                menu.itemsKeyed.Add(item.name, item);

            // An item without an asset name becomes a placement and loads nothing.
            if (item.img_name == null || item.img_name.Length == 0)
                item.type = MenuItemType.TYPE_PLACEMENT;

            try
            {
                switch (item.type)
                {
                    case MenuItemType.TYPE_IMAGE:
                        // Assets resolve in order: the menu's localAssets, then the shared assets,
                        // then a load from AssetPath through the menu's own ContentManager.
                        if (menu.localAssets.ContainsKey(item.img_name))
                            item.image = (Texture2D)menu.localAssets[item.img_name];
                        else if (this.assets.ContainsKey(item.img_name))
                            item.image = (Texture2D)this.assets[item.img_name];
                        else
                            item.image = menu.Content.Load<Texture2D>(this.AssetPath + item.img_name);
                        break;

                    case MenuItemType.TYPE_PACKED:
                    case MenuItemType.TYPE_BUTTON:
                        if (menu.localAssets.ContainsKey(item.img_name))
                            item.pack = (PackedImage)menu.localAssets[item.img_name];
                        else if (this.assets.ContainsKey(item.img_name))
                            item.pack = (PackedImage)this.assets[item.img_name];
                        else
                            item.pack = menu.Content.Load<ImagePack>(this.AssetPath + item.img_name)[0];
                        
                        break;

                    case MenuItemType.TYPE_TEXT:
                    case MenuItemType.TYPE_MARQUEE_TEXT:
                    case MenuItemType.TYPE_WRAPPED_TEXT:
                        if (menu.localAssets.ContainsKey(item.img_name))
                            item.font = (SpriteFont)menu.localAssets[item.img_name];
                        else if (this.assets.ContainsKey(item.img_name))
                            item.font = (SpriteFont)this.assets[item.img_name];
                        else
                            item.font = menu.Content.Load<SpriteFont>(this.AssetPath + item.img_name);

                        // Text set by the definition wins; otherwise an empty text_key gives "", a
                        // known key its entry in Text, and an unknown key "title" gives "missing
                        // [title]!!!".
                        if (item.text == null || item.text.Length <= 0)
                        {

                            if(item.text_key.Length == 0)
                            {
                                item.text = "";
                            }
                            else
                            {
                                if (this.Text.ContainsKey(item.text_key))
                                {
                                    item.text = this.Text[item.text_key];
                                }
                                else
                                {
                                    item.text = "missing [" + item.text_key + "]!!!";
                                }
                            }
                        }

                        break;
                }
            }
            catch (Exception)
            {
                // Any failure above, such as a missing asset, a wrong cast from a shared asset or
                // a null text_key, demotes the item to a placement so the rest of the menu still
                // loads.
                item.type = MenuItemType.TYPE_PLACEMENT;
            }

            #endregion

            #region load children elements

            for (int i = 0; i < item.children.Count; i++)
            {
                MenuItem ci = item.children[i];
                loadMenuItem(menu, ci);
                
                if(!item.children.ContainsKey(ci.name))
                    item.children.Add(ci);
            }

            #endregion

            // Measuring comes last, after the item's own asset and all of its children are
            // resolved.
            item.measure();
        }

        public void unload(Menu menu)
        {
        	// Only menus flagged to unload and owning a separate ContentManager are unloaded;
        	// WasUnloaded tells process to reload the menu if it becomes current again.
        	if (menu.ShouldUnloadContent && menu.Content != Content) {
                menu.WasUnloaded = true;
                menu.Content.Unload();
        	}
        }

        public void push(string menu_name)
        {
            #region push a child/dependent menu

            // Unlike set, push swaps at once: no transition, no initialize call, and the old menu
            // is stacked beneath the new one.
            Menu newMenu = load(menu_name);

            if (currentMenu != null)
            {
                previousMenus.Push(currentMenu);

                currentMenu = newMenu;
            }
            else
            {
                currentMenu = newMenu;
            }

            #endregion
        }

        public void set(string menu_name)
        {
            set(load(menu_name));
        }

        public void set(Menu menu)
        {
            // With a menu showing, the old one is stacked and starts its transition out; process
            // performs the swap when that finishes.
            if (currentMenu != null)
            {
                previousMenus.Push(currentMenu);

                nextMenu = menu;

                currentMenu.startTransitionOut();
            }

            else
            {
                currentMenu = menu;
                menu.initialize();
                currentMenu.startTransitionIn();
            }
        }

        public void back()
        {
            #region replace currentScreen with next screen in the stack

            if (previousMenus.Count > 0)
            {
                
                // The current menu is not stacked, so after its transition it is dropped; an empty
                // stack does nothing.
                nextMenu = previousMenus.Pop();

                currentMenu.visible = true;
                currentMenu.startTransitionOut();
            }

            #endregion
        }

        public void back(string menu_name)
        {
            #region go back to named menu

            if (previousMenus.Count > 0)
            {
                nextMenu = previousMenus.Pop();

                // Pops until the name matches or the stack is empty: with stack A, B, C (C on
                // top), back("A") pops C, B, A, and an unknown name also ends at A.
                while (previousMenus.Count > 0 && nextMenu.name.CompareTo(menu_name) != 0)
                {
                    nextMenu = previousMenus.Pop();
                }

                if (nextMenu != null)
                {
                    currentMenu.visible = true;
                    currentMenu.startTransitionOut();
                }
            }

            #endregion
        }

#region EXTERNAL EVENT HANDLING

        public virtual void process(GameTime gameTime)
        {
            bool transition_complete = true;

            if (currentMenu != null)
            {
                transition_complete = processMenu(gameTime, currentMenu);
                if (nextMenu != null)
                {
                    // True once the current menu is idle, meaning its transition out has finished.
                    if (transition_complete)
                    {
                        currentMenu.visible = false;
                        currentMenu.finished();
                        this.unload(currentMenu);

                        // A menu unloaded while it sat on the stack gets its content and existing
                        // items reloaded and re-prepared in place.
                        if(nextMenu.WasUnloaded) {
                            nextMenu.WasUnloaded = false;
                            nextMenu.LoadContent(nextMenu.Content);
                            for(int i = 0; i < nextMenu.items.Count; i++) {
                                this.loadMenuItem(nextMenu, nextMenu.items[i]);
                            }
                            foreach(MenuItem item in nextMenu.items) {
                            	item.prepare();
                            }
                        }

                        // The incoming menu is initialized each time it becomes current; clearing
                        // nextMenu last ends the pending swap.
                        nextMenu.initialize();

                        currentMenu = nextMenu;

                        currentMenu.startTransitionIn();

                        nextMenu = null;
                    }
                }
            }
        }

        public virtual bool processMenu(GameTime gameTime, Menu menu)
        {
            menu.update(gameTime);

            IsDirty |= menu.IsDirty;

            return (menu.state == Menu.STATE_IDLE);
        }
		
		public virtual bool handleTouch(TouchEvent touch)
        {
            // Requires a current menu; with none this throws NullReferenceException.
            return currentMenu.handleTouch(touch);
        }
        
        public bool actionHandler(Menu menu, MenuItem sourceItem, string action)
        {
            bool triggerable = false;
            // Both the menu and the system handle a single action, and it counts as handled if
            // either returns true.
            if (menu.handleAction(sourceItem, action))
                triggerable = true;
            if (handleAction(menu, sourceItem, action))
                triggerable = true;
            return triggerable;
        }

        public bool actionHandler(Menu menu, MenuItem sourceItem, string[] actions)
        {
            bool triggerable = false;
            for (int i = 0; i < actions.Length; i++)
            {
                string action = actions[i];
                // In the list form the system handler runs only for actions the menu did not
                // handle; the result is true if any action was handled.
                if (menu.handleAction(sourceItem, action))
                    triggerable = true;
                else if (handleAction(menu, sourceItem, action))
                    triggerable = true;
            }
            return triggerable;
        }

        public virtual bool handleAction(Menu menu, MenuItem sourceItem, string action)
        {
            // "back" alone returns one menu; "back main" skips the space via Substring(5) and goes
            // back to the menu named "main".
            if (action.StartsWith("back"))
            {
                if (action.Length > 5)
                {
                    string menu_name = action.Substring(5);
                    this.back(menu_name);
                }
                else
                {
                    this.back();
                }
                return true;
            }
            else if (action.StartsWith("set "))
            {
                string menu_name = action.Substring(4);
                this.set(this.load(menu_name));
                return true;
            }
            else if (action.StartsWith("toggle "))
            {
                string item_name = action.Substring(7);
                // The text after "toggle " (7 characters) names an item of the current menu.
                MenuItem item = menu.itemsKeyed[item_name];
                if (item != null)
                {
                    if (item.isHidden)
                        item.show(0);
                    else
                        item.hide(0);
                }
                return true;
            }
            else if (action.StartsWith("select "))
            {
                string item_name = action.Substring(7);
                MenuItem item = menu.itemsKeyed[item_name];
                if (item != null)
                {
                    // prevFocus keeps the previously selected item before focus moves; an
                    // invisible target is shown through the menu.
                    item.prevFocus = menu.selectedItem;
                    if (menu.selectedItem != null)
                        menu.selectedItem.lostFocus();
                    item.gotFocus();
                    menu.selectedItem = item;
                    if(!item.visible)
                    	menu.show(item);
                }
                return true;
            }
            else if (action == "activate")
            {
                // Runs the selected item's select actions through the list form of actionHandler,
                // so a selected item is needed.
                return actionHandler(menu, menu.selectedItem, menu.selectedItem.actions_select);
            }
            return false;
        }

#endregion

#region RENDERING

		public virtual void BeginDraw(SpriteBatch spriteBatch)
		{
			spriteBatch.Begin();
		}
		
        public virtual void Draw(SpriteBatch spriteBatch)
        {
			// In back-buffer mode only the cached target is drawn, so RenderBackBuffer must have
			// run first to fill it.
			if(this.BackBuffer)
				spriteBatch.Draw(this.RenderTarget, Vector2.Zero, Color.White);
            else
            	this.Render(spriteBatch);
        }
        
        /// <summary>
        /// Renders the back buffer.
        /// </summary>
        public void RenderBackBuffer(SpriteBatch spriteBatch)
        {
			// Switches the render target and runs its own Begin/End, so call it outside
			// BeginDraw/EndDraw; it redraws only when marked dirty.
			if(this.IsDirty)
			{
				spriteBatch.GraphicsDevice.SetRenderTarget(this.RenderTarget);
				spriteBatch.Begin();
				this.Render(spriteBatch);
				spriteBatch.End();
				spriteBatch.GraphicsDevice.SetRenderTarget(null);
			}
        }

		public virtual void Render(SpriteBatch spriteBatch)
		{
			// Visible stacked menus are drawn bottom first, then the current menu on top.
			for (int p = 0; p < previousMenus.Count; p++)
            {
                Menu menu = previousMenus[p];
                if (menu.visible)
                    menu.render(spriteBatch, 0, 0, 0xFF);
            }

            if (currentMenu != null)
                currentMenu.render(spriteBatch, 0, 0, 0xFF);
			
			this.IsDirty = false;
		}
		
		public virtual void EndDraw(SpriteBatch spriteBatch)
		{
			spriteBatch.End();
		}
		
#endregion
    }
}
