/*
 * Runs the compiler driver on bad command lines and response files and checks the exit code of 1
 * and the diagnostic text, before any source is compiled.
 */
using Xunit;

namespace Elcs.Tests
{
    public class StartTests
    {
        [Fact]
        public void NoArgumentsPrintsBannerAndNeedsSources()
        {
            using (Elcs elcs = new Elcs())
            {
                string output;
                // Without /nologo the banner is printed even when the run fails for lack of source
                // files (CS1562).
                Assert.Equal(1, elcs.Compile("", out output));
                Assert.Contains("Microsoft (R) Shared Source CLI C# Compiler version", output);
                Assert.Contains("error CS1562:", output);
            }
        }

        [Theory]
        [InlineData("-nologo nothere.cs", "error CS2001: Cannot find the source file 'nothere.cs'")]
        [InlineData("/nologo /nosuchoption", "error CS2007: '/nosuchoption' is not a known option")]
        [InlineData("/nologo /target:dll", "error CS2019:")]
        [InlineData("/nologo /reference:nothere.dll", "error CS0006: Cannot find the referenced file 'nothere.dll'")]
        [InlineData("/nologo /warn:7", "error CS1900:")]
        [InlineData("/nologo /out:", "error CS2005:")]
        public void BadUsageIsReported(string args, string expected)
        {
            using (Elcs elcs = new Elcs())
            {
                string output;
                Assert.Equal(1, elcs.Compile(args, out output));
                Assert.Contains(expected, output);
            }
        }

        [Fact]
        public void ResponseFileIsRead()
        {
            using (Elcs elcs = new Elcs())
            {
                // The response file has a '#' comment line, a quoted name with a space kept as one
                // argument, and a reference to itself.
                elcs.Write("args.rsp", "# options\n/nologo \"nothere 2.cs\" @args.rsp\n");
                string output;
                Assert.Equal(1, elcs.Compile("@args.rsp", out output));
                // The exact match after Trim shows that /nologo inside the response file
                // suppressed the banner. The recursive @args.rsp is reported before the missing
                // source, and nothing else is printed.
                Assert.Equal("error CS2003: The response file 'args.rsp' is included more than once\nerror CS2001: Cannot find the source file 'nothere 2.cs'", output.Trim());
            }
        }
    }
}
