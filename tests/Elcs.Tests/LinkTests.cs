using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Elcs.Tests
{
    // Modules, libraries, resources, identity; output read with System.Reflection.Metadata.
    public class LinkTests
    {
        /// <summary>
        /// Opens the built file in the test's directory. Both the reader and its stream stay open
        /// for the rest of the test.
        /// </summary>
        static PEReader Pe(Elcs e, string file) => new PEReader(File.OpenRead(e.Dir + "/" + file));

        /// <summary>
        /// Walks up from the test binaries' directory until an ancestor holds the given relative
        /// path. If none does, d becomes null and the next FullName throws.
        /// </summary>
        static string Sample(string file)
        {
            for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); ; d = d.Parent)
                if (File.Exists(d.FullName + "/" + file)) return d.FullName + "/" + file;
        }

        /// <summary>
        /// Stores the full key pair as a CSP blob in k.snk. Returns the option padded with spaces
        /// so it can be joined between other options without separators.
        /// </summary>
        static string Key(Elcs e, RSACryptoServiceProvider rsa)
        {
            File.WriteAllBytes(e.Dir + "/k.snk", rsa.ExportCspBlob(true));
            return " /keyfile:k.snk ";
        }

        [Fact]
        public void ModuleInternalsStayInItsAssembly()
        {
            using (Elcs e = new Elcs())
            {
                // The module declares interface S and attribute class A with no access modifier,
                // so both are internal. The library below may still use them because the module
                // becomes part of its assembly.
                e.Build("/target:module /out:m.netmodule " + e.Write("m.cs", "namespace M { interface S { } class A : System.Attribute { } }"));
                e.Build("/target:library /out:l.dll /addmodule:m.netmodule " + e.Write("l.cs", "[M.A] interface Z : M.S {}"));
                MetadataReader md = Pe(e, "l.dll").GetMetadataReader();
                // Single throws unless the manifest lists exactly one file, and that file must be
                // the added module.
                Assert.Equal("m.netmodule", md.GetString(md.GetAssemblyFile(md.AssemblyFiles.Single()).Name));
                // A third compilation that references l.dll cannot see the internal M.S. In
                // "interface W : M.S {}" the S is at column 17, so the error points at the
                // inaccessible name.
                Assert.Contains("w.cs(1,17): error CS0122:", e.Build("/target:library /r:l.dll " + e.Write("w.cs", "interface W : M.S {}"), 1));
            }
        }

        [Fact]
        public void ResourcesAreEmbeddedAndLinked()
        {
            using (Elcs e = new Elcs())
            {
                File.WriteAllBytes(e.Dir + "/a.ico", Convert.FromBase64String("AAABAAEAAQEAAAEAIAAEAAAAFgAAAEVMQ1M="));   // image "ELCS"
                Directory.CreateDirectory(e.Dir + "/res");
                e.Write("res/a.txt", "embedded");
                e.Write("res/b.txt", "linked");
                e.Build("/target:library /out:r.dll /resource:res/a.txt,A /linkresource:res/b.txt,B,private /win32icon:a.ico");
                Assert.Equal("linked", File.ReadAllText(e.Dir + "/b.txt"));     // copied beside r.dll
                MetadataReader md = Pe(e, "r.dll").GetMetadataReader();
                // Sorting the manifest resource names and joining them gives "AB" only if both the
                // embedded and the linked resource are listed under their given names.
                Assert.Equal("AB", string.Concat(md.ManifestResources.Select(h => md.GetString(md.GetManifestResource(h).Name)).OrderBy(n => n)));
                // Latin1 maps each byte to exactly one char, so searching the string is a byte
                // search of the whole image.
                string dll = File.ReadAllText(e.Dir + "/r.dll", Encoding.Latin1);
                Assert.True(dll.Contains("embedded") && dll.Contains("ELCS"));
            }
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("/delaysign+", false)]
        public void KeyFileGivesThePublicKey(string delay, bool signed)
        {
            using (Elcs e = new Elcs())
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);
                e.Build("/target:library /out:s.dll" + Key(e, rsa) + delay);
                PEReader pe = Pe(e, "s.dll");
                MetadataReader md = pe.GetMetadataReader();
                // Both sides drop their headers, the first 8 bytes of the CSP public blob and the
                // first 20 of the metadata key blob, so what is compared is the key material
                // itself.
                Assert.Equal(rsa.ExportCspBlob(false).Skip(8), md.GetBlobBytes(md.GetAssemblyDefinition().PublicKey).Skip(20));
                DirectoryEntry sig = pe.PEHeaders.CorHeader.StrongNameSignatureDirectory;
                // With a key file alone the strong-name signature area holds nonzero bytes. With
                // /delaysign+ the space is reserved but left all zero.
                Assert.Equal(signed, pe.GetSectionData(sig.RelativeVirtualAddress).GetContent(0, sig.Size).Any(b => b != 0));
            }
        }

        [Theory]
        [InlineData("/keyfile:none.snk", "error CS1548:")]
        [InlineData("/moduleassemblyname:m", "error CS0734:")]
        [InlineData("/win32icon:x.ico", "error CS1583:")]
        public void IdentityAndResourceErrors(string args, string expected)
        {
            using (Elcs e = new Elcs())
            {
                // The empty x.ico exists, so /win32icon:x.ico is rejected as an unreadable icon
                // (CS1583) and not as a missing file. none.snk does not exist, so it gives CS1548.
                // /moduleassemblyname with a library target gives CS0734.
                e.Write("x.ico", "");
                Assert.Contains(expected, e.Build("/target:library /out:x.dll " + args, 1));
            }
        }

        // Assembly and module attributes from source, a friend assembly, a key file named by attribute (CS1699 once), declarative security (CS0618 once).
        [Fact]
        public void GlobalAttributesAreWritten()
        {
            using (Elcs e = new Elcs())
            {
                // The library grants its internals to assembly "a". That is the name a.exe gets
                // from its first source file a.cs, so the internal F.S is callable there.
                e.Build("/target:library /out:f.dll " + e.Write("f.cs", "[assembly: System.Runtime.CompilerServices.InternalsVisibleTo(\"a\")] [module: System.Runtime.InteropServices.DefaultCharSet(System.Runtime.InteropServices.CharSet.Unicode)] public class F { internal static string S() { return \"f\"; } }"));
                // Only k.snk is needed here: the AssemblyKeyFile attribute in a.cs names it. The
                // key object is not used again.
                Key(e, new RSACryptoServiceProvider(1024));
                // A successful build must print exactly two non-empty lines: the single CS1699 for
                // the key-file attribute and the single CS0618 for the obsolete RequestMinimum.
                Assert.Equal(2, e.Build("/r:f.dll " + e.Write("a.cs", @"using System; using System.Linq; using System.Reflection; using System.Security.Permissions;
[module: Tag] [assembly: Tag] [assembly: SecurityPermission(SecurityAction.RequestMinimum)] [assembly: AssemblyTitle(""t"")] [assembly: AssemblyKeyFile(""k.snk"")]
class TagAttribute : Attribute { }
[SecurityPermission(SecurityAction.Demand)] class P { static void Main() { Console.Write(F.S() + string.Concat(typeof(P).Module.GetCustomAttributes(false).Concat(typeof(P).Assembly.GetCustomAttributes(false)).Select(a => "" "" + a.GetType().Name).OrderBy(n => n))); } }")).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
                // "f" comes from the friend call. TagAttribute appears twice, once from the module
                // and once from the assembly attribute list. The compiler adds
                // CompilationRelaxations, Debuggable and RuntimeCompatibility. SecurityPermission
                // is absent because it is written as declarative security, not as a custom
                // attribute.
                Assert.Equal("f AssemblyKeyFileAttribute AssemblyTitleAttribute CompilationRelaxationsAttribute DebuggableAttribute RuntimeCompatibilityAttribute TagAttribute TagAttribute", e.RunExe("a.exe"));
                MetadataReader md = Pe(e, "a.exe").GetMetadataReader();
                // The declarative security rows are read in table order: RequestMinimum for the
                // assembly, then Demand for class P.
                Assert.Equal("RequestMinimumDemand", string.Concat(md.DeclarativeSecurityAttributes.Select(h => md.GetDeclarativeSecurityAttribute(h).Action)));
            }
        }

        [Fact]
        public void SampleModuleIsLinkedAndRuns()
        {
            using (Elcs e = new Elcs())
            {
                // The sample sources are found by walking up from the test binaries with Sample.
                e.Build("/target:module /out:Sub.netmodule " + Sample("Sub/src/Sub.Prog1.cs"));
                e.Build("/addmodule:Sub.netmodule /out:part.exe " + Sample("part/src/Program.cs"));
                Assert.Equal("Sub Program: Called from Main\n", e.RunExe("part.exe"));
            }
        }

        [Fact]
        public void SignedLibraryIsUsedDirectlyAndThroughAnAlias()
        {
            using (Elcs e = new Elcs())
            {
                Directory.CreateDirectory(e.Dir + "/lib");
                e.Build("/unsafe /target:library /out:lib/l.dll" + Key(e, new RSACryptoServiceProvider(1024)) + e.Write("l.cs", @"[assembly: System.Reflection.AssemblyVersion(""1.2.3.4"")]
namespace N { public class C { public static string Hi() { return ""hi""; } } public unsafe struct B { public fixed int D[2]; } }"));
                e.Write("t.txt", "text of t");
                // /lib:lib lets the plain /r:l.dll find lib/l.dll. The same file is referenced a
                // second time under extern alias A. p.exe is written into lib so that l.dll sits
                // beside it at run time.
                e.Build("/unsafe /lib:lib /r:l.dll /r:A=lib/l.dll /resource:t.txt,T /out:lib/p.exe " + e.Write("p.cs", @"extern alias A; using System;
unsafe class P { static void Main() { var b = new N.B(); b.D[1] = 5; Console.WriteLine(N.C.Hi() + A::N.C.Hi() + b.D[1]); var n = typeof(N.C).Assembly.GetName();
Console.WriteLine(new System.IO.StreamReader(typeof(P).Assembly.GetManifestResourceStream(""T"")).ReadToEnd() + n.Version + n.GetPublicKeyToken().Length); } }"));
                Assert.Equal("hihi5\ntext of t1.2.3.48\n", e.RunExe("lib/p.exe"));
            }
        }
    }
}
