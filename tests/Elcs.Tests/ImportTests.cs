using System.IO;
using Xunit;

namespace Elcs.Tests
{
    // Metadata import and predefined types, through a build of a library with no sources.
    public class ImportTests
    {
        static string Compile(Elcs elcs, string args)
        {
            Directory.CreateDirectory(Path.Combine(elcs.Dir, "libdir"));
            File.Copy(Vsa(), Path.Combine(elcs.Dir, "libdir", "copy.dll"));
            elcs.Write("bad.dll", "not an assembly");
            string output;
            elcs.Compile("/nologo /target:library /out:x.dll " + args, out output);
            return output;
        }

        // The stand-in Microsoft.Vsa.dll built beside elcs.exe: a library to copy.
        static string Vsa()
        {
            for (DirectoryInfo d = new DirectoryInfo(System.AppContext.BaseDirectory); ; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "001_Elcs", "bin")))
                    return Directory.GetFiles(Path.Combine(d.FullName, "001_Elcs", "bin"), "Microsoft.Vsa.dll", SearchOption.AllDirectories)[0];
        }

        [Fact]
        public void NoStdLibLeavesPredefinedTypesMissing()
        {
            using (Elcs elcs = new Elcs())
            {
                string output = Compile(elcs, "/nostdlib");
                Assert.Contains("error CS0518: The predefined type 'System.Object' cannot be found", output);
                Assert.Contains("error CS0518: The predefined type 'System.Int32' cannot be found", output);
                Assert.DoesNotContain("System.Linq.Enumerable", output);   // optional
            }
        }

        [Theory]
        [InlineData("/r:System.Xml.dll /r:System.Data.dll")]        // found beside mscorlib; types of an unreferenced assembly
        [InlineData("/lib:libdir /r:copy.dll")]                     // found through /lib
        [InlineData("/r:X=System.Xml.dll /r:System.Xml.dll")]       // one assembly under an extern alias and the global one
        [InlineData("/nostdlib /r:mscorlib.dll")]                   // mscorlib named on its own
        public void ReferencesAreImported(string args)
        {
            using (Elcs elcs = new Elcs())
                Assert.DoesNotContain("error CS", Compile(elcs, args));
        }

        [Theory]
        [InlineData("/r:bad.dll", "error CS0009: Cannot read the referenced file '")]
        [InlineData("/r:copy.dll", "error CS0006: Cannot find the referenced file 'copy.dll'")]
        public void BadReferencesAreReported(string args, string expected)
        {
            using (Elcs elcs = new Elcs())
                Assert.Contains(expected, Compile(elcs, args));
        }
    }
}
