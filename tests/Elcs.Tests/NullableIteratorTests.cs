/*
 * Compiles and runs C# 2 programs that mix nullable arithmetic, boxing and comparison with
 * iterators, and checks the exact console output. Compile-only cases check which diagnostic an
 * invalid iterator or nullable use raises and that the exit code is 1.
 */
using Xunit;

namespace Elcs.Tests
{
    // C# 2: nullable types (lifted operators, ??, boxing) and iterators (state machine, finally on Dispose).
    public class NullableIteratorTests
    {
        const string Program = @"using System; using System.Collections.Generic;
class P {
    static IEnumerable<T> Take<T>(IEnumerable<T> src, int n) {
        try { foreach (T x in src) { if (n-- <= 0) yield break; yield return x; } }
        finally { Console.Write(""F""); }
    }
    static IEnumerable<int> Nums() { for (int i = 1; ; i++) try { yield return i; } finally { Console.Write(""f"" + i); } }
    static void Main() {
        int? a = 5, b = null; bool? t = true, n = null; decimal? d = 1; d++;
        Console.WriteLine((a + 1) + "" "" + (a + b == null) + (a > b) + (b == null) + (a != 5) + (b ?? 7) + (int)a);
        object o = b; Console.WriteLine((o == null) + "" "" + (t & n) + (false & n) + (long?)a * 2 + (o is int?) + d);
        foreach (int i in Take(Nums(), 2)) foreach (string s in Take(new List<string>(new string[] { ""x"", ""y"" }), i)) Console.Write(s);
        Console.WriteLine();
        foreach (int i in Nums()) { if (i == 2) break; Console.Write(i); }
    }
}";

        [Fact]
        public void NullableAndIteratorProgramRuns()
        {
            // Line one: a+1=6, a+b is null, a>b against null is False, b??7=7, (int)a=5. Line two:
            // t&n is null and prints empty, while false&n is False. Line three: inner Take(list,1)
            // prints "xF", Nums resumes and prints f1, then Take(list,2) prints "xyF". The outer
            // Take stops at 3 and disposes Nums, which runs f3 before its own F. Line four: break
            // at 2 disposes Nums, so f2 follows f1.
            Assert.Equal("6 TrueFalseTrueFalse75\nTrue False10False2\nxFf1xyFf2f3F\n1f1f2", Elcs.Program(Program));
        }

        // Lambdas in iterators capture the iterator's locals, parameters and this (in a generic class too).
        [Theory]
        [InlineData(@"static IEnumerable<Func<int>> Make(int n) { for (int i = 0; i < n; i++) { int j = i; yield return () => j * 10 + n; } }
    static void Main() { foreach (var f in Make(3)) Console.Write(f() + "" ""); }", "3 13 23 ")]
        [InlineData(@"static void Main() { foreach (var f in new G<string>(""a"").M(new[] { ""x"", ""y"" })) Console.Write(f() + "" ""); }
}
class G<T> {
    T tag; int k = 5;
    public G(T t) { tag = t; }
    public IEnumerable<Func<string>> M(T[] xs) { yield return () => ""c""; foreach (T x in xs) { T y = x; yield return () => tag + "":"" + y + k; } }", "c a:x5 a:y5 ")]
        public void LambdaInIteratorRuns(string members, string expected)
        {
            // Make(3) gives a fresh j per loop pass, so the closures return 0*10+3, 1*10+3 and
            // 2*10+3. The generic case captures this for tag and k, and the loop local y.
            Assert.Equal(expected, Elcs.Program("using System; using System.Collections.Generic;\nclass P {\n    " + members + "\n}\n"));
        }

        [Theory]
        [InlineData("IEnumerable<int> F() { return null; yield break; }", "a.cs(3,28): error CS1622:")]
        [InlineData("int F() { yield return 1; }", "a.cs(3,9): error CS1624:")]
        [InlineData("IEnumerator<int> F() { try { } finally { yield break; } }", "a.cs(3,46): error CS1625:")]
        [InlineData("IEnumerable<int> F() { try { yield return 1; } catch { } }", "a.cs(3,34): error CS1626:")]
        [InlineData("IEnumerable<int> F() { int? x = null; int y = x; yield break; }", "a.cs(3,51): error CS0266:")]
        public void IteratorAndNullableErrors(string member, string expected)
        {
            Assert.Contains(expected, Elcs.Compile("using System.Collections.Generic;\nclass P {\n    " + member + "\n    static void Main() { }\n}\n", out int exit));
            Assert.Equal(1, exit);
        }
    }
}
