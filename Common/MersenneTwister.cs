/*
 * Produces the MT19937 sequence. The constructor fills 624 state words from the seed.
 * extract_number returns one tempered word per call and refills all 624 through generate_numbers
 * whenever they are used up.
 */
namespace BrilaLix.hyperDroid.Common
{
    /// <summary>
    /// The MT19937 pseudo-random generator (32-bit Mersenne Twister).
    /// </summary>
    public class MersenneTwister
    {
        private const int N = 624;
        private const int M = 397;
        private readonly uint[] mt = new uint[N];
        private int index;

        public MersenneTwister(ulong seed)
        {
            // Only the low 32 bits of the seed count, so seeds 1 and 0x100000001 give the same
            // sequence.
            mt[0] = (uint)seed;
            for (int i = 1; i < N; i++)
            {
                mt[i] = 1812433253U * (mt[i - 1] ^ (mt[i - 1] >> 30)) + (uint)i;
            }
            // Setting index to N forces a full generate before the first number is returned.
            index = N;
        }

        public uint extract_number()
        {
            if (index >= N)
            {
                generate_numbers();
            }
            uint y = mt[index++];
            y ^= y >> 11;
            y ^= (y << 7) & 0x9D2C5680U;
            y ^= (y << 15) & 0xEFC60000U;
            y ^= y >> 18;
            return y;
        }

        private void generate_numbers()
        {
            for (int i = 0; i < N; i++)
            {
                // Takes the top bit of mt[i] and the low 31 bits of the next word, wrapping to
                // mt[0] at the end.
                uint y = (mt[i] & 0x80000000U) | (mt[(i + 1) % N] & 0x7FFFFFFFU);
                mt[i] = mt[(i + M) % N] ^ (y >> 1) ^ ((y & 1U) != 0 ? 0x9908B0DFU : 0U);
            }
            index = 0;
        }
    }
}
