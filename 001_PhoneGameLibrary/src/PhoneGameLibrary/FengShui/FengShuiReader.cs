/*
 * Reads a compiled menu tree. The reader takes a count of top-level items and reads each one
 * depth-first: the item's fields come in a fixed order, followed by a count of children that are
 * read the same way and linked to their parent. Every item at any depth is also added to a flat
 * name lookup, so a name can be found without walking the tree.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace FengShui {
	public struct TouchEvent {
		public int x;
		public int y;
		public TouchType type;

		public long time;

		public TouchEvent(int x, int y, TouchType type, long time) {
			this.x = x;
			this.y = y;
			this.type = type;
			this.time = time;
		}
	}

	public class MenuData {
		public List<MenuItem> items;
		/// <summary>
		/// Holds items from all levels by name, and a name read twice keeps its first item.
		/// </summary>
		public Dictionary<string,MenuItem> itemsKeyed;

		public MenuData() {
			items = new List<MenuItem>();
			itemsKeyed = new Dictionary<string, MenuItem>();
		}
	}


	public class FengShuiReader : ContentTypeReader<MenuData> {
		protected override MenuData Read(ContentReader input, MenuData existingInstance) {
			MenuData menu = new MenuData();

			// Counts only the top-level items, because each item stores its own child count after
			// its fields.
			int size = input.ReadInt32();

			for (int i=0; i<size; i++) {
				menu.items.Add(readMenuItem(input, menu.itemsKeyed));
			}

			return menu;
		}

		private MenuItem readMenuItem(ContentReader input, Dictionary<string,MenuItem> itemsKeyed) {
			MenuItem item = new MenuItem();
			// Every read must match the order in which the fields were written, since one read out
			// of place shifts every field after it. Strings are interned so that repeated names
			// share one instance.
			item.name = String.Intern(input.ReadString());
			item.initialVisibility = input.ReadBoolean();
			// The live visibility starts from the stored initial value, and isHidden below is set
			// as its opposite.
			item.visible = item.initialVisibility;
			item.enabled = input.ReadBoolean();
			item.mask = input.ReadBoolean();
			item.allowFocus = input.ReadBoolean();
			item.scrolling = input.ReadBoolean();
			item.type = (MenuItemType)input.ReadInt16();
			item.text_key = String.Intern(input.ReadString());
			item.isHidden = !item.visible;
			item.trans_in = (TransitionStyle)input.ReadInt16();
			item.trans_in_delay = input.ReadInt64();
			item.trans_in_duration = input.ReadInt64();
			item.trans_out = (TransitionStyle)input.ReadInt16();
			item.trans_out_delay = input.ReadInt64();
			item.trans_out_duration = input.ReadInt64();
			item.bounce_amt = input.ReadInt16();
			item.isAnimating = input.ReadBoolean ();
			item.anim_delay = input.ReadInt32();
			item.anim_loop_delay = input.ReadInt32();
			item.anim_speed = input.ReadInt32();
			item.rotation_speed = input.ReadInt32();
			item.nav_up = String.Intern(input.ReadString());
			item.nav_right = String.Intern(input.ReadString());
			item.nav_down = String.Intern(input.ReadString());
			item.nav_left = String.Intern(input.ReadString());
			item.nav_select = String.Intern(input.ReadString());
			item.softkey1 = String.Intern(input.ReadString());
			item.softkey2 = String.Intern(input.ReadString());
			item.placement_x = input.ReadInt32();
			// The current position starts at the stored placement, which stays unchanged as the
			// reference.
			item.x = item.placement_x;
			item.placement_y = input.ReadInt32();
			item.y = item.placement_y;
			item.placement_width = input.ReadInt32();
			item.placement_height = input.ReadInt32();
			item.alignment = (Alignment)input.ReadInt16();
			item.anchor= input.ReadInt16();
			item.rotation = input.ReadInt32();
			item.initial_rotation = item.rotation;
			item.stretch = input.ReadBoolean();
			item.tile = input.ReadBoolean ();
			item.isPriceless = input.ReadBoolean ();
			item.color = readColor(input);
			item.stroke_color = readColor(input);
			item.stroke_width = input.ReadInt32();
			item.img_name = String.Intern(input.ReadString());

			int size = input.ReadInt32();

			for (int i = 0; i < size; i++) {
				// Children are read and keyed before their parent, so when names repeat, a deeper
				// child registered first wins the lookup.
				MenuItem child = readMenuItem(input, itemsKeyed);
				child.parent = item;
				item.children.Add(child);
			}

			if (!itemsKeyed.ContainsKey(item.name)) {
				itemsKeyed.Add(item.name, item);
			}

			return item;
		}

		private Color readColor(ContentReader input) {
			// The integer packs alpha, red, green and blue from the high byte to the low byte.
			// Masking each field with 0xFF also undoes sign extension, so 0x80FF0000 gives alpha
			// 128, red 255, green 0 and blue 0.
			int c = input.ReadInt32 ();
			byte r = (byte)((c>>16) & 0xFF);
			byte g = (byte)((c>>8) & 0xFF);
			byte b = (byte)(c & 0xFF);
			byte a = (byte)((c>>24) & 0xFF);

			return new Color(r, g, b, a);
		}
	}
}
