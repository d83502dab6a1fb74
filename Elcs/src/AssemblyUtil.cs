/*
 * Holds one assembly flag bit and two fixed byte arrays, a 16-byte key and an 8-byte token, which
 * the static constructor fills once before the class is first used.
 */
namespace Elcs
{
    internal static class AssemblyUtil
    {
        /// <summary>
        /// Single bit 0x20000000, meant to be tested against a uint flags value with bitwise
        /// operators.
        /// </summary>
        internal const uint AssemblyIsUBM = 0x20000000;    // UBM assembly

        internal static byte[] MscorlibPublicKey;
        internal static byte[] MscorlibToken;

        // --------------------------------------------------------------------
        static AssemblyUtil()
        {
            MscorlibPublicKey = new byte[16] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            MscorlibToken = new byte[8] { 0xB7, 0x7A, 0x5C, 0x56, 0x19, 0x34, 0xE0, 0x89 };
        }
    } // class AssemblyUtil
}
