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
        // Called by CLSDREC.EmitTypedefsNamespace, EmitBasesNamespace and EmitMemberdefsNamespace.
        internal void EmitAggregateDef(AGGSYM agg) { throw new NotImplementedException(); }
        internal void EmitAggregateBases(AGGSYM agg) { throw new NotImplementedException(); }
        internal void EmitMembVarDef(MEMBVARSYM field) { throw new NotImplementedException(); }
        internal void EmitMethodDef(METHSYM meth) { throw new NotImplementedException(); }
        internal void EmitPropertyDef(PROPSYM prop) { throw new NotImplementedException(); }
        internal void EmitEventDef(EVENTSYM ev) { throw new NotImplementedException(); }
    }
}
