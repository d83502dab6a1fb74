/*
 * Feeds single source strings through the lexer, preprocessor and parser and checks the reported
 * diagnostic lines, with exact file, line and column. A large all-constructs sample must produce
 * no syntax error code, whatever the later phases say.
 */
using Xunit;

namespace Elcs.Tests
{
    // Lexer, preprocessor and parser: the CSnnnn lines only.
    public class ParserTests
    {
        /// <summary>
        /// Every compile runs at warning level 4, so low-level warnings such as CS0078 appear in
        /// the output.
        /// </summary>
        static string Compile(string source, string args = "") { return Elcs.Compile(source, out int exit, "/warn:4 " + args); }

        [Theory]
        [InlineData("", "error CS1029: #error directive: 'none'")]
        [InlineData("/define:A", "error CS1029: #error directive: 'a'")]
        [InlineData("/define:B;X", "error CS1029: #error directive: 'b'")]
        public void FalseIfIsSkippedAndDefineTurnsItOn(string args, string expected)
        {
            // With nothing defined, the #else branch reports 'none'. With A defined, the first
            // branch wins. With B, the #elif is B && !(false || false), so it is true. The nested
            // #if A inside #else is skipped, so "this is skipped" is never lexed as code.
            string output = Compile("#if A\n#error a\n#elif B && !(A || false)\n#error b\n#else\n#error none\n#if A\nthis is skipped\n#endif\n#endif\nclass C { }\n", args);
            Assert.Contains(expected, output);
            // Splitting on "error CS" yields one more piece than there are matches, so this
            // requires exactly one error.
            Assert.Equal(1, output.Split("error CS").Length - 1);
        }

