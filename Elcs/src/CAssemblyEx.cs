using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        internal override Type[] GetAllTypes() => TypesOf(Assembly.GetTypes);

        internal static Type[] TypesOf(Func<Type[]> get)
        {
            try { return get(); }
            catch (ReflectionTypeLoadException e) { return e.Types; }
        }
    }

    // An added module (/addmodule); its types are merged into the output assembly. Mono loads no module by
    // itself, so it is read as a module of a stub assembly saved beside a copy of it in a temp folder.
    internal class CModuleEx : CMetadataFile
    {
        const BindingFlags AllDeclared = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly List<string> stubDirs = new List<string>();
        internal List<AGGSYM> AggSymList = new List<AGGSYM>();
        internal Module Module;
        internal Module LinkedModule;   // the same file as a module of a stub named like the output assembly

        internal CModuleEx(CController cntr) : base(cntr) { }

        internal bool Load(FileInfo fi, out Exception excp)
        {
            excp = null;
            try
            {
                Module = Stub(null, new[] { fi }).GetModule(fi.Name);
                name = fi.Name;
                return Module != null;
            }
            catch (Exception e) { excp = e; return false; }
        }

        // Saves a stub assembly (a random name if name is null) whose other modules are copies of files, and loads it.
        static Assembly Stub(AssemblyName name, IEnumerable<FileInfo> files)
        {
            string dir = Path.Combine(Path.GetTempPath(), "elcs" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            stubDirs.Add(dir);
            AssemblyBuilder stub = AppDomain.CurrentDomain.DefineDynamicAssembly(
                name ?? new AssemblyName(Path.GetFileName(dir)), AssemblyBuilderAccess.Save, dir);
            stub.DefineDynamicModule("stub.dll", "stub.dll");
            foreach (FileInfo fi in files) stub.DefineDynamicModule(fi.Name, fi.Name);
            stub.Save("stub.dll");
            foreach (FileInfo fi in files) File.Copy(fi.FullName, Path.Combine(dir, fi.Name), true);
            return Assembly.LoadFrom(Path.Combine(dir, "stub.dll"));
        }

        internal static void DeleteStubs()
        {
            foreach (string dir in stubDirs) try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            stubDirs.Clear();
        }

        internal override Type[] GetAllTypes() => CAssemblyEx.TypesOf(Module.GetTypes);

        // Mono names a module's own image where code refers to its types, so the added modules are loaded again in one
        // stub that bears the output assembly's identity; the members are imported first, from the old image.
        internal bool SetImageToAssemblyBuilder(CAssemblyBuilderEx assemblyBuilder, bool replace)
        {
            if (LinkedModule != null && !replace) return true;
            COMPILER compiler = Controller.Compiler;
            foreach (AGGSYM agg in AggSymList) compiler.EnsureState(agg, AggStateEnum.DefinedMembers);
            try
            {
                if (assemblyBuilder.LinkStub == null)
                {
                    AssemblyName name = assemblyBuilder.AssemblyBuilder.GetName();
                    name.KeyPair = null;
                    assemblyBuilder.LinkStub = Stub(name, SymIterator<SYM>.Children<INFILESYM>(compiler.MainSymbolManager.MetadataFileRootSym)
                        .Where(f => f.ModuleEx != null).Select(f => f.FileInfo).ToList());
                }
                LinkedModule = assemblyBuilder.LinkStub.GetModule(Name);
            }
            catch (Exception e) { compiler.Error(CSCERRID.ERR_ALinkFailed, new ErrArg(e.Message)); }
            return LinkedModule != null;
        }

        // Points agg and its members at the image loaded by SetImageToAssemblyBuilder (the tokens are the same).
        internal void ReplaceReflectionInfo(AGGSYM agg)
        {
            Type t = agg.Type = LinkedModule.ResolveType(agg.Type.MetadataToken);
            if (t.IsGenericTypeDefinition) agg.GenericParameterTypes = t.GetGenericArguments();
            else if (TypeArray.Size(agg.AllTypeVariables) == 0) agg.GetThisType().SetSystemType(t, true);
            for (SYM s = agg.FirstChildSym; s != null; s = s.NextSym)
            {
                if (s is METHSYM meth)
                {
                    MethodBase m = LinkedModule.ResolveMethod(meth.ImportedMethPropToken);
                    meth.ImportedMemberInfo = m;
                    if (m is ConstructorInfo) meth.ConstructorInfo = (ConstructorInfo)m; else meth.MethodInfo = (MethodInfo)m;
                    if (m.IsGenericMethodDefinition) meth.GenericParameterTypes = m.GetGenericArguments();
                }
                else if (s is MEMBVARSYM field) field.FieldInfo = LinkedModule.ResolveField(field.ImportedFieldToken);
                else if (s is PROPSYM prop) prop.ImportedMemberInfo = prop.PropertyInfo = t.GetProperties(AllDeclared).First(p => p.MetadataToken == prop.ImportedMethPropToken);
                else if (s is EVENTSYM ev) ev.EventInfo = t.GetEvents(AllDeclared).First(e => e.MetadataToken == ev.ImportedEventToken);
            }
        }
    }

    internal class CNameToTypeDictionary : Dictionary<string, Type>
    {
    }
}
