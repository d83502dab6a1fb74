using System;
using System.Collections.Generic;

namespace Elcs
{
    // Declares the classes and their members (SSCLI CLSDREC); the phases are filled in later.
    internal class CLSDREC
    {
        protected COMPILER compiler;

        internal CLSDREC(COMPILER compiler) { this.compiler = compiler; }

        internal void DeclareInputfile(NAMESPACENODE parseTree, INFILESYM infile) { throw new NotImplementedException(); }
        internal void ResolveInheritance(NSDECLSYM nsDecl) { throw new NotImplementedException(); }
        internal bool ResolveInheritanceRec(AGGSYM agg) { throw new NotImplementedException(); }
        internal void DefineBounds(NSDECLSYM nsDecl) { throw new NotImplementedException(); }
        internal void CheckForTypeErrors(NSDECLSYM nsDecl) { throw new NotImplementedException(); }
        internal void DefineObject() { throw new NotImplementedException(); }
        internal void DefineNamespace(NSDECLSYM nsDecl) { throw new NotImplementedException(); }
        internal void EvaluateConstants(AGGSYM agg) { throw new NotImplementedException(); }
        internal void PrepareNamespace(NSDECLSYM nsDecl) { throw new NotImplementedException(); }
        internal void PrepareAggregate(AGGSYM agg) { throw new NotImplementedException(); }
        internal void EmitTypedefsNamespace(NSDECLSYM nsDecl) { throw new NotImplementedException(); }
        internal void EmitBasesNamespace(NSDECLSYM nsDecl) { throw new NotImplementedException(); }
        internal void EmitMemberdefsNamespace(NSDECLSYM nsDecl) { throw new NotImplementedException(); }
        internal void CompileNamespace(NSDECLSYM nsDecl) { throw new NotImplementedException(); }
        internal void CreateTypesInNamespace(NSDECLSYM nsDecl) { throw new NotImplementedException(); }
        internal OPERATOR OperatorOfName(string name) { throw new NotImplementedException(); }
    }
}
