using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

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
        internal override Module[] GetModules() => Assembly.GetModules();
        internal override Type[] GetAllTypes() => TypesOf(Assembly.GetTypes);

        // The types that could be loaded.
        internal static Type[] TypesOf(Func<Type[]> get)
        {
            try { return get(); }
            catch (ReflectionTypeLoadException e) { return e.Types; }
        }
    }

    // An added module (/addmodule); its types are merged into the output assembly. Mono loads no module by
    // itself, so it is read as the second module of a stub assembly saved beside a copy of it in a temp folder.
    internal class CModuleEx : CMetadataFile
    {
        static readonly List<string> stubDirs = new List<string>();
        internal List<AGGSYM> AggSymList = new List<AGGSYM>();
        internal Module Module;

        internal CModuleEx(CController cntr) : base(cntr) { }

        internal bool Load(FileInfo fi, out Exception excp)
        {
            excp = null;
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "elcs" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                stubDirs.Add(dir);
                AssemblyBuilder stub = AppDomain.CurrentDomain.DefineDynamicAssembly(
                    new AssemblyName(Path.GetFileName(dir)), AssemblyBuilderAccess.Save, dir);
                stub.DefineDynamicModule("stub.dll", "stub.dll");
                stub.DefineDynamicModule(fi.Name, fi.Name);
                stub.Save("stub.dll");
                File.Copy(fi.FullName, Path.Combine(dir, fi.Name), true);
                Module = Assembly.LoadFrom(Path.Combine(dir, "stub.dll")).GetModule(fi.Name);
                name = fi.Name;
                return Module != null;
            }
            catch (Exception e) { excp = e; return false; }
        }

        internal static void DeleteStubs()
        {
            foreach (string dir in stubDirs) try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            stubDirs.Clear();
        }

        internal override Module[] GetModules() => new[] { Module };
        internal override Type[] GetAllTypes() => CAssemblyEx.TypesOf(Module.GetTypes);

        internal bool SetImageToAssemblyBuilder(CAssemblyBuilderEx assemblyBuilder, bool replace) { throw new NotImplementedException(); }
        internal void ReplaceReflectionInfo(AGGSYM agg) { throw new NotImplementedException(); }
    }

    internal class CNameToTypeDictionary : Dictionary<string, Type>
    {
    }
}
