/*
 * Runs C# 2 and 3 programs through Program and compares their whole output. It also compiles
 * faulty bodies through InMain and Compile and looks for each diagnostic at its position. Every
 * printed value can be traced by hand. Several query expressions bind to hand-written methods on
 * S, whose results come straight from their selector arguments.
 */
using Xunit;

namespace Elcs.Tests
{
    // C# 2/3: anonymous methods, lambdas and closures, extension methods, var, new[], anonymous types, queries.
    public class CSharp3Tests
    {
        [Fact]
        public void LambdasAndQueriesRunAsCSharpSays()
        {
            // Counter's lambda keeps n alive, so the third c() returns 3. The combined delegate
            // calls c once more and then returns 5, which prints 65. The last line joins 2,1,3,
            // then adds SelectMany's r(1, 2) = 3, Join's r(3, 4) = 12, GroupJoin's x = 5 and
            // GroupBy's key 6 + 1 = 7.
            Assert.Equal("3 8 3 65\n20,30,{ A = 1, B = b }\n{ x = 4, Sq = 16 }\n{ x = 2, Sq = 4 }\n2,1,331257\n", Elcs.Program(@"using System;
using System.Collections.Generic;
using System.Linq; using F = System.Func<int, int>; using G = System.Func<int, int, int>;
static class X { public static int Twice(this int x) { return x * 2; } }
class S { public int SelectMany(F c, G r) { return r(1, 2); } public int Join(int i, F o, F k, G r) { return r(3, i); } public int GroupJoin(int i, F o, F k, G r) { return r(5, i); }
    public int GroupBy(F k) { return k(6); } }
class P {
    static Func<int> Counter() { int n = 0; return () => ++n; }
    static void Main() {
        Func<int> c = Counter(); c(); c();
        Func<int, Func<int, int>> add = a => delegate (int b) { return a + b; };
        var list = new List<int> { 1, 2, 3 };
        Console.WriteLine(c() + "" "" + 4.Twice() + "" "" + add(1)(2) + "" "" + list.Max(x => x * 2) + (c + (() => 5))());
        foreach (int i in list.Where(x => x > 1).Select(x => x * 10)) Console.Write(i + "","");
        Console.WriteLine(new { A = 1, B = ""b"" });
        var q = from x in new[] { 1, 2, 3, 4 } where x % 2 == 0 orderby x descending select new { x, Sq = x * x };
        foreach (var e in q) Console.WriteLine(e);
        S s = new S();
        Console.WriteLine(string.Join("","", (from x in new[] { 3, 1, 2 } orderby x % 2 select x).ThenBy(x => x)) + (from x in s from y in 0 select x + y)
            + (from x in s join y in 4 on x equals y select x * y) + (from x in s join y in 0 on x equals y into g select x) + (from x in s group x by x + 1));
    }
}"));
        }

        /// <summary>
        /// F(i =&gt; F(j =&gt; ...)) resolves both calls to Action&lt;int&gt; by parameter count,
        /// so it writes 1 + 1 = 2 after the 3 for "abc".
        /// </summary>
        [Fact]
        public void InferenceLookupAndReimplementation()
        {
            // Count gives 1 and the row counts give 1 + 1; these add as ints to 3 before meeting a
            // string. Pick(1.5, 2) infers double and prints 2. B reimplements I, so the cast calls
            // B's N. E.L in the global namespace is found before N.X.L from the using, which gives
            // 3. Y(0) picks the overload with more declared parameters, which returns 1.
            Assert.Equal("323v2ab212Bn3221\n", Elcs.Program(@"using System; using System.Linq; using System.Collections.Generic; using N;
namespace N { static class X { public static int L(this string s) { return 0; } } }
static class E { public static int L(this string s) { return s.Length; } }
class IntList : List<int> { }
interface I { string N(); } class A : I { public string N() { return ""A""; } } class B : A, I { public new string N() { return ""B""; } }
class P {
    static void F(Action<int> f) { f(1); } static void F(Action<int, int> f) { f(1, 2); }
    static R Apply<T, R>(T a, Func<T, R> f) { return f(a); }
    static int Y(int a, params int[] b) { return 1; } static int Y(params int[] b) { return 2; }
    static string G<T>(T v) { return Apply(v, x => ""v""); }
    static string Len(string s) { return s + s.Length; }
    static T Pick<T>(T a, T b) { return b; }
    static int H<T>(IEnumerable<T> xs) { return 1; } static int K<T>(T? x) where T : struct { return 2; }
    static void Main() {
        IList<string> xs = new List<string> { ""abc"" }; int? n = 1; int[][] a = { new[] { 1, 2 }, new[] { 3 } };
        foreach (var s in xs) Console.Write(s.Length);
        F(i => F(j => Console.Write(i + j)));
        Console.WriteLine(new List<int> { 4, 5 }.Count(x => x > 4) + a.Select(r => r.Where(x => x > 1).Count()).Sum() + G(12) + Pick(1.5, 2) + Apply(""ab"", Len) + H(new IntList()) + K(n) + ((I)new B()).N() + Apply(null, (string s) => ""n"") + ((Func<int>)""abc"".L)() + ""ab"".L() + new[] { 1, (short)2 }[1] + Y(0));
    }
}"));
        }

        /// <summary>
        /// Expression trees are checked through NodeType and ToString, so the &amp;&amp; in cheap
        /// shows as AndAlso, and the decimal? body shows Convert nodes around its int constants.
        /// </summary>
        [Fact]
        public void LambdasToExpressionTrees()
        {
            // The query and the later Count read limit through the closure, so raising it to 30
            // lets all three items count. ck overflows at int.MaxValue, and the catch prints the
            // checked node types, X as 7 and a count of 2 from the nested initializers.
            Assert.Equal("AndAlso i True\npos8 -2 Conditional\n4 9 x => ((x * Convert(2, Nullable`1)) + Convert(1, Nullable`1))\nCUP,PEN\n3 25\nAddChecked ConvertChecked 72d => new <>f__AnonymousType0`1(T = Convert(d, DateTimeOffset))\n", Elcs.Program(@"using System; using System.Linq; using System.Linq.Expressions;
class Item { public string Name; public int Price; public Item(string n, int p) { Name = n; Price = p; } }
class In { public int X; public System.Collections.Generic.List<int> L = new System.Collections.Generic.List<int>(); } class Out { public In I = new In(); }
class P {
    static int Twice(int x) { return 2 * x; }
    static void Main() {
        int? limit = 10;
        Expression<Func<Item, bool>> cheap = i => i.Price < limit && i != null;
        Expression<Func<int, string>> show = n => n > 0 ? ""pos"" + Twice(n) : ((double)n).ToString();
        Expression<Func<string, Item>> make = s => new Item(s, s.Length);
        Expression<Func<int[], int>> first = a => a[0] + a.Length;
        Expression<Func<decimal?, decimal?>> e = x => x * 2 + 1;
        Console.WriteLine(cheap.Body.NodeType + "" "" + cheap.Parameters[0].Name + "" "" + cheap.Compile()(new Item(""pen"", 3)));
        Console.WriteLine(show.Compile()(4) + "" "" + show.Compile()(-2) + "" "" + show.Body.NodeType);
        Console.WriteLine(make.Compile()(""book"").Price + "" "" + first.Compile()(new[] { 7, 8 }) + "" "" + e);
        IQueryable<Item> items = new[] { new Item(""pen"", 3), new Item(""lamp"", 25), new Item(""cup"", 6) }.AsQueryable();
        var names = from i in items where i.Price < limit orderby i.Name select i.Name.ToUpper();
        Console.WriteLine(string.Join("","", names.ToArray()));
        limit = 30;
        Console.WriteLine(items.Count(i => i.Price < limit) + "" "" + items.Where(i => i.Name == ""lamp"").Select(i => i.Price).Sum());
        Expression<Func<int, int>> ck = x => checked(x + 1); Expression<Func<long, int>> cv = x => checked((int)x); Expression<Func<DateTime, object>> t = d => new { T = (DateTimeOffset)d };
        In n = (((Expression<Func<Out>>)(() => new Out { I = { X = 7, L = { 1, 2 } } })).Compile())().I;
        try { ck.Compile()(int.MaxValue); } catch (OverflowException) { Console.WriteLine(ck.Body.NodeType + "" "" + cv.Body.NodeType + "" "" + n.X + n.L.Count + t); }
    }
}"));
        }

        /// <summary>
        /// Positions use the same start as the other InMain bodies: the third line, column 26. So
        /// in "var v;" CS0818 falls on the v at offset 4, column 30.
        /// </summary>
        [Theory]
        [InlineData("int i = x => x;", "a.cs(3,34): error CS1660:")]
        [InlineData("System.Func<int, int> f = (x, y) => x;", "a.cs(3,52): error CS1593:")]
        [InlineData("System.Func<int, int> g = (long x) => 1;", "a.cs(3,53): error CS1678:")]
        [InlineData("System.Func<int> h = () => { };", "a.cs(3,47): error CS1643:")]
        [InlineData("var v;", "a.cs(3,30): error CS0818:")]
        [InlineData("var w = null;", "a.cs(3,30): error CS0815:")]
        [InlineData("var a = new[] { 1, \"a\" };", "a.cs(3,34): error CS0826:")]
        [InlineData("var a = new { A = 1, A = 2 };", "a.cs(3,47): error CS0833:")]
        [InlineData("var q = from c in 5 select c;", "a.cs(3,46): error CS1936:")]
        [InlineData("var q = from x in new[] { 1 } let x = 2 select x;", "a.cs(3,56): error CS1930:")]
        [InlineData("var l = new System.Collections.Generic.List<int> { Count = 1 };", "a.cs(3,77): error CS0200:")]
        [InlineData("} static void E(this int x) {", "a.cs(3,40): error CS1106:")]
        [InlineData("System.Linq.Expressions.Expression<System.Func<int, int>> e = x => { return x; };", "a.cs(3,88): error CS0834:")]
        public void ErrorsAtTheirPlace(string body, string expected)
        {
            // Only the diagnostic text is matched; the exit code is ignored.
            Assert.Contains(expected, Elcs.Compile(Elcs.InMain(body), out int exit));
        }
    }
}
