/*
 * Builds a library from no sources at all, so that only the reading of references and the lookup
 * of predefined types can produce diagnostics, and checks which CSnnnn errors appear in the
 * output.
 */
using Xunit;

namespace Elcs.Tests
{
    // Metadata import and predefined types, through a build of a library with no sources.
    public class ImportTests
    {
        /// <summary>
        /// Writes bad.dll before every compile so any test can name it with /r. Returns only the
        /// output text and drops the exit code.
        /// </summary>
        static string Compile(Elcs elcs, string args)
        {
            elcs.Write("bad.dll", "not an assembly");
            string output;
            elcs.Compile("/nologo /target:library /out:x.dll " + args, out output);
            return output;
        }

        [Fact]
        public void NoStdLibLeavesPredefinedTypesMissing()
        {
            using (Elcs elcs = new Elcs())
            {
                // With /nostdlib and no /r, no assembly is loaded, so every required predefined
                // type is reported missing.
                string output = Compile(elcs, "/nostdlib");
                Assert.Contains("error CS0518: The predefined type 'System.Object' cannot be found", output);
                Assert.Contains("error CS0518: The predefined type 'System.Int32' cannot be found", output);
                // Only required types give CS0518, so the output must not mention this one at all.
                Assert.DoesNotContain("System.Linq.Enumerable", output);   // optional
            }
        }

        [Theory]
        [InlineData("/r:System.Xml.dll /r:System.Data.dll")]        // found beside mscorlib; types of an unreferenced assembly
        [InlineData("/nostdlib /r:mscorlib.dll")]                   // mscorlib named on its own
        public void ReferencesAreImported(string args)
        {
            // Passes when no line of the output contains "error CS"; warnings are allowed.
            using (Elcs elcs = new Elcs())
                Assert.DoesNotContain("error CS", Compile(elcs, args));
        }

        [Theory]
        [InlineData("/r:bad.dll", "error CS0009: Cannot read the referenced file '")]
        public void BadReferencesAreReported(string args, string expected)
        {
            using (Elcs elcs = new Elcs())
                Assert.Contains(expected, Compile(elcs, args));
        }
    }
}
