/*
 * Derives a 32-bit key from two or three uints. It mixes them with shifts and XORs, multiplies by
 * the fixed constants, and finishes with a shift-XOR avalanche. The same inputs always give the
 * same key. In an unchecked context the multiplications and left shifts wrap modulo 2^32.
 */
using System.Diagnostics.CodeAnalysis;

namespace Valvario.Common
{
    [ExcludeFromCodeCoverage]
    public static class KeyGen
    {
        public static uint GenerateKey(uint inputA, uint inputB)
        {
            // Large prime constants
            uint prime1 = 0x9E3779B1;   // 2654435761
            uint prime2 = 0x85EBCA77;   // 2246822519
            uint prime3 = 0xC2B2AE3D;   // 3266489917

            // Mix the inputs
            uint mixed1 = (inputA ^ (inputB << 5)) * prime1;
            // Each input is shifted by a different amount before it is mixed, so the order of the
            // arguments affects the key.
            uint mixed2 = (inputB ^ (inputA >> 3)) * prime2;

            // Combine mixes
            uint combined = (mixed1 << 7) | (mixed2 >> 25);

            // Avalanche
            combined = (combined * prime3) ^ (mixed1 >> 4);
            // XORs in shifted copies of itself so that high and low bits affect each other before
            // the key is returned.
            combined ^= (combined << 13) ^ (combined >> 19);

            return combined;
        }
        /// <summary>
        /// A third input enters through its own product with prime4, and the three products are
        /// combined by XOR at different shift offsets before the same avalanche steps.
        /// </summary>
        public static uint GenerateKey(uint inputA, uint inputB, uint inputC)
        {
            // Large prime constants
            uint prime1 = 0x9E3779B1;   // 2654435761
            uint prime2 = 0x85EBCA77;   // 2246822519
            uint prime3 = 0xC2B2AE3D;   // 3266489917
            uint prime4 = 0x165667B1;   // 374761393

            // Mix the inputs
            uint mixed1 = (inputA ^ (inputB << 5)) * prime1;
            uint mixed2 = (inputB ^ (inputC >> 3)) * prime2;
            uint mixed3 = (inputC ^ (inputA << 7)) * prime4;

            // Combine mixes
            uint combined = mixed1 ^ (mixed2 << 9) ^ (mixed3 >> 11);

            // Avalanche
            combined = (combined * prime3) ^ (mixed1 >> 4);
            combined ^= (combined << 13) ^ (combined >> 19);

            return combined;
        }
    }
}
