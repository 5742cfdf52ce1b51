/*
 * Each MenuItem is one node of a menu tree. It holds the layout, transition, animation and
 * navigation data read for it, and the runtime state it is drawn with: content, alpha, offsets,
 * rotation and scroll. update() advances the node's own transition, rotation, frame animation or
 * marquee scroll, then recurses into its children. show and hide only start a transition, and the
 * transition finishes through later update calls. Positions are resolved up the parent chain,
 * adding each parent's scroll, while prepare and measure size the tree from the leaves up.
 * handleTouch walks the tree down to find the deepest item that takes a touch, and scrolls any
 * scrolling items it passes on the way.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Belvefen.Toolchain.ImagePacker;

namespace FengShui {

	public class MenuItem {
		// data read by FengShuiReader, in reading order
		public string name;
		public bool initialVisibility;
		private bool _visible;
		// set directly by the menus as often as through show/hide: made visible, an item is no longer hiding and shows whole
		// (a menu's transition out leaves its items at alpha 0); made invisible, it keeps isHidden, which hide() alone sets
		public bool visible { get { return _visible; } set { if (value) { isHidden = false; if (!_visible) alpha = 255; } _visible = value; } }
		public bool enabled;
		public bool mask;
		public bool allowFocus;
		public bool scrolling;
		public MenuItemType type;
		public string text_key = "";
		public bool isHidden;
		public TransitionStyle trans_in;
		public long trans_in_delay;
		public long trans_in_duration;
		public TransitionStyle trans_out;
		public long trans_out_delay;
		public long trans_out_duration;
		public short bounce_amt;
		public bool isAnimating;
		public int anim_delay;
		public int anim_loop_delay;
		public int anim_speed;
		public int rotation_speed;
		public string nav_up = "", nav_right = "", nav_down = "", nav_left = "", nav_select = "", softkey1 = "", softkey2 = "";
		public int placement_x;
		public int x;
		public int placement_y;
		public int y;
		public int placement_width;
		public int placement_height;
		public Alignment alignment;
		public short anchor;
		public int rotation;
		public int initial_rotation;
		public bool stretch;
		public bool tile;
		public bool isPriceless;
		public Color color = Color.White;
		public Color stroke_color;
		public int stroke_width;
		public string img_name = "";

		/// <summary>
		/// Children are reached both by index and by name (removeChild uses TryGetValue). Each
		/// child's parent field points back here.
		/// </summary>
		public MenuItemCollection children = new MenuItemCollection();
		public MenuItem parent;

		// runtime state
		public Texture2D image;
		public Rectangle imageSrcRect;
		public PackedImage pack;
		public SpriteFont font;
		private string _text;
		// a wrapped text item wraps whatever it is given (the HUD sets card texts and shows them without prepare)
		public string text { get { return _text; } set { _text = value != null && type == MenuItemType.TYPE_WRAPPED_TEXT && font != null && placement_width > 0 ? wrap(value) : value; } }
		public int frame;
		public int animation;
		public int numFrames = 1;
		public bool marqueeLoop = true;

		public MenuItemState state = MenuItemState.STATE_IDLE;
		public int alpha = 255;
		public int toAlpha = 255;
		public int dx;
		public int dy;
		public float rotation_dx;
		/// <summary>
		/// scroll_x and scroll_y are fixed point with 8 fraction bits. Scrolling clamps them
		/// between minus the overflow and 0. For example, content 500 wide in a 200-wide item gives
		/// a range of -(300 &lt;&lt; 8) to 0.
		/// </summary>
		public long scroll_x;
		public long scroll_y;
		public int contentSizeWidth;
		public int contentSizeHeight;

		public bool hasFocus;
		public MenuItem prevFocus;
		public bool isMoving;
		/// <summary>
		/// This is set by transitions, rotation, animation and scrolling. Nothing in this class
		/// clears it.
		/// </summary>
		public bool IsDirty { get; set; }

		// current transition
		private bool transIn;
		/// <summary>
		/// When transMove is set, stepTransition runs a TransitionTo move (x, y and alpha).
		/// Otherwise it applies transStyle's slide, fade or snap through dx, dy and alpha.
		/// </summary>
		private bool transMove;
		private TransitionStyle transStyle;
		private TransitionEffect transEffect;
		private long transTime, transDelay, transDuration;
		private int fromX, fromY, toX, toY, fromAlpha;

		private float rotFrom, rotTo;
		private long rotTime, rotDuration;

		private AnimationStyle animStyle;
		private int animLoops;
		private long animTime;
		/// <summary>
		/// marqueeRest holds speed times milliseconds not yet turned into whole pixels, so it stays
		/// below 1000 after each step.
		/// </summary>
		private long marqueeRest;

		/// <summary>
		/// A drag scrolls only when the press that began it landed inside this scrolling item.
		/// </summary>
		private bool touched;
		private int touchX, touchY;

		public MenuItem() {
			this.enabled = true;
			this.visible = true;
			this.initialVisibility = true;
		}

		public MenuItem(string name) : this() {
			this.name = name;
		}

		// The action strings this item fires when selected (the data holds one, in nav_select)
		public string[] actions_select {
			// A new array is built on each read. handleTouch uses its Length to decide whether a
			// plain item can be hit.
			get { return (nav_select == null || nav_select.Length == 0) ? new string[0] : new string[] { nav_select }; }
		}

		public long TransitionTimeRemaining {
			// This counts delay plus duration minus elapsed time. For example, delay 100, duration
			// 300 and 250 ms elapsed leave 150. TransitionTo moves count too, because they also
			// leave the idle state, but RotateTo does not.
			get { return state == MenuItemState.STATE_IDLE ? 0 : Math.Max(0, transDelay + transDuration - transTime); }
		}

		public Rectangle Bounds {
			get { return new Rectangle(getX(), getY(), getWidth(), getHeight()); }
		}

		#region show / hide and transitions

		// (re)starts the transition in, also on an item made visible already (GamesListMenu staggers its entries so)
		public void show(int delay = 0) {
			this.visible = true;
			startTransitionIn(delay);
		}

		public void hide(int delay = 0) {
			// A second hide while the item is already hiding, or a hide on an invisible item, is
			// ignored, so the running transition out is not restarted.
			if (!this.visible || this.isHidden)
				return;
			this.isHidden = true;
			// the children go with their parent's alpha and offset
			beginTransition(false, trans_out, trans_out_delay + delay, trans_out_duration);
		}

		public bool IsShown() {
			return this.visible && !this.isHidden;
		}

		public void hideChildren(int delay) {
			for (int i = 0; i < children.Count; i++)
				children[i].hide(delay);
		}

		public bool isBusy() {
			// A rotation in progress does not make the item busy; only a non-idle state does, here
			// or in any visible descendant.
			if (this.state != MenuItemState.STATE_IDLE)
				return true;
			for (int i = 0; i < children.Count; i++) {
				if (children[i].visible && children[i].isBusy())
					return true;
			}
			return false;
		}

		public void startTransitionIn(int delay) {
			beginTransition(true, trans_in, trans_in_delay + delay, trans_in_duration);
			for (int i = 0; i < children.Count; i++) {
				// Children that are invisible or hiding are skipped, so an item hidden on its own
				// stays hidden when its parent transitions.
				if (children[i].visible && !children[i].isHidden)
					children[i].startTransitionIn(delay);
			}
		}

		public void startTransitionOut(int delay) {
			beginTransition(false, trans_out, trans_out_delay + delay, trans_out_duration);
			for (int i = 0; i < children.Count; i++) {
				if (children[i].visible && !children[i].isHidden)
					children[i].startTransitionOut(delay);
			}
		}

		private void beginTransition(bool transIn, TransitionStyle style, long delay, long duration) {
			this.transIn = transIn;
			// Starting a style transition abandons any TransitionTo move in progress, and x and y
			// stay where that move had taken them.
			this.transMove = this.isMoving = false;
			this.transStyle = style;
			this.transDelay = Math.Max(0, delay);
			this.transDuration = Math.Max(0, duration);
			this.transTime = 0;
			this.state = transIn ? MenuItemState.STATE_TRANSITION_IN : MenuItemState.STATE_TRANSITION_OUT;
			this.IsDirty = true;
			// Stepping by 0 applies the starting pose at once, for example a full-screen offset or
			// alpha 0. Without it, the item would be drawn at its old pose until the next update.
			// With no delay and no duration, p is already 1 here and the transition finishes
			// immediately.
			stepTransition(0);
		}

		/// <summary>
		/// This moves x and y themselves, not dx and dy, and keeps the alpha unless a caller
		/// changes toAlpha afterwards. It does not step the transition, so nothing moves until the
		/// next update.
		/// </summary>
		public void TransitionTo(TransitionEffect effect, int x, int y, int delay, int duration) {
			this.transMove = true;
			this.transEffect = effect;
			this.fromX = this.x;
			this.fromY = this.y;
			this.toX = x;
			this.toY = y;
			this.fromAlpha = this.alpha;
			this.toAlpha = this.alpha;
			this.transDelay = Math.Max(0, delay);
			this.transDuration = Math.Max(0, duration);
			this.transTime = 0;
			this.state = MenuItemState.STATE_TRANSITIONING;
			this.isMoving = true;
			this.IsDirty = true;
		}

		// Moves from one point to another; fadeOut fades the item away on the way.
		public void TransitionTo(TransitionEffect effect, int fromX, int fromY, int toX, int toY, int delay, int rotation, int duration, bool fadeOut) {
			// x and y are set first because TransitionTo records the current position as the start
			// point.
			this.x = fromX;
			this.y = fromY;
			TransitionTo(effect, toX, toY, delay, duration);
			// This must come after TransitionTo, which resets toAlpha to the current alpha.
			if (fadeOut)
				this.toAlpha = 0;
			if (rotation != 0)
				RotateTo(rotation, duration);
		}

		/// <summary>
		/// rotTo is an offset from the item's own rotation. For example, rotation 90 turned to 180
		/// degrees interpolates rotation_dx towards 90. A duration of 0 becomes 1, so the turn
		/// completes on the next update.
		/// </summary>
		public void RotateTo(float degrees, int duration) {
			this.rotFrom = this.rotation_dx;
			this.rotTo = degrees - this.rotation;
			this.rotTime = 0;
			this.rotDuration = Math.Max(1, duration);
		}

		private void stepTransition(long ms) {
			this.transTime += ms;
			// p is the progress after the delay, clamped to 0..1. For example, delay 100, duration
			// 400 and 300 ms elapsed give (300 - 100) / 400 = 0.5. With no duration, p jumps from
			// 0 to 1 once the delay has passed.
			float p = transDuration <= 0 ? (transTime >= transDelay ? 1f : 0f) : MathHelper.Clamp((float)(transTime - transDelay) / transDuration, 0f, 1f);

			if (transMove) {
				float e = ease(transEffect, p);
				this.x = fromX + (int)Math.Round((toX - fromX) * e);
				this.y = fromY + (int)Math.Round((toY - fromY) * e);
				// Position follows the eased curve, but alpha fades linearly with p.
				this.alpha = fromAlpha + (int)Math.Round((toAlpha - fromAlpha) * p);
				if (p >= 1f) {
					this.isMoving = false;
					this.state = MenuItemState.STATE_IDLE;
				}
				return;
			}

			applyStyle(p);

			if (p >= 1f) {
				this.state = MenuItemState.STATE_IDLE;
				// A finished transition out leaves the item visible at alpha 0, as after a menu's
				// transition out. Only an item sent out by hide() is turned invisible.
				if (!transIn) {
					this.alpha = 0;
					if (this.isHidden) {
						// hidden: ready to be shown again as it was
						this.visible = false;
						this.alpha = 255;
						// This range test relies on the slide, ease and bounce styles lying
						// contiguously in the enum between SLIDE_UP and BOUNCE_RIGHT. Fades and
						// snaps leave dx and dy at 0 anyway.
						if (transStyle >= TransitionStyle.TRANSITION_SLIDE_UP && transStyle <= TransitionStyle.TRANSITION_BOUNCE_RIGHT)
							this.dx = this.dy = 0;
					}
				}
			}
		}

		private void applyStyle(float p) {
			int w = MenuSystem.SCREEN_W, h = MenuSystem.SCREEN_H;
			int ox = 0, oy = 0;
			switch (transStyle) {
			case TransitionStyle.TRANSITION_SLIDE_UP: case TransitionStyle.TRANSITION_EASE_UP: case TransitionStyle.TRANSITION_BOUNCE_UP:
				// Going in, the item starts a full screen away on the opposite side and comes to
				// rest. For example, SLIDE_UP starts it a screen height below. Going out, it
				// leaves towards the named side.
				oy = transIn ? h : -h; break;
			case TransitionStyle.TRANSITION_SLIDE_DOWN: case TransitionStyle.TRANSITION_EASE_DOWN: case TransitionStyle.TRANSITION_BOUNCE_DOWN:
				oy = transIn ? -h : h; break;
			case TransitionStyle.TRANSITION_SLIDE_LEFT: case TransitionStyle.TRANSITION_EASE_LEFT: case TransitionStyle.TRANSITION_BOUNCE_LEFT:
				ox = transIn ? w : -w; break;
			case TransitionStyle.TRANSITION_SLIDE_RIGHT: case TransitionStyle.TRANSITION_EASE_RIGHT: case TransitionStyle.TRANSITION_BOUNCE_RIGHT:
				ox = transIn ? -w : w; break;
			}

			if (ox != 0 || oy != 0) {
				// distance still to go (in) or already gone (out), as a fraction of the slide
				float f;
				// This relies on the style values running in threes of slide, ease and bounce,
				// starting at 1.
				int kind = ((int)transStyle - 1) % 3;	// 0 slide, 1 ease, 2 bounce
				if (transIn)
					f = 1f - (kind == 0 ? p : 1f - (1f - p) * (1f - p));
				else
					f = kind == 0 ? p : p * p;
				// sin(πp) is 0 at both ends, so the bounce never changes the start or end pose.
				// Subtracting it pushes the item past its path towards the rest side. For example,
				// bounce_amt 20 at p = 0.75 going in gives 20 × 0.707 × 0.75 ≈ 10 pixels.
				float bounce = kind == 2 ? bounce_amt * (float)Math.Sin(Math.PI * p) * (transIn ? p : 1f - p) : 0f;
				this.dx = (int)(ox * f - Math.Sign(ox) * bounce);
				this.dy = (int)(oy * f - Math.Sign(oy) * bounce);
				this.alpha = 255;
			} else if (transStyle == TransitionStyle.TRANSITION_FADE) {
				this.alpha = (int)(255 * (transIn ? p : 1f - p));
			} else {
				// Any other style snaps: coming in, the item stays transparent until the end, and
				// going out, it stays opaque until the end.
				this.alpha = (transIn ? p >= 1f : p < 1f) ? 255 : 0;
			}
		}

		/// <summary>
		/// Every curve maps 0 to 0 and 1 to 1. EASE is a smoothstep. BOUNCE_BEGIN dips below 0
		/// early on (about -0.08 at p = 0.3), and BOUNCE_END rises above 1 before settling, so a
		/// move can overshoot its end points.
		/// </summary>
		private static float ease(TransitionEffect effect, float p) {
			switch (effect) {
			case TransitionEffect.EASE: return p * p * (3f - 2f * p);
			case TransitionEffect.EASE_BEGIN: return p * p;
			case TransitionEffect.EASE_END: return 1f - (1f - p) * (1f - p);
			case TransitionEffect.BOUNCE_BEGIN: return p * p * (2.70158f * p - 1.70158f);
			case TransitionEffect.BOUNCE_END: { float q = p - 1f; return 1f + q * q * (2.70158f * q + 1.70158f); }
			default: return p;
			}
		}

		#endregion

		#region update

		public void update(GameTime gameTime) {
			// The elapsed time is truncated to whole milliseconds, and the fraction is dropped
			// every frame.
			long ms = (long)gameTime.ElapsedGameTime.TotalMilliseconds;

			if (this.state != MenuItemState.STATE_IDLE) {
				stepTransition(ms);
				this.IsDirty = true;
			}

			// A rotDuration of 0 means no RotateTo is running. The rotation runs alongside any
			// transition.
			if (this.rotDuration > 0) {
				this.rotTime = Math.Min(this.rotTime + ms, this.rotDuration);
				this.rotation_dx = MathHelper.Lerp(this.rotFrom, this.rotTo, (float)this.rotTime / this.rotDuration);
				if (this.rotTime >= this.rotDuration)
					this.rotDuration = 0;
				this.IsDirty = true;
			}

			// Items that are hiding but still visible keep animating until the transition out
			// makes them invisible.
			if (this.isAnimating && this.visible)
				animate(ms);

			// The loop runs backwards and rechecks the count because a child's update can remove
			// that child from this list when a non-looping marquee runs off the left edge.
			for (int i = children.Count - 1; i >= 0; i--) {
				if (i < children.Count)
					children[i].update(gameTime);
			}
		}

		// loops: how many times to play the frames, -1 (or 0) for ever
		public void start(AnimationStyle style, int loops) {
			this.animStyle = style;
			this.animLoops = loops;
			this.animTime = 0;
			// Reverse play starts on the last frame. Text items ignore frames and scroll as a
			// marquee instead.
			this.frame = style == AnimationStyle.ANIM_REVERSE ? numFrames - 1 : 0;
			this.isAnimating = true;
		}

		private void animate(long ms) {
			this.IsDirty = true;
			switch (this.type) {
			case MenuItemType.TYPE_TEXT:
			case MenuItemType.TYPE_MARQUEE_TEXT:
			case MenuItemType.TYPE_WRAPPED_TEXT:
				// marquee: scroll left by anim_speed pixels a second (the part of a pixel left over is kept for the next frame)
				this.marqueeRest += this.anim_speed * ms;
				// For example, anim_speed 30 over 16 ms frames adds 480, then 960, then 1440. That
				// moves 1 pixel on the third frame and keeps 440.
				this.dx -= (int)(this.marqueeRest / 1000);
				this.marqueeRest %= 1000;
				// The test uses x and dx relative to the parent. A looping marquee restarts just
				// past the parent's right edge (or the screen's right edge), while a non-looping
				// one detaches itself.
				if (this.x + this.dx + getWidth() < 0) {
					if (this.marqueeLoop) {
						this.dx = (parent != null ? parent.getWidth() : MenuSystem.SCREEN_W) - this.x;
					} else if (parent != null) {
						parent.children.Remove(this);
						parent = null;
					}
				}
				break;

			default:
				if (this.rotation_speed != 0)
					this.rotation_dx += this.rotation_speed * ms / 1000f;
				if (this.numFrames <= 1 || this.anim_speed <= 0)
					break;
				// anim_delay before the first frame, anim_speed per frame, anim_loop_delay between loops
				this.animTime += ms;
				long start = this.anim_delay;
				// For example, 4 frames at 100 ms with a loop delay of 200 make a 600 ms loop. At
				// t = 650 we are in loop 1, frame 0. At t = 450 the frame index 4 is clamped to 3,
				// so the last frame holds through the loop delay.
				long loopLength = (long)this.numFrames * this.anim_speed + this.anim_loop_delay;
				if (this.animTime < start)
					break;
				long t = this.animTime - start;
				long loop = t / loopLength;
				// A finite run stops on the frame that ends its play direction. animLoops of 0 or
				// less never reaches this.
				if (this.animLoops > 0 && loop >= this.animLoops) {
					this.isAnimating = false;
					this.frame = this.animStyle == AnimationStyle.ANIM_REVERSE ? 0 : numFrames - 1;
					break;
				}
				int f = (int)Math.Min((t % loopLength) / this.anim_speed, this.numFrames - 1);
				this.frame = this.animStyle == AnimationStyle.ANIM_REVERSE ? numFrames - 1 - f : f;
				break;
			}
		}

		#endregion

		#region geometry

		private int alignX() {
			// HCENTER is checked before RIGHT, so it wins when both flags are set. The same holds
			// for VCENTER over BOTTOM.
			if ((alignment & Alignment.HCENTER) != 0) return getWidth() / 2;
			if ((alignment & Alignment.RIGHT) != 0) return getWidth();
			return 0;
		}

		private int alignY() {
			if ((alignment & Alignment.VCENTER) != 0) return getHeight() / 2;
			if ((alignment & Alignment.BOTTOM) != 0) return getHeight();
			return 0;
		}

		// absolute screen position of the top left corner, as the menu draws it
		public int getX() {
			// The recursion adds each ancestor's whole-pixel scroll, so the cost grows with the
			// depth of the tree.
			int px = parent == null ? 0 : parent.getX() + (int)(parent.scroll_x >> 8);
			return px + x + dx - alignX();
		}

		public int getY() {
			int py = parent == null ? 0 : parent.getY() + (int)(parent.scroll_y >> 8);
			return py + y + dy - alignY();
		}

		public int getWidth() {
			// A non-zero placement size wins over the measured content size.
			return placement_width != 0 ? placement_width : contentSizeWidth;
		}

		public int getHeight() {
			return placement_height != 0 ? placement_height : contentSizeHeight;
		}

		// content size: own image, frame or text, and the extent of the visible children
		public void measure() {
			int w = 0, h = 0;
			switch (type) {
			case MenuItemType.TYPE_IMAGE:
				if (image != null) {
					w = imageSrcRect.Width != 0 ? imageSrcRect.Width : image.Width;
					h = imageSrcRect.Height != 0 ? imageSrcRect.Height : image.Height;
				}
				break;
			case MenuItemType.TYPE_PACKED:
			case MenuItemType.TYPE_BUTTON:
				if (pack != null) {
					w = pack.FrameWidth;
					h = pack.FrameHeight;
					// Measuring also sets numFrames to the pack's frames across, with a minimum of
					// 1.
					numFrames = Math.Max(pack.FramesWide, 1);
				}
				break;
			case MenuItemType.TYPE_TEXT:
			case MenuItemType.TYPE_MARQUEE_TEXT:
			case MenuItemType.TYPE_WRAPPED_TEXT:
				if (font != null && !string.IsNullOrEmpty(text)) {
					Vector2 size = font.MeasureString(text);
					w = (int)Math.Ceiling(size.X);
					h = (int)Math.Ceiling(size.Y);
				}
				break;
			}

			for (int i = 0; i < children.Count; i++) {
				MenuItem child = children[i];
				// Every child is measured, even an invisible one, so its size is ready when it is
				// shown. Only visible children widen the parent.
				child.measure();
				if (!child.visible)
					continue;
				// A child's extent uses its x minus its alignment, ignoring dx and scroll. For
				// example, x 100, HCENTER and width 40 reach 80 + 40 = 120.
				w = Math.Max(w, child.x - child.alignX() + child.getWidth());
				h = Math.Max(h, child.y - child.alignY() + child.getHeight());
			}

			this.contentSizeWidth = w;
			this.contentSizeHeight = h;
		}

		#endregion

		#region touch and focus

		public bool hasScrollingParent() {
			for (MenuItem p = parent; p != null; p = p.parent) {
				if (p.scrolling)
					return true;
			}
			return false;
		}

		// Returns the deepest item under the touch that takes touches (has an action or takes focus), or null.
		public virtual MenuItem handleTouch(TouchEvent t, int offX, int offY) {
			// Items fading to alpha 0, hiding or disabled, along with their whole subtree, cannot
			// be hit.
			if (!visible || isHidden || !enabled || alpha <= 0)
				return null;

			// offX and offY are the parent's scrolled origin, so this matches getX and getY
			// without walking up the chain.
			int left = offX + x + dx - alignX();
			int top = offY + y + dy - alignY();
			bool inside = t.x >= left && t.y >= top && t.x < left + getWidth() && t.y < top + getHeight();

			// Scrolling is handled before the mask test so that a press outside still clears
			// touched.
			if (scrolling)
				scroll(t, inside);

			// Only a masking item confines its children's hits to its own bounds. Without a mask,
			// children outside those bounds still take touches.
			if (mask && !inside)
				return null;

			int sx = left + (int)(scroll_x >> 8);
			int sy = top + (int)(scroll_y >> 8);
			// Children are tried before the item itself, and the first child in list order that
			// reports a hit wins.
			for (int i = 0; i < children.Count; i++) {
				MenuItem hit = children[i].handleTouch(t, sx, sy);
				if (hit != null)
					return hit;
			}

			if (inside && (allowFocus || actions_select.Length > 0))
				return this;
			return null;
		}

		private void scroll(TouchEvent t, bool inside) {
			switch (t.type) {
			case TouchType.Press:
				touched = inside;
				break;
			case TouchType.Drag:
				if (touched) {
					// The drag moves the content by the movement since the last event, clamped as
					// described for scroll_x. For example, content 500 in a 200-wide item stops at
					// -(300 << 8) however far the drag goes.
					scroll_x = Math.Min(Math.Max(scroll_x + ((long)(t.x - touchX) << 8), -((long)Math.Max(contentSizeWidth - getWidth(), 0) << 8)), 0);
					scroll_y = Math.Min(Math.Max(scroll_y + ((long)(t.y - touchY) << 8), -((long)Math.Max(contentSizeHeight - getHeight(), 0) << 8)), 0);
					IsDirty = true;
				}
				break;
			case TouchType.Release:
				touched = false;
				break;
			}
			// The position is stored on every event, including a press, so each drag measures from
			// the previous event.
			touchX = t.x;
			touchY = t.y;
		}

		public virtual void gotFocus() {
			this.hasFocus = true;
		}

		public virtual void lostFocus() {
			this.hasFocus = false;
		}

		#endregion

		#region tree

		/// <summary>
		/// Children are prepared before measure() so that the item's content size includes their
		/// final sizes.
		/// </summary>
		public virtual void prepare() {
			if (type == MenuItemType.TYPE_WRAPPED_TEXT && font != null && text != null && placement_width > 0)
				text = wrap(text);
			for (int i = 0; i < children.Count; i++)
				children[i].prepare();
			measure();
		}

		/// <summary>
		/// Wrapping is greedy. Existing line breaks are kept, words are split on single spaces, and
		/// a word wider than placement_width alone stays whole on its own line.
		/// </summary>
		private string wrap(string s) {
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			string[] lines = s.Split('\n');
			for (int l = 0; l < lines.Length; l++) {
				if (l > 0) sb.Append('\n');
				string line = "";
				foreach (string word in lines[l].Split(' ')) {
					string next = line.Length == 0 ? word : line + " " + word;
					if (line.Length > 0 && font.MeasureString(next).X > placement_width) {
						sb.Append(line).Append('\n');
						line = word;
					} else {
						line = next;
					}
				}
				sb.Append(line);
			}
			return sb.ToString();
		}

		public MenuItem clone(Menu menu) {
			// The clone points at the same parent but is not added to that parent's children.
			MenuItem item = menu.createMenuItem(this.name);
			item.copy(menu, this);
			item.parent = this.parent;
			return item;
		}

		// Copies src and its children (deep) into this item; children are made by the menu.
		public virtual void copy(Menu menu, MenuItem src) {
			// Assigning through the properties runs their setters. type and font are copied before
			// text, so the text setter can wrap it. Transition progress, state and focus are not
			// copied.
			name = src.name; initialVisibility = src.initialVisibility; visible = src.visible; enabled = src.enabled;
			mask = src.mask; allowFocus = src.allowFocus; scrolling = src.scrolling; type = src.type; text_key = src.text_key;
			isHidden = src.isHidden; trans_in = src.trans_in; trans_in_delay = src.trans_in_delay; trans_in_duration = src.trans_in_duration;
			trans_out = src.trans_out; trans_out_delay = src.trans_out_delay; trans_out_duration = src.trans_out_duration;
			bounce_amt = src.bounce_amt; isAnimating = src.isAnimating; anim_delay = src.anim_delay; anim_loop_delay = src.anim_loop_delay;
			anim_speed = src.anim_speed; rotation_speed = src.rotation_speed;
			nav_up = src.nav_up; nav_right = src.nav_right; nav_down = src.nav_down; nav_left = src.nav_left; nav_select = src.nav_select;
			softkey1 = src.softkey1; softkey2 = src.softkey2;
			placement_x = src.placement_x; x = src.x; placement_y = src.placement_y; y = src.y;
			placement_width = src.placement_width; placement_height = src.placement_height;
			alignment = src.alignment; anchor = src.anchor; rotation = src.rotation; initial_rotation = src.initial_rotation;
			stretch = src.stretch; tile = src.tile; isPriceless = src.isPriceless;
			color = src.color; stroke_color = src.stroke_color; stroke_width = src.stroke_width; img_name = src.img_name;

			image = src.image; imageSrcRect = src.imageSrcRect; pack = src.pack; font = src.font; text = src.text;
			frame = src.frame; animation = src.animation; numFrames = src.numFrames; marqueeLoop = src.marqueeLoop;
			alpha = src.alpha; toAlpha = src.toAlpha; dx = src.dx; dy = src.dy; rotation_dx = src.rotation_dx;
			scroll_x = src.scroll_x; scroll_y = src.scroll_y;
			contentSizeWidth = src.contentSizeWidth; contentSizeHeight = src.contentSizeHeight;

			children.Clear();
			for (int i = 0; i < src.children.Count; i++) {
				MenuItem child = menu.createMenuItem(src.children[i].name);
				child.copy(menu, src.children[i]);
				child.parent = this;
				children.Add(child);
			}
		}

		/// <summary>
		/// Index rules are those of MenuItemCollection.Insert. The item is not removed from any
		/// earlier parent's children.
		/// </summary>
		public void insertChild(int index, MenuItem item) {
			children.Insert(index, item);
			item.parent = this;
			measure();	// callers place the next child after the content so far (GamesListMenu, TurnStartMenu refill a cleared list)
		}

		public void removeChild(string name) {
			MenuItem item;
			// Nothing happens when no child has that name.
			if (children.TryGetValue(name, out item)) {
				children.Remove(item);
				item.parent = null;
			}
		}

		#endregion
	}
}
