/*
 * Defines the symbols for a compilation's input and output files, and the steps that turn an
 * output file into a saved assembly through Reflection.Emit. An OUTFILESYM is begun as an assembly
 * file or as a module. A module shares the manifest's AssemblyBuilderEx or defines its own, and
 * then creates its ModuleBuilder. The entry point and the Win32 resources are set on the assembly
 * builder. EndAssemblyOutputFile applies the collected attributes and saves, but only when this
 * file owns the assembly. Sibling symbols of one kind are found by walking the NextSym chain and
 * skipping the other kinds.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security;

namespace Elcs
{
    // An input file: a source file (child of its OUTFILESYM) or a metadata file (child of the metadata root).
    internal class INFILESYM : PARENTSYM
    {
        /// <summary>
        /// Read and written only through GetAssemblyID and SetAssemblyID; unlike AliasBits, it
        /// holds a single id.
        /// </summary>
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

        /// <summary>
        /// Null when the parent is not an OUTFILESYM, as for a metadata file under the metadata
        /// root.
        /// </summary>
        internal OUTFILESYM GetOutFileSym() => ParentSym as OUTFILESYM;
        internal void SetFileInfo(FileInfo fi) { FileInfo = fi; }
        internal int GetAssemblyID() => assemblyID;
        internal void SetAssemblyID(int aid) { assemblyID = aid; }
        /// <summary>
        /// Each alias is one bit, so a file can be visible through several ids at once and InAlias
        /// tests any of them.
        /// </summary>
        internal void AddToAlias(int aid) { AliasBits.SetBit(aid); }
        internal bool InAlias(int aid) => AliasBits.TestBit(aid);
    }

    // Its children are its INFILESYMs and RESFILESYMs.
    internal class OUTFILESYM : PARENTSYM
    {
        internal FileInfo FileInfo;
        internal TargetType Target;
        internal string MainClassName, PDBFileName;
        internal FileInfo Win32ResourceFileInfo, Win32IconFileInfo;
        internal ulong ImageBaseAddress;
        internal int FileAlignment, FileID;
        internal bool IsManifest, IsResource, HasSigningAttribute;
        internal CharSet DefaultCharSet;
        internal AssemblyFlagsEnum AssemblyBuilderFlags;
        internal CAssemblyBuilderEx AssemblyBuilderEx;
        internal GLOBALATTRSYM AttributesSym;
        internal ModuleBuilder ModuleBuilder;
        internal METHSYM EntryMethodSym;    // found by EMITTER.FindEntryPoint
        /// <summary>
        /// Set only by the Begin methods, so one of them must run before DefineAssembly's key
        /// errors, DefineUnmanagedEmbeddedResource or EndAssemblyOutputFile report anything.
        /// </summary>
        COMPILER compiler;
        bool ownsAssembly;                  // this file saves AssemblyBuilderEx (the manifest, or a module built alone)

        internal bool IsUnnamed => string.IsNullOrEmpty(Name);
        internal void SetFileInfo(FileInfo fi) { FileInfo = fi; }
        internal void SetModuleID(int id) { }

        internal OUTFILESYM NextOutputFile()
        {
            // Starts after this symbol and skips non-output siblings; null at the end of the
            // chain.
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

        /// <summary>
        /// Only records the compiler; unlike BeginModuleOutputFile it defines neither an assembly
        /// nor a module builder.
        /// </summary>
        internal void BeginAssemblyOutputFile(COMPILER compiler) { this.compiler = compiler; }

        // A module joins the manifest's assembly; built alone it gets an assembly of its own that saves only it.
        internal void BeginModuleOutputFile(COMPILER compiler, OUTFILESYM manifestOutfileSym)
        {
            this.compiler = compiler;
            // The manifest's builder is reused only when it belongs to another file and already
            // exists; otherwise DefineAssembly runs with no attributes and no permission sets.
            if (manifestOutfileSym != this && manifestOutfileSym?.AssemblyBuilderEx != null)
                AssemblyBuilderEx = manifestOutfileSym.AssemblyBuilderEx;
            else
            {
                Exception excp;
                // On failure the error is reported and no module builder is created.
                if (!DefineAssembly(compiler.OptionManager, null, null, null, null, out excp)) { compiler.Error(ERRORKIND.ERROR, excp); return; }
                // Sets a non-public property by reflection; if the runtime has no such property,
                // GetProperty returns null and the call is skipped.
                typeof(AssemblyBuilder).GetProperty("IsModuleOnly", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(AssemblyBuilderEx.AssemblyBuilder, true);
            }
            // Because only DefineAssembly sets ownsAssembly, a module that joined the manifest's
            // builder never becomes its ManifestModule.
            CreateManifestModuleBuilder();
        }

        internal bool DefineAssembly(COptionManager options, CAssemblyInitialAttributes initialAttributes,
            PermissionSet required, PermissionSet optional, PermissionSet refused, out Exception excp)
        {
            excp = null;
            try
            {
                // For a module, an explicit ModuleAssemblyName wins; otherwise the file name
                // without extension is used, so "app.exe" gives "app".
                AssemblyName name = new AssemblyName(Target == TargetType.Module && options.ModuleAssemblyName != null
                    ? options.ModuleAssemblyName : Path.GetFileNameWithoutExtension(FileInfo.Name));
                if (initialAttributes != null)
                {
                    name.Version = initialAttributes.Version;
                    name.CultureInfo = initialAttributes.Culture;
                    // The options win over the attributes (as in csc); the key pair signs the assembly when it is saved.
                    string keyFile = options.KeyFile ?? initialAttributes.KeyFile, keyName = options.KeyContainer ?? initialAttributes.KeyName;
                    try
                    {
                        // A key file's bytes are preferred over a container name; with neither,
                        // the key is null and the assembly stays unsigned.
                        StrongNameKeyPair key = keyFile != null ? new StrongNameKeyPair(File.ReadAllBytes(keyFile)) : keyName != null ? new StrongNameKeyPair(keyName) : null;
                        byte[] publicKey = key?.PublicKey;      // a bad key throws here
                        // Delay signing stores only the public key; otherwise the full pair is
                        // kept for signing. A failure is reported, but the assembly is still
                        // defined.
                        if (key != null && (options.DelaySign || initialAttributes.DelaySign == true)) name.SetPublicKey(publicKey);
                        else name.KeyPair = key;
                    }
                    catch (Exception e) { compiler.Error(CSCERRID.ERR_CryptoFailed, new ErrArg(name.Name), new ErrArg(e.Message)); }
                }
#pragma warning disable 618
                // Save-only access, with the output file's directory as the save directory; this
                // overload takes permission sets and is obsolete, hence the suppressed warning.
                AssemblyBuilderEx = new CAssemblyBuilderEx { AssemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(
                    name, AssemblyBuilderAccess.Save, FileInfo.DirectoryName, required, optional, refused) };
#pragma warning restore 618
                // The assignment both records ownership and yields true.
                return ownsAssembly = true;
            }
            catch (Exception e) { excp = e; return false; }
        }

        internal void CreateManifestModuleBuilder()
        {
            // The output file name serves as both module name and file name; GenerateDebugInfo
            // decides whether symbol information is emitted.
            ModuleBuilder = AssemblyBuilderEx.AssemblyBuilder.DefineDynamicModule(FileInfo.Name, FileInfo.Name, compiler.OptionManager.GenerateDebugInfo);
            if (ownsAssembly) AssemblyBuilderEx.ManifestModule = ModuleBuilder;
        }

        internal void SetEntryPoint()
        {
            // Does nothing without an entry method; WinExe maps to a windowed application, and
            // every other target to a console one.
            if (EntryMethodSym != null)
                AssemblyBuilderEx.AssemblyBuilder.SetEntryPoint(EntryMethodSym.MethodInfo, Target == TargetType.WinExe ? PEFileKinds.WindowApplication : PEFileKinds.ConsoleApplication);
        }

        // The Win32 resource file, or a version resource made from the assembly attributes (and the icon).
        internal void DefineUnmanagedEmbeddedResource()
        {
            AssemblyBuilder ab = AssemblyBuilderEx.AssemblyBuilder;
            // Used only in the error message, so the icon's path is named when there is no
            // resource file.
            FileInfo file = Win32ResourceFileInfo ?? Win32IconFileInfo;
            try
            {
                // An explicit resource file replaces the generated version resource; the icon is
                // added in either case.
                if (Win32ResourceFileInfo != null) ab.DefineUnmanagedResource(Win32ResourceFileInfo.FullName);
                else ab.DefineVersionInfoResource();
                if (Win32IconFileInfo != null) DefineIcon(ab, Win32IconFileInfo.FullName);
            }
            catch (Exception e) { compiler.Error(CSCERRID.ERR_BadWin32Res, new ErrArg(file?.FullName), new ErrArg(e.InnerException?.Message ?? e.Message)); }
        }

        // Mono's AssemblyBuilder reads no icon file: its own (internal) icon resources are built from it.
        static void DefineIcon(AssemblyBuilder ab, string file)
        {
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Creates a corlib System.Resources type by name, using non-public constructors too;
            // GetType throws if the type is absent.
            Func<string, object[], object> make = (name, args) => Activator.CreateInstance(typeof(object).Assembly.GetType("System.Resources." + name, true), any, null, args, null);
            MethodInfo add = typeof(AssemblyBuilder).GetMethod("AddUnmanagedResource", any);
            using (FileStream fs = File.OpenRead(file))
            {
                object reader = make("Win32IconFileReader", new object[] { fs });
                // One entry for each image in the icon file.
                Array entries = (Array)reader.GetType().GetMethod("ReadIcons", any).Invoke(reader, null);
                Array icons = Array.CreateInstance(typeof(object).Assembly.GetType("System.Resources.Win32IconResource"), entries.Length);
                for (int i = 0; i < entries.Length; i++)
                {
                    // Ids start at 1, so three entries become icons 1, 2 and 3; each is added to
                    // the assembly on its own.
                    icons.SetValue(make("Win32IconResource", new object[] { i + 1, 0, entries.GetValue(i) }), i);
                    add.Invoke(ab, new[] { icons.GetValue(i) });
                }
                // Added last, the group resource with id 1 refers to the whole array of icons.
                add.Invoke(ab, new[] { make("Win32GroupIconResource", new object[] { 1, 0, icons }) });
            }
        }

        // Writes the file (and the modules of its assembly).
        internal void EndAssemblyOutputFile(bool save)
        {
            // Modules that share the manifest's builder do not own it, so they return here and are
            // written by the manifest's Save.
            if (!save || !ownsAssembly) return;
            int platform = (int)compiler.OptionManager.Platform;
            // Mono writes only I386 PE32 images: a 64-bit platform is written as anycpu (which runs as 64-bit there).
            bool pe32 = (COMPILER.PlatformPEKind[platform] & PortableExecutableKinds.PE32Plus) == 0;
            // Attributes are applied only now, just before saving. When the platform's kind
            // includes PE32Plus, pe32 is false and entry 0 is used for both the PE kind and the
            // machine.
            try { AssemblyBuilderEx.Attributes.ForEach(AssemblyBuilderEx.AssemblyBuilder.SetCustomAttribute); AssemblyBuilderEx.AssemblyBuilder.Save(FileInfo.Name, COMPILER.PlatformPEKind[pe32 ? platform : 0], COMPILER.PlatformMachine[pe32 ? platform : 0]); }
            catch (Exception e) { compiler.Error(CSCERRID.ERR_OutputWriteFailed, new ErrArg(FileInfo.FullName), new ErrArg(e.Message)); }
        }
    }

    // Name is its logical name.
    internal class RESFILESYM : SYM
    {
        internal FileInfo FileInfo;
        internal ResourceAttributes Attributes;
        internal bool IsEmbedded;

        internal RESFILESYM NextResfile()
        {
            // Same walk as NextOutputFile, but it keeps only resource symbols.
            for (SYM s = NextSym; s != null; s = s.NextSym) if (s is RESFILESYM) return (RESFILESYM)s;
            return null;
        }
    }
}
