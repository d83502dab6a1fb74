using System;
using System.Collections.Generic;
using System.Reflection;

namespace Elcs
{
    // A referenced assembly, loaded through reflection; Name is its full name.
    internal class CAssemblyEx : CMetadataFile
    {
        internal enum LoadMethod { LoadFrom }

        internal Assembly Assembly;

        internal CAssemblyEx(CController cntr) : base(cntr) { }

        internal static Assembly LoadFrom(LoadMethod method, string fileName, out Exception excp)
        {
            excp = null;
            try { return Assembly.LoadFrom(fileName); }
            catch (Exception e) { excp = e; return null; }
        }

        internal void SetAssembly(Assembly asm)
        {
            Assembly = asm;
            name = asm.FullName;
        }

        internal override Type GetType(string typeName) => Assembly?.GetType(typeName, false);
    }

    // An added module (/addmodule); its types are merged into the output assembly.
    internal class CModuleEx : CMetadataFile
    {
        internal List<AGGSYM> AggSymList = new List<AGGSYM>();

        internal CModuleEx(CController cntr) : base(cntr) { }

        internal bool SetImageToAssemblyBuilder(CAssemblyBuilderEx assemblyBuilder, bool replace) { throw new NotImplementedException(); }
        internal void ReplaceReflectionInfo(AGGSYM agg) { throw new NotImplementedException(); }
    }

    internal class CNameToTypeDictionary : Dictionary<string, Type>
    {
    }
}
