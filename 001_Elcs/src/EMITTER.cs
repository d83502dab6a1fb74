using System;
using System.Collections.Generic;

namespace Elcs
{
    internal class EMITTER
    {
        internal COMPILER Compiler;
        internal TypeMemTokMap TypeMemTokMap;
        internal EMITTER(COMPILER compiler) { Compiler = compiler; }

        internal void Term() { TypeMemTokMap = null; }
        internal void AllocTypeMemberMap() { TypeMemTokMap = new TypeMemTokMap(Compiler); }
        internal void FindEntryPoint(OUTFILESYM outfileSym) { throw new NotImplementedException(); }
        internal void BeginOutputFile(OUTFILESYM outfileSym) { throw new NotImplementedException(); }
        internal void CreateGlobalType() { throw new NotImplementedException(); }
        internal void EndOutputFile(bool writeFile) { throw new NotImplementedException(); }
    }
}
