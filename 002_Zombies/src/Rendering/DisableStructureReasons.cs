using System;
using Microsoft.Xna.Framework;

namespace Belvefen.Zombies.Rendering
{
	[Flags]
	internal enum DisableStructureReasons : uint
	{
		/// <summary>
		/// Don't remove the structure and don't animate its opacity.
		/// </summary>
		None				= 0x0000,

		PlayerInside		= 0x0001,
		MoveableZombieInside= 0x0002,

		PlacingTokens		= 0x0004,

		PlayerCanMoveInside = 0x0008,

		PlayerEntering		= 0x0010,

		CenterOfView		= 0x0020,

		ZoomedOut			= 0x0040,

		/// <summary>
		/// Use this for testing or other unusual cases.
		/// </summary>
		Other				= 0x0080,

		/// <summary>
		/// This uses the top uint bit, clear of the low reason bits, so it can be OR-ed with them.
		/// </summary>
		Override			= 0x80000000
	}
}
