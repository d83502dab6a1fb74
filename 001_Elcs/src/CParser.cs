using System;
using System.Collections.Generic;

namespace Elcs
{
    internal class CParser
    {
        // Keywords read as their lower-case id; the lexer phase brings the full token table.
        internal static TOKINFO GetTokenInfo(TOKENID id) { return new TOKINFO(id == TOKENID.OPENCURLY ? "{" : id.ToString().ToLowerInvariant()); }
        internal static OPINFO GetOperatorInfo(OPERATOR op) { throw new NotImplementedException(); }

        internal TOKENID CurrentTokenID() { throw new NotImplementedException(); }
        internal int Rewind(int tokenIndex) { throw new NotImplementedException(); }
        internal BASENODE ParseBlock(BASENODE parent, int closeIndex) { throw new NotImplementedException(); }
        internal bool GetExtent(LEXDATA lex, BASENODE node, ExtentFlags flags, POSDATA posStart, POSDATA posEnd) { throw new NotImplementedException(); }
        internal void GetTokenExtent(BASENODE node, out int first, out int last, ExtentFlags flags) { throw new NotImplementedException(); }
    }
}