        /// <summary>
        /// The extern alias X and X::Y.Z name nothing, and the goto loops never end. Only syntax is
        /// checked, so these do not matter to the test.
        /// </summary>
        const string AllConstructs = @"extern alias X;
using System; using System.Collections.Generic; using System.Linq; using L = System.Collections.Generic.List<int>;
[assembly: System.Reflection.AssemblyVersion(""1.0"")]
namespace N.M {
  public delegate T D<T>(T a, ref int b, out int c, params object[] d) where T : class, new();
  [Flags] enum E : byte { A = 1, B = A | 2, }
  interface I<T> where T : struct { int P { get; set; } void M(T t); event Action V; T this[int i] { get; } }
  public abstract partial class B<T, U> : object, IDisposable where T : IComparable<T> where U : new() {
    public const int K = 1, K2 = K << 2; static readonly int[] a = { 1, 2 }; int[][,] j; volatile int v;
    public int Auto { get; private set; } public abstract int Abs { get; }
    public int this[int i, string s] { get { return i; } set { v = value; } }
    public event EventHandler Ev; public event EventHandler Ev2 { add { Ev += value; } remove { Ev -= value; } }
    static B() { } public B() : this(1) { } public B(int x) : base() { } ~B() { }
    public void Dispose() { } partial void Pm(); public virtual V G<V>(V v) where V : T { return default(V); }
    public static B<T, U> operator +(B<T, U> x, B<T, U> y) { return x; } public static bool operator true(B<T, U> x) { return true; }
    public static bool operator false(B<T, U> x) { return false; } public static int operator >>(B<T, U> x, int n) { return n >> 1; }
    public static implicit operator int(B<T, U> x) { return 0; } public static explicit operator B<T, U>(long x) { return null; }
    unsafe void Ptr(int* p) { *p = 1; fixed (int* r = &a[0]) { r[0] = p->GetHashCode(); } int* s = stackalloc int[4]; }
    unsafe struct F { public fixed int Data[16]; }
  }
  static class Ext { public static int Twice(this int x) { return x * 2; } }
  class P {
    static IEnumerable<int> It() { yield return 1; yield break; }
    static void Main(string[] args) {
      int a = -2147483648, b = 0x1F; long l = 5L; uint u = 4000000000; float f = 1.5f; double d = .5e3; decimal m = 1.5m;
      char c = '\u0041'; string s = ""a\t"" + @""c:\""""x""; bool t = true && !false || a < b; object o = (object)a;
      var x = a + b * 2 - (a % 3) / 1 << 2 >> 1; x += 1; x >>= 1; x++; --x; x = ~x; string s2 = o as string;
      int? n = null; int nn = n ?? 0; int k = t ? 1 : 2; bool isn = o is int? ? true : false; x = (int)-x + (x);
      var ia = new[] { 1, 2 }; int[,] m2 = { { 1 }, { 2 } }; var jag = new int[2][];
      var list = new List<int> { 1, 2 }; var dict = new Dictionary<string, List<int>> { { ""a"", null } };
      var an = new { A = 1, b, list.Count };
      Func<int, int> f1 = y => y + 1; Func<int, int, int> f2 = (y, z) => { return y + z; }; Func<int, int> f3 = (int y) => y;
      Action d1 = delegate { }; Action<int> d2 = delegate(int q) { Console.WriteLine(q); };
      Type ty = typeof(Dictionary<,>); int sz = sizeof(int); int ch = checked(a + 1) + unchecked(a - 1);
      var q1 = from i in list where i > 1 orderby i descending, i select i * 2;
      var q2 = from int i in list from j in list let w = i + j join z in list on i equals z into g group w by w % 2 into h select h.Key;
      var q3 = list.Where(i => i > 2).Select((i, j) => i + j).ToList(); global::System.Console.WriteLine(X::Y.Z);
      if (a > 0) a = 1; else if (a < 0) a = 2; else { } while (a < 10) a++; do { a--; } while (a > 0);
      for (int i = 0, j = 1; i < 10; i++, j++) { continue; } for (;;) { break; } foreach (var it in list) { }
      switch (a) { case 1: case 2: break; case 3: goto case 1; default: goto default; }
      try { throw new Exception(); } catch (ArgumentException ex) { throw; } catch { } finally { }
      checked { a++; } unchecked { a--; } lock (o) { } using (var r = new System.IO.MemoryStream()) { } using (o as IDisposable) ;
      unsafe { int z = 0; int* pz = &z; } const int cc = 5; lbl: a++; goto lbl;
    }
  }
}";

        [Fact]
        public void EachConstructParsesWithoutError()
        {
            // syntax errors only: the later phases may still object to what the constructs mean
            Assert.DoesNotMatch(@"error CS(10\d\d|151[3-9]|152\d|0742|0594)", Compile(AllConstructs));
        }

        [Theory]
        [InlineData("class C\n{\n    static void Main() {\n        System.Console.WriteLine(1)\n    }\n}\n", "a.cs(4,36): error CS1002: Missing ';'")]
        [InlineData("class C\n{\n    void M() { }\n", "a.cs(3,17): error CS1513: Missing '}'")]
        [InlineData("class C { void M() { M(1; } }", "a.cs(1,25): error CS1026:")]
        [InlineData("class C { int x = ; }", "a.cs(1,19): error CS1525: ';' is not valid in an expression")]
        [InlineData("class C { void M() { int[] a = null; a[0 = 1; } }", "a.cs(1,45): error CS1003: Syntax error: missing ']'")]
        [InlineData("class C { 5 }", "a.cs(1,11): error CS1519: Token '5' does not belong")]
        [InlineData("class C { } }", "a.cs(1,13): error CS1022:")]
        [InlineData("class C", "a.cs(1,8): error CS1514:")]
        [InlineData("class C { void M() { if (true) int x = 1; } }", "a.cs(1,32): error CS1023:")]
        [InlineData("class C { void M() { try { } } }", "a.cs(1,29): error CS1524:")]
        [InlineData("class C { void M() { var q = from x in y where x; } }", "a.cs(1,49): error CS0742:")]
        [InlineData("class C { string s = \"ab\n; }", "a.cs(1,22): error CS1010:")]
        [InlineData("class C { char c = 'ab'; }", "a.cs(1,20): error CS1012:")]
        [InlineData("class C { int i = 99999999999999999999; }", "a.cs(1,19): error CS1021:")]
        [InlineData("class C { long l = 1l; }", "a.cs(1,20): warning CS0078:")]
        [InlineData("class C { double d = 1e400; }", "a.cs(1,22): error CS0594:")]
        [InlineData("class C { } /* open", "a.cs(1,13): error CS1035:")]
        [InlineData("class C { }\n#endif", "a.cs(2,1): error CS1028:")]
        [InlineData("#if X\nclass C { }", "a.cs(2,12): error CS1027:")]
        [InlineData("class C { }\n#define X", "a.cs(2,1): error CS1032:")]
        [InlineData("#if (X\n#endif", "a.cs(1,7): error CS1517:")]
        [InlineData("#line 100 \"b.cs\"\n#error mapped", "b.cs(100,8): error CS1029:")]
        public void SyntaxErrorsAreReportedWhereTheyAre(string source, string expected)
        {
            Assert.Contains(expected, Compile(source));
        }

        [Fact]
        public void PragmaWarningDisableSilencesUntilRestore()
        {
            // The restore re-enables CS1030, so only the second directive is reported, at column
            // 10 where its text starts.
            string output = Compile("#pragma warning disable 1030\n#warning quiet\n#pragma warning restore 1030\n#warning loud\nclass C { }\n");
            Assert.DoesNotContain("quiet", output);
            Assert.Contains("a.cs(4,10): warning CS1030: #warning directive: 'loud'", output);
        }
    }
}
