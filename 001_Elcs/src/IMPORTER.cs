using System;
using System.Collections.Generic;
using System.Reflection;

namespace Elcs
{
    // Imports the types of referenced assemblies and added modules into the symbol table.
    internal class IMPORTER
    {
        internal COMPILER Compiler;

        internal IMPORTER(COMPILER compiler) { Compiler = compiler; }
        internal void Init() { }
        internal void Term() { }

        internal void ImportAllTypes() { throw new NotImplementedException(); }
        internal void LoadTypesInNsAid(NSSYM nsSym, int aid, INFILESYM infile) { throw new NotImplementedException(); }
        internal void LoadTypesInNsAid(string name, NSSYM nsSym, int arity, int aid, INFILESYM infile) { throw new NotImplementedException(); }
        internal void DefineBounds(AGGSYM agg) { throw new NotImplementedException(); }
        internal void ResolveInheritance(AGGSYM agg) { throw new NotImplementedException(); }  // called by CLSDREC.ResolveInheritanceRec
        internal void DefineImportedType(AGGSYM agg) { throw new NotImplementedException(); }
        internal AssemblyName GetOutputAssemblyName(OUTFILESYM outfile, out string outputName) { throw new NotImplementedException(); }
        internal bool CheckFriendAssemblyName(BASENODE tree, string friendName, OUTFILESYM outfile) { throw new NotImplementedException(); }
        internal void ConfirmMatchesThisAssembly(AssemblyName assemblyName, string outputName, string nameRef, List<SYM> symList, bool isFriendAssemblyRefOnly) { throw new NotImplementedException(); }
    }
}
