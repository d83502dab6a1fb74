using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Elcs
{
    // Assembly linker: joins modules (/addmodule) into the output assembly.
    internal class CAsmLink
    {
        internal CController Controller;
        internal CAssemblyBuilderEx AssemblyBuilderEx;
        internal List<INFILESYM> Imports = new List<INFILESYM>();

        internal CAsmLink(CController controller) { Controller = controller; }

        internal void Init() { AssemblyBuilderEx = null; Imports.Clear(); }
        internal bool SetAssemblyFile(CAssemblyBuilderEx asm) { AssemblyBuilderEx = asm; return asm != null; }
        internal void SetPEKind(PortableExecutableKinds peKind, ImageFileMachine machine) { }
        // A module to link into the assembly (false if it is there already).
        internal bool AddImport(INFILESYM moduleSym)
        {
            if (Imports.Contains(moduleSym)) return false;
            Imports.Add(moduleSym);
            return true;
        }

        // Mono's writer exports only the public types of a linked module, and has no way to add the internal ones
        // for friend assemblies; its runtime finds those anyway through the File rows, so there is nothing to add.
        internal bool EmitInternalExportedTypes() => true;

        // Mono's AssemblyBuilder turns its loaded modules into File and ExportedType rows when it saves.
        internal bool PreCloseAssembly(uint assemblyID)
        {
            List<Module> modules = Imports.Where(m => m.ModuleEx?.LinkedModule != null).Select(m => m.ModuleEx.LinkedModule).ToList();
            if (modules.Count > 0)
                typeof(AssemblyBuilder).GetField("loaded_modules", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(AssemblyBuilderEx.AssemblyBuilder, modules.ToArray());
            return AssemblyBuilderEx != null;
        }

        // OUTFILESYM.EndAssemblyOutputFile has written the assembly (signed if it has a key pair).
        internal bool CloseAssembly(uint assemblyID) => true;
    }

    internal class CAssemblyBuilderEx
    {
        internal AssemblyBuilder AssemblyBuilder;
        internal ModuleBuilder ManifestModule;  // (Mono's AssemblyBuilder.ManifestModule is a transient module of its own)
        internal Assembly LinkStub;             // the added modules, in a stub of this identity (CModuleEx)
        // Set at Save, when the source types are made: Mono reads every attribute when given a RuntimeCompatibility.
        internal List<CustomAttributeBuilder> Attributes = new List<CustomAttributeBuilder>();
        internal void SetCustomAttribute(CustomAttributeBuilder caBuilder) { Attributes.Add(caBuilder); }

        // An embedded resource goes into the manifest module, a linked one is named in the manifest. Mono hashes
        // a linked file in the output folder, where the program also looks for it: it is copied there.
        internal void AddResource(RESFILESYM resfileSym)
        {
            if (resfileSym.IsEmbedded)
            {
                ManifestModule.DefineManifestResource(resfileSym.Name, resfileSym.FileInfo.OpenRead(), resfileSym.Attributes);
                return;
            }
            string dir = Path.GetDirectoryName(ManifestModule.FullyQualifiedName), target = Path.Combine(dir, resfileSym.FileInfo.Name);
            if (!string.Equals(Path.GetFullPath(target), resfileSym.FileInfo.FullName)) resfileSym.FileInfo.CopyTo(target, true);
            AssemblyBuilder.AddResourceFile(resfileSym.Name, resfileSym.FileInfo.Name, resfileSym.Attributes);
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
