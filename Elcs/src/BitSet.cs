/*
 * Stores each integer i as bit i&63 of 64-bit word i>>6, growing the word array on demand; the
 * copy constructor clones the array, so the copy and the source change independently.
 */
using System;

namespace Elcs
{
    // A growable set of small non-negative integers (assembly ids, definite-assignment bits).
    internal class BitSet
    {
        ulong[] bits = new ulong[0];

        internal BitSet() { }
        internal BitSet(BitSet src) { bits = (ulong[])src.bits.Clone(); }

        internal void SetBit(int i)
        {
            if (i < 0) return;
            // For i = 70 the word index is 1, so a one-word array grows to two words and bit 6 of
            // word 1 is set.
            if ((i >> 6) >= bits.Length) Array.Resize(ref bits, (i >> 6) + 1);
            bits[i >> 6] |= 1UL << (i & 63);
        }

        internal void Union(BitSet other)
        {
            if (other.bits.Length > bits.Length) Array.Resize(ref bits, other.bits.Length);
            for (int i = 0; i < other.bits.Length; i++) bits[i] |= other.bits[i];
        }

        internal bool TestBit(int i) => i >= 0 && (i >> 6) < bits.Length && (bits[i >> 6] & (1UL << (i & 63))) != 0;
        internal bool IsEmpty => Array.TrueForAll(bits, b => b == 0);

        internal bool Intersects(BitSet other)
        {
            for (int i = 0; i < bits.Length && i < other.bits.Length; i++) if ((bits[i] & other.bits[i]) != 0) return true;
            return false;
        }
    }
}
