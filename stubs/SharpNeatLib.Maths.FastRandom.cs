// Stand-in for SharpNeatLib.Maths.FastRandom (a fast seeded random number generator from the SharpNEAT library,
// not served by any registry): a seeded xorshift64* generator with the members the game calls.
namespace SharpNeatLib.Maths
{
    public class FastRandom
    {
        ulong state;

        public FastRandom(int seed)
        {
            Reinitialise(seed);
        }

        // The same seed gives the same sequence again.
        public void Reinitialise(int seed)
        {
            state = ((ulong)(uint)seed * 0x9E3779B97F4A7C15UL) | 1UL;
        }

        // A number from 0 to upperBound - 1.
        public int Next(int upperBound)
        {
            state ^= state >> 12;
            state ^= state << 25;
            state ^= state >> 27;
            return (int)(((state * 0x2545F4914F6CDD1DUL) >> 33) % (ulong)upperBound);
        }
    }
}
