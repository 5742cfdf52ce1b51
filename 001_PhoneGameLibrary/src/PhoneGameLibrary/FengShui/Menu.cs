using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace FengShui {

	/// <summary>
	/// A screen of top-level items; state moves between transition in, idle and transition out.
	/// </summary>
	public class Menu {
		public const int STATE_TRANSITION_IN = 0;
		public const int STATE_IDLE = 1;
		public const int STATE_TRANSITION_OUT = 2;

		public const int SCROLL_AMT_THRESHOLD = 20;
		public const int SCROLL_VELOCITY_THRESHOLD = 100;

		public MenuSystem parent;
		public MenuItem selectedItem;
		public string name;
		public string title;
		public string text;

		public int prevTouchX;
		public int prevTouchY;
		public int touchDragX;
		public int touchDragY;
		public int state;
		public int style;
		public long touchVelocityX;
		public long touchVelocityY;
		public long touchStartTime;
		public long touchDuration;
		public bool isTouched;
		public bool visible;

		public List<MenuItem> items;
		public Dictionary<string, MenuItem> itemsKeyed;
		public Dictionary<string, object> localAssets;

		public Vector2 TouchStart { get; protected set;}

		public bool HandleCurrentTouch { get; set;}

		public bool IsIdle { get; protected set;}
		public bool IsDirty { get; protected set;}

		// Is this menu sleeping or not?
		public bool WasUnloaded { get; set; }
		public bool ShouldUnloadContent { get; set; }

		public ContentManager Content { get; protected set;}

		public Menu()
		{
			init ();
		}

		public Menu(MenuSystem parent, ContentManager content)
		{
			this.parent = parent;
			Content = content;
			init ();
		}

		private void init()
		{
			this.visible = false;

			this.ShouldUnloadContent = true;

			this.items = new List<MenuItem>();
			this.itemsKeyed = new Dictionary<string, MenuItem>();
			this.localAssets = new Dictionary<string, object>();
		}

		public virtual void preload(){}
		public virtual void LoadContent(ContentManager Content){}
		public virtual void hasLoaded(){}
		public virtual void initialize(){}
		public virtual void finished(){}

		public virtual MenuItem createMenuItem(string name) {
			return new MenuItem(name);
		}

		/// <summary>
		/// IsIdle is worked out afresh each frame and puts the menu in STATE_IDLE as soon as no
		/// item is busy. IsDirty only collects here; render clears it.
		/// </summary>
		public virtual void update(GameTime gameTime) {
			this.IsIdle = true;

			for (int i=0; i< this.items.Count; i++) {
				this.items[i].update(gameTime);

				if (items [i].isBusy ())
					this.IsIdle = false;

				this.IsDirty = this.IsDirty || items[i].IsDirty;
			}

			if (this.IsIdle)
				this.state = STATE_IDLE;
		}
        
        
        /// <summary>
        /// Tracks drag distance and velocity, then hit-tests the items in list order, first hit
        /// wins. Returns true when the action handler took the action or the item under the touch
        /// takes focus.
        /// </summary>
        public virtual bool handleTouch(TouchEvent touch) {
            
			switch (touch.type) {
			case TouchType.Press:
				this.isTouched = true;
				this.prevTouchX = touch.x;
				this.prevTouchY = touch.y;
				this.TouchStart = new Vector2 () { X = touch.x, Y = touch.y };
				this.touchStartTime = touch.time;
				this.touchDuration = 0;
				this.touchDragX = 0;
				this.touchDragY = 0;
				this.HandleCurrentTouch = true;
				break;

			case TouchType.Drag:
				// The drag is the total path length, not the net movement, so a finger moving back
				// and forth still counts.
				this.touchDragX += Math.Abs (touch.x - this.prevTouchX);
				this.touchDragY += Math.Abs (touch.y - this.prevTouchY);
				this.touchDuration = touch.time - this.touchStartTime;
				this.prevTouchX = touch.x;
				this.prevTouchY = touch.y;
				break;

			case TouchType.Release:
				this.isTouched = false;
                // Velocity is in 1/256 pixel per unit of touch time; Max with 1 keeps a press and
                // release at the same time from dividing by zero. 40 pixels over 100 gives 102,
                // just above SCROLL_VELOCITY_THRESHOLD.
                this.touchVelocityX = (this.touchDragX << 8) / Math.Max (this.touchDuration, 1);
				this.touchVelocityY = (this.touchDragY << 8) / Math.Max (this.touchDuration, 1);
				this.touchDuration = 0;
				break;
			}


			MenuItem previousTouchItem = this.selectedItem;

			// reset selected item
			this.selectedItem = null;
			bool handled = false;

			for (int i = 0; i<this.items.Count; i++) {
				MenuItem item = this.items[i];
				if (item.enabled && item.visible && item.alpha>0) {
					MenuItem touchedItem = item.handleTouch(touch, 0,0);
					if (touchedItem != null) {
						this.selectedItem = touchedItem;						
						break;
					}
				}
			}

			// True whenever either item is set, so an item that stays under the finger gets
			// lostFocus and then gotFocus on every event.
			if ((this.selectedItem == null && previousTouchItem != null) || (previousTouchItem == null && this.selectedItem != null) ||(this.selectedItem != null && previousTouchItem != null)) {
				if (previousTouchItem != null)
					previousTouchItem.lostFocus ();

				if (this.selectedItem != null)
					this.selectedItem.gotFocus ();
			}

			// if the touch was activating, see if there is an action
			if (touch.type == TouchType.Release && this.selectedItem != null) {
                // Focus is dropped on release before the action runs.
                this.selectedItem.lostFocus();

			    // UI 5.6: allow touch-move (sliding) to cancel selection
			    bool hasDragged = (touchDragX >= SCROLL_AMT_THRESHOLD) || (touchDragY >= SCROLL_AMT_THRESHOLD);
			    // Both thresholds look at the whole gesture, so a slow but long drag also cancels
			    // a selection inside a scrolling container.
			    bool hasMomentum = (touchVelocityX > SCROLL_VELOCITY_THRESHOLD) || (touchVelocityY > SCROLL_VELOCITY_THRESHOLD);

                // Block selection while the item is moving or when it's alpha is 0.
				if (HandleCurrentTouch && !this.selectedItem.isMoving && this.selectedItem.alpha > 0 && !this.selectedItem.isBusy()) {
					// prevent selection when moving inside a scrolling container
                    if (!this.selectedItem.hasScrollingParent() || (!hasDragged && !hasMomentum)) {
                        // handled takes the handler's answer here, but a focusable item still sets
                        // it to true below.
                        handled = parent.actionHandler(this, this.selectedItem, this.selectedItem.actions_select);
						
						// Notify of the fact that we got an item that supports further navigation (children, etc)
						// This is important because some views are built dynamically depending on the items the user selects.
                        this.itemWasActivated(this.selectedItem);
                    }
                }

			}

			// focusable items absorb all of the touch events
			if (this.selectedItem != null) {
				if (this.selectedItem.allowFocus) {
					handled = true;
				}
			}

			return handled;
		}

		public virtual void itemWasActivated(MenuItem item)
		{
			// Override in subclasses
		}

		// Handle a menu item action.
		// Return true if the action was handled
		public virtual bool handleAction(MenuItem item, string action) {
			// The prefixes are case and culture sensitive; "hideall " does not match "hide " since
			// the fifth character differs. An unknown item name is ignored but the action still
			// counts as handled.
			if (action.StartsWith ("show ")) {
				string name = action.Substring (5);
				show (name);
				return true;
			}

			if (action.StartsWith ("hide ")) {
				string name = action.Substring (5);
				hide (name);
				return true;
			}

			if (action.StartsWith ("hideall ")) {
				string name = action.Substring (8);
				hideChildren (name);
				return true;
			}

			return false;
		}


		public void show(string itemName) {
		if (this.itemsKeyed.ContainsKey (itemName)) {
				this.show (this.itemsKeyed [itemName]);
			}
		}

		public void show(MenuItem item) {
			item.show (0);
		}

		public void hide(string itemName) {
		if (this.itemsKeyed.ContainsKey (itemName)) {
				this.hide (this.itemsKeyed [itemName]);
			}
		}

		/// <summary>
		/// Hiding the focused item hands focus back to prevFocus, which also becomes the selected
		/// item.
		/// </summary>
		public void hide(MenuItem item) {
			if (item.hasFocus && item.prevFocus != null) {
				item.prevFocus.gotFocus ();
				this.selectedItem = item.prevFocus;
			}
			item.hide (0);
		}

		public void activate(MenuItem item) {
			// Runs nav_select through this menu's handleAction only, not through the parent's
			// action handler.
			this.handleAction (item, item.nav_select);
		}


		public void hideChildren(string name) {
			if (this.itemsKeyed.ContainsKey (name)) {
				this.itemsKeyed[name].hideChildren(0);
			}
		}
		
		/// <summary>
		/// Invisible items are left as they are and get no transition.
		/// </summary>
		public void startTransitionIn() {
			this.state = STATE_TRANSITION_IN;
			for (int i=0; i<this.items.Count; i++) {
				if (this.items[i].visible) {
					this.items[i].startTransitionIn(0);
				}
			}
		}

		public void startTransitionOut() {
			this.state = STATE_TRANSITION_OUT;
			for (int i=0; i<this.items.Count; i++) {
				if (this.items[i].visible)
					this.items[i].startTransitionOut(0);
			}
		}


		/// <summary>
		/// Items are drawn from last to first, so item 0 ends on top, matching handleTouch, which
		/// tests item 0 first. Dirty flags are cleared for invisible items too.
		/// </summary>
		public virtual void render(SpriteBatch spriteBatch, float offset_x, float offset_y, int alpha) {
			this.IsDirty = false;
			// check for child menu items
			for (int i = this.items.Count - 1; i >= 0; i--) {
				MenuItem item = items[i];
				if (item.visible) {
					this.renderContent (spriteBatch, item, offset_x, offset_y, alpha);
				}
				ResetDirty(item);
			}
		}

		private void ResetDirty(MenuItem item)
		{
			item.IsDirty = false;
			foreach (var childItem in item.children)
				ResetDirty(childItem);
		}

		public virtual void renderContent(SpriteBatch spriteBatch, MenuItem item, float offset_x, float offset_y, int alpha) {
			float x, y;
			x = item.dx + offset_x;
			y = item.dy + offset_y;

			// Rotate the item position around the parents center point 
		    int a = Math.Max(item.alpha, 0) * alpha / 255;

			float scale = 1;
			float rotation = item.rotation + item.rotation_dx;
            		
			// With a rotated parent the item's position is turned about the parent's centre, in
			// degrees, instead of being added directly.
			if (item.parent != null && (item.parent.rotation + item.parent.rotation_dx) != 0) {
				float centerX = item.parent.getWidth() / 2;
				float centerY = item.parent.getHeight() / 2;

				double parentAngle = item.parent.rotation + item.parent.rotation_dx;

				// convert the fengshui angle to radian
				double parentRadians = parentAngle * 2 * Math.PI / 360;

				double dx = (item.x - centerX);
				double dy = (item.y - centerY); // y is inverted in screen space

				// y grows downward, so a positive angle turns clockwise on screen: dx 10, dy 0
				// under a parent at 90 degrees ends 10 pixels below the centre.
				double origangle = Math.Atan2(dy, dx); // result is between -pi to + pi
				double r = Math.Sqrt(dx*dx+dy*dy);

				x += (float) (centerX + r * Math.Cos(origangle + parentRadians));
				y += (float) (centerY + r * Math.Sin(origangle + parentRadians));


			} else {
				x += item.x;
				y += item.y;
			}

			// HCENTER wins over RIGHT and VCENTER over BOTTOM, as in MenuItem.alignX and alignY.
			if ((item.alignment & Alignment.HCENTER) != 0) {
				x -= item.getWidth() / 2;
			} else if ((item.alignment & Alignment.RIGHT) != 0) {
				x -= (item.getWidth());
			}

			if ((item.alignment & Alignment.VCENTER) != 0) {
				y -= (item.getHeight() / 2);
			} else if ((item.alignment & Alignment.BOTTOM) != 0)
			{
				y -= item.getHeight();
			}

			GraphicsDevice device = spriteBatch.GraphicsDevice;

			// if mask is set, apply this items area as a mask for it's children

			Viewport viewport = device.Viewport;
			// The viewport on entry, restored after the tiles and children so their clipping does
			// not reach what is drawn next.
			Viewport prevClip = viewport;

		// a is the item's alpha scaled by the alpha passed in: 128 and 128 give 64, so 0.25 here.
		// A negative item alpha counts as 0.
		float alphaF = a / 255.0f;

			// The viewport can only be sized, so tiling clips to the part of the item on screen
			// and draws relative to that viewport's corner.
			if (item.tile) {

				// Do recursive subdivisions to crop pixels for each tile -- this is required because the viewport can only be resized, not have an offset
				// so the origin of each item is always X:0, Y:0 in it's window

				Rectangle itemBounds = new Rectangle (item.getX (), item.getY (), item.getWidth (), item.getHeight ());

				Rectangle intersection = Rectangle.Intersect(viewport.Bounds, itemBounds);


				// only draw when there is something to show in this item
				if (intersection.Width != 0 && intersection.Height != 0) {

					// build an inset viewport that acts as a clipping region
					spriteBatch.End();
					// Ending flushes what was queued under the old viewport; Begin with no
					// arguments restarts with default states, not those the caller began with.
					spriteBatch.Begin();
					device.Viewport = new Viewport (intersection);

					// The item's position relative to the clipped viewport; an item 30 pixels off
					// the left edge starts at -30.
					int itemX = itemBounds.X - intersection.X;
					int itemY = itemBounds.Y - intersection.Y;

					// draw tiles
					for (int yy = 0; yy < item.getHeight (); yy += item.contentSizeHeight) {
						// Both loops step by the content size, so contentSizeWidth and
						// contentSizeHeight must be above 0 here or the loops never end.
						for (int xx = 0; xx < item.getWidth (); xx += item.contentSizeWidth) {	
							drawMenuItem(spriteBatch, item, itemX + xx, itemY + yy, alphaF, scale, rotation);
						}
					}

					// give back the viewport this item was drawn in, so what follows is not clipped to the tiles
					spriteBatch.End();
					spriteBatch.Begin();
					device.Viewport = prevClip;
				}
			} else {
				drawMenuItem (spriteBatch, item, x, y, alphaF, scale, rotation);
			}

			// if this item has child menu items, draw them
			if (item.children.Count > 0) {
				// Children are drawn last to first, so the first child ends on top.
				for (int ii = item.children.Count - 1; ii >= 0; ii--) {
				
					// ensure we reset the viewport size
					Viewport currentClip = device.Viewport;
					// The batch is only flushed when a masked sibling actually changed the
					// viewport.
					if (currentClip.Bounds != prevClip.Bounds) {
						spriteBatch.End();
						spriteBatch.Begin();
					}
					device.Viewport = prevClip;

					// now we can render the childrem
					MenuItem child = item.children [ii];
					if (child.visible) {
						// Scroll offsets are fixed point with 8 fraction bits: scroll_x of -1280
						// moves children 5 pixels left. Children get the effective alpha a, so
						// fading a parent fades its subtree.
						int sx = (int)(item.scroll_x >> 8);
						int sy = (int)(item.scroll_y >> 8);
						float x2 = x;
						float y2 = y;

						// if this item masks, apply the clip area to this item
						if (item.mask) {
							// A masking item clips each child to the part of the item inside the
							// entry viewport and rebases coordinates on it; with nothing of the
							// item on screen its children are skipped.
							Rectangle itemBounds = new Rectangle (item.getX(), item.getY (), item.getWidth (), item.getHeight ());
							Rectangle intersection = Rectangle.Intersect(viewport.Bounds, itemBounds);

							// There is nothing to show in this item
							if(intersection.Width == 0 || intersection.Height == 0)
								continue;

							spriteBatch.End();
							spriteBatch.Begin();
							device.Viewport = new Viewport (intersection);
							x2 = itemBounds.X - intersection.X;
							y2 = itemBounds.Y - intersection.Y;
						}

						// children occupy the same coordinate system as parents
						this.renderContent (spriteBatch, child, x2 + sx, y2 + sy, a);
					}
				}


				// ensure we reset the viewport size
				if (device.Viewport.Bounds != prevClip.Bounds) {
					spriteBatch.End();
					spriteBatch.Begin();
				}
				device.Viewport = prevClip;
			}


			// if this is meant to scroll, and the content size exceed the viewable size
			// render a scrollbar
			if (item.scrolling) {
				// Only scrolling items whose content exceeds their size get a scrollbar;
				// renderScrollbar draws nothing unless a subclass overrides it.
				if (item.contentSizeWidth > item.getWidth() || item.contentSizeHeight > item.getHeight()) {
					renderScrollbar(spriteBatch, item, x, y, a);
				}
			}
		}


		/// <summary>
		/// alpha here runs from 0 to 1 and multiplies every channel of the colour, not only the
		/// alpha channel.
		/// </summary>
		public virtual void drawMenuItem (SpriteBatch spriteBatch,
			MenuItem item, 
			float x, float y, 
			float alpha, float scale, float rotation)
		{
			switch (item.type) {

			case MenuItemType.TYPE_IMAGE:

				Rectangle imageRect = item.image.Bounds;
				// An imageSrcRect with zero width or height means the whole texture.
				if (item.imageSrcRect.Width != 0 && item.imageSrcRect.Height != 0) {
					imageRect = item.imageSrcRect;
				}

				if (item.stretch) {
					spriteBatch.Draw (item.image,
						new Rectangle ((int)x, (int)y,item.getWidth(), item.getHeight()),
						imageRect,
						item.color * alpha,
						MathHelper.ToRadians(rotation), 
						Vector2.Zero,
						SpriteEffects.None,
						0);
				} else {
					// Drawing at the centre with the origin at half size keeps the top left at (x,
					// y) when unrotated and makes rotation turn about the middle.
					int halfWidth = item.image.Width / 2;
					int halfHeight = item.image.Height / 2;

					spriteBatch.Draw (item.image, new Vector2 (x + halfWidth, y + halfHeight), 
						imageRect, 
						item.color * alpha,
						MathHelper.ToRadians (rotation),
						new Vector2 (halfWidth, halfHeight),
						scale,
						SpriteEffects.None,
						0);
				}
				break;

			case MenuItemType.TYPE_PACKED:
			case MenuItemType.TYPE_BUTTON:

				// frame picks the column and animation the row of the pack.
				int halfWidth2 = item.pack.FrameWidth / 2;
				int halfHeight2 = item.pack.FrameHeight / 2;

				item.pack.Draw(spriteBatch, 
					new Vector2(x + halfWidth2, y+halfHeight2), 
					item.frame, 
					item.animation, 
					item.color * alpha,
					MathHelper.ToRadians(rotation),
					new Vector2(halfWidth2, halfHeight2), 
					scale, 
					SpriteEffects.None);
				break;

			case MenuItemType.TYPE_TEXT:
			case MenuItemType.TYPE_MARQUEE_TEXT:
			case MenuItemType.TYPE_WRAPPED_TEXT:

				// Text ignores scale and rotation.
				spriteBatch.DrawString(item.font, item.text, new Vector2(x, y), item.color * (alpha));
				break;
			}

		}

		public virtual void renderScrollbar(SpriteBatch spriteBatch,
		    MenuItem item, 
		    float offset_x, float offset_y, 
		    int alpha) {}
	}
}
