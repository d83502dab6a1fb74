using System;
using System.Collections.Generic;
using System.IO;

namespace Elcs
{
    // The lexer/parser state of one source file.
    internal class CSourceModule : CSourceModuleBase
    {
        internal override CSourceModule SourceModule => this;
        internal override CSourceModuleBase Clone(CSourceData pData) { throw new NotImplementedException(); }
        internal override CErrorContainer GetErrors(CSourceData pData, ERRORCATEGORY iCategory) { throw new NotImplementedException(); }
        internal override bool ParseTopLevel(CSourceData pData, out BASENODE ppNode, bool fCreateParseDiffs) { throw new NotImplementedException(); }
        internal CSourceModule(CController cntr) : base(cntr) { }
        internal CSourceData GetSourceData(bool create) { return new CSourceData(this); }
    }

    // A client's handle on a CSourceModule.
    internal class CSourceData
    {
        internal CSourceModule Module;
        internal CSourceData(CSourceModule module) { Module = module; }
        internal bool ParseTopLevel(out BASENODE node) { return Module.ParseTopLevel(this, out node, false); }
        internal CErrorContainer GetErrors(ERRORCATEGORY category) { return Module.GetErrors(this, category); }
    }

    internal class CSourceText
    {
        internal FileInfo SourceFileInfo;
    }
}
