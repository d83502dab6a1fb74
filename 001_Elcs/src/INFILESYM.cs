using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

namespace Elcs
{
    // An input file: a source file (child of its OUTFILESYM) or a metadata file (child of the metadata root).
    internal class INFILESYM : PARENTSYM
    {
        int assemblyID;
        internal BitSet AliasBits = new BitSet();   // assembly ids (aliases) this file is visible through
        internal FileInfo FileInfo;
        internal bool IsSource, IsModule, IsDefined, AreConstsEvaled, FriendAccessUsed, HasModuleCLSAttribute;
        internal bool InternalsVisible;     // a referenced assembly that makes its internals visible to the output
        internal CModuleEx ModuleEx;
        internal CAssemblyEx AssemblyEx;
        internal NAMESPACENODE NamespaceNode;
        internal NSDECLSYM RootNsDeclSym;
        internal CSourceData SourceData;

        internal OUTFILESYM GetOutFileSym() => ParentSym as OUTFILESYM;
        internal void SetFileInfo(FileInfo fi) { FileInfo = fi; }
        internal int GetAssemblyID() => assemblyID;
        internal void SetAssemblyID(int aid) { assemblyID = aid; }
        internal void AddToAlias(int aid) { AliasBits.SetBit(aid); }
        internal bool InAlias(int aid) => AliasBits.TestBit(aid);
    }

    // An output file; its children are its INFILESYMs and RESFILESYMs.
    internal class OUTFILESYM : PARENTSYM
    {
        internal FileInfo FileInfo;
        internal TargetType Target;
        internal string MainClassName, PDBFileName;
        internal FileInfo Win32ResourceFileInfo, Win32IconFileInfo;
        internal ulong ImageBaseAddress;
        internal int FileAlignment, FileID, ModuleID;
        internal bool IsManifest, IsResource, HasSigningAttribute;
        internal CharSet DefaultCharSet;
        internal AssemblyFlagsEnum AssemblyBuilderFlags;
        internal CAssemblyBuilderEx AssemblyBuilderEx;
        internal GLOBALATTRSYM AttributesSym;

        internal bool IsUnnamed => string.IsNullOrEmpty(Name);
        internal void SetFileInfo(FileInfo fi) { FileInfo = fi; }
        internal void SetModuleID(int id) { ModuleID = id; }

        internal OUTFILESYM NextOutputFile()
        {
            for (SYM s = NextSym; s != null; s = s.NextSym) if (s is OUTFILESYM) return (OUTFILESYM)s;
            return null;
        }

        internal INFILESYM FirstInFileSym()
        {
            for (SYM s = FirstChildSym; s != null; s = s.NextSym) if (s is INFILESYM) return (INFILESYM)s;
            return null;
        }

        internal RESFILESYM FirstResourceFileSym()
        {
            for (SYM s = FirstChildSym; s != null; s = s.NextSym) if (s is RESFILESYM) return (RESFILESYM)s;
            return null;
        }

        internal void BeginAssemblyOutputFile(COMPILER compiler) { throw new NotImplementedException(); }
        internal void BeginModuleOutputFile(COMPILER compiler, OUTFILESYM manifestOutfileSym) { throw new NotImplementedException(); }
        internal bool DefineAssembly(COptionManager options, CAssemblyInitialAttributes initialAttributes,
            PermissionSet required, PermissionSet optional, PermissionSet refused, out Exception excp) { throw new NotImplementedException(); }
        internal void CreateManifestModuleBuilder() { throw new NotImplementedException(); }
        internal void SetEntryPoint() { throw new NotImplementedException(); }
        internal void DefineUnmanagedEmbeddedResource() { throw new NotImplementedException(); }
        internal void EndAssemblyOutputFile(bool save) { throw new NotImplementedException(); }
    }

    // A resource; Name is its logical name.
    internal class RESFILESYM : SYM
    {
        internal FileInfo FileInfo;
        internal ResourceAttributes Attributes;
        internal bool IsEmbedded;

        internal RESFILESYM NextResfile()
        {
            for (SYM s = NextSym; s != null; s = s.NextSym) if (s is RESFILESYM) return (RESFILESYM)s;
            return null;
        }
    }
}
