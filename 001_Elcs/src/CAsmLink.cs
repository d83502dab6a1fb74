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
        internal bool PreCloseAssembly(uint assemblyID) { throw new NotImplementedException(); }
        internal bool CloseAssembly(uint assemblyID) { throw new NotImplementedException(); }
    }

    internal class CAssemblyBuilderEx
    {
        internal AssemblyBuilder AssemblyBuilder;
        internal void SetCustomAttribute(CustomAttributeBuilder caBuilder) { AssemblyBuilder.SetCustomAttribute(caBuilder); }
        internal void AddResource(RESFILESYM resfileSym) { throw new NotImplementedException(); }
    }

    [Flags]
    internal enum AssemblyFlagsEnum
    {
        NoRefHash = 0x04,
        NoDupTypeCheck = 0x08,
        DupeCheckTypeFwds = 0x10,
    }
}
