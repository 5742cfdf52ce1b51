/*
 * One sound event: a sound, a time in seconds, a probability and nested alternates of the same
 * shape. Content may leave out any field.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies
{
    public struct SoundEventData
    {
        [ContentSerializer(Optional = true)]
        public string Sound;
        [ContentSerializer(Optional = true)]
        public float Seconds;
        [ContentSerializer(Optional = true)]
        public int Probability;
        [ContentSerializer(Optional = true)]
        public List<SoundEventData> Alternates;
    }
}
