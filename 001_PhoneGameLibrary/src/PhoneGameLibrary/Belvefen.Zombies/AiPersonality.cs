/*
 * Plain data for a personality: key, display texts, icon name and integer priorities keyed by
 * string.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies {
	public class AiPersonality {
		public string Key;
		public string Name;
		public string Description;
		public string IconName;

		public Dictionary<string, int> Priorities;
	}
}
