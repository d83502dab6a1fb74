/*
 * Holds two bytes, b1 and b2, both set by the constructor.
 */
using System.Reflection.Emit;

namespace Elcs
{
        class  REFENCODING
        {
            internal byte b1;
            internal byte b2;

            internal REFENCODING(byte x1, byte x2)
            {
                b1 = x1; b2 = x2;
            }
        } // class REFENCODING
} // namespace Elcs
