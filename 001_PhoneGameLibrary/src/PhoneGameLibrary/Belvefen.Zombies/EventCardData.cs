/*
 * Data record for one event card, with public fields for content serialization.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies
{
	public class EventCardData
	{
		public string Key;
		public string Title;			// Name
		public string Description;		// Description
		public string AssetName;			// The image asset name

		/// <summary>
		/// Optional lets content omit these flags, which then stay false.
		/// </summary>
		[ContentSerializer(Optional=true)]
		public bool RequiresTarget;
		[ContentSerializer(Optional=true)]
		public bool IsActivatable;

		public Dictionary<string, string> Attributes;
    }
}
