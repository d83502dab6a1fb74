using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Elcs
{
    // Assembly linker: joins modules (/addmodule) into the output assembly.
    internal class CAsmLink
    {
        internal CController Controller;
        internal CAssemblyBuilderEx AssemblyBuilderEx;
        internal PortableExecutableKinds PEKind;
        internal ImageFileMachine Machine;
        internal List<INFILESYM> Imports = new List<INFILESYM>();

        internal CAsmLink(CController controller) { Controller = controller; }

        internal void Init() { AssemblyBuilderEx = null; Imports.Clear(); }
        internal bool SetAssemblyFile(CAssemblyBuilderEx asm) { AssemblyBuilderEx = asm; return asm != null; }
        internal void SetPEKind(PortableExecutableKinds peKind, ImageFileMachine machine) { PEKind = peKind; Machine = machine; }
        internal bool AddImport(INFILESYM moduleSym) { throw new NotImplementedException(); }
        internal bool EmitInternalExportedTypes() { throw new NotImplementedException(); }
        // OUTFILESYM.EndAssemblyOutputFile writes the assembly; nothing is left to do before or after.
        internal bool PreCloseAssembly(uint assemblyID) => AssemblyBuilderEx != null;
        internal bool CloseAssembly(uint assemblyID) => AssemblyBuilderEx != null;
    }

    internal class CAssemblyBuilderEx
    {
        internal AssemblyBuilder AssemblyBuilder;
        internal void SetCustomAttribute(CustomAttributeBuilder caBuilder) { AssemblyBuilder.SetCustomAttribute(caBuilder); }

        // An embedded resource goes into the manifest module, a linked one is named in the manifest.
        internal void AddResource(RESFILESYM resfileSym)
        {
            if (resfileSym.IsEmbedded)
                ((ModuleBuilder)AssemblyBuilder.ManifestModule).DefineManifestResource(resfileSym.Name, resfileSym.FileInfo.OpenRead(), resfileSym.Attributes);
            else AssemblyBuilder.AddResourceFile(resfileSym.Name, resfileSym.FileInfo.Name, resfileSym.Attributes);
        }
    }

    [Flags]
    internal enum AssemblyFlagsEnum
    {
        NoRefHash = 0x04,
        NoDupTypeCheck = 0x08,
        DupeCheckTypeFwds = 0x10,
    }
}
