/*
 * Splits a skinning vertex's four byte bone indices, packed into one Byte4, into separate int
 * fields, and keeps the four blend weights beside them unchanged.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace Belvefen.Zombies.Framework
{
    struct BlendData
    {
        public int Index0;
        public int Index1;
        public int Index2;
        public int Index3;
        public Vector4 BlendWeight;

        public BlendData(Byte4 blendIndices, Vector4 blendWeight)
        {
            uint packedValue = blendIndices.PackedValue;

            // Each index is one byte of the packed value, lowest byte first, and the 0xFF mask
            // keeps it within 0..255. For example, a packed value of 0x04030201 gives Index0 = 1,
            // Index1 = 2, Index2 = 3 and Index3 = 4.
            this.Index0 = (int)(packedValue >> 0) & 0xFF;
            this.Index1 = (int)(packedValue >> 8) & 0xFF;
            this.Index2 = (int)(packedValue >> 16) & 0xFF;
            this.Index3 = (int)(packedValue >> 24) & 0xFF;

            this.BlendWeight = blendWeight;
        }
    }
}
