/*
 * Checks how method bodies are bound. Some tests run whole programs and compare everything they
 * print; others compile faulty bodies and look for each expected diagnostic at its line and
 * column. Program returns what the compiled program writes, and Compile returns the diagnostic
 * text and sets an exit code. By the expected positions, InMain places a body on the third line
 * starting at column 26.
 */
using Xunit;

namespace Elcs.Tests
{
    // Method bodies: statements and expressions bound (and then compiled) as C# says.
    public class BindTests
    {

        /// <summary>
        /// Each WriteLine in Main gives one line of the expected text. In the first line, 7 / 3 is
        /// 2, 7 % 3 is 1 and 7 &lt;&lt; 2 is 28. big steps past int.MaxValue to 2147483648, 7 / 2.0
        /// is 3.5, and 'a' + 2 cast to char is c.
        /// </summary>
        const string Features = @"using System;
using System.Collections;
enum Color { Red, Green = 5, Blue }
enum E : byte { X = 1, Y }
struct Money {
    public int Cents;
    public Money(int c) { Cents = c; }
    public static Money operator +(Money a, Money b) { return new Money(a.Cents + b.Cents); }
    public static implicit operator Money(int d) { return new Money(d * 100); }
    public override string ToString() { return ""$"" + Cents / 100; }
}
class Bag {
    int[] items = new int[4];
    public int this[int i] { get { return items[i]; } set { items[i] = value; } }
    public int Total { get { return items[0] + items[1]; } }
    public Color Color = Color.Green;
    public virtual event EventHandler Changed;
    public void Fire() { if (Changed != null) Changed(this, EventArgs.Empty); } public static implicit operator string(Bag b) { return ""b""; }
}
class Bag2 : Bag { public override event EventHandler Changed { add { base.Changed += value; } remove { } } }
class P {
    delegate int D(int[] x);
    static int Sum(params int[] xs) { int s = 0; foreach (int x in xs) s += x; return s; }
    static void Swap(ref int a, ref int b) { int t = a; a = b; b = t; }
    static bool Get(out string v) { v = ""out""; return true; }
    static string Ov(int x) { return ""int""; }
    static string Ov(object x) { return ""object""; }
    static int fired;
    static T Pick<T>(T a, T b) { return b; } static Color G<T>(T b) where T : Bag { return b.Color; }
    static void OnChanged(object s, EventArgs e) { fired++; }
    static void Main() {
        int a = 7, b = 3; long big = int.MaxValue; big++;
        Console.WriteLine(a / b + "" "" + a % b + "" "" + (a << 2) + "" "" + big + "" "" + 7 / 2.0 + "" "" + (char)('a' + 2));
        Swap(ref a, ref b); string s; Get(out s);
        Console.WriteLine(a + "","" + b + "" "" + s + "" "" + Sum() + Sum(1, 2, 3) + "" "" + Ov(1) + Ov(""x""));
        Money m = 5; m = m + new Money(50); Console.WriteLine(m);
        Bag bag = new Bag2(); bag[0] = 40; bag[1] += 2; bag.Changed += OnChanged; bag.Fire();
        Console.WriteLine(bag.Total + "" "" + Pick(0, fired) + bag + bag.Color + G(bag));
        int[] arr = { 3, 1, 2 }; Color Color = Color.Blue; int[,] grid = new int[2, 3]; grid[1, 2] = arr[arr.Length - 1]++;
        Console.WriteLine(grid[1, 2] + "" "" + arr[2] + "" "" + (Color.Green | Color.Red) + "" "" + (int)Color + new D(Sum)(arr));
        foreach (string w in new string[] { ""go"", ""stop"", ""x"" })
            switch (w) { case ""go"": Console.Write(1); break; case ""stop"": Console.Write(2); goto default; default: Console.Write(3); break; }
        for (int i = 0; i < 10; i++) { try { if (i % 2 == 0) continue; if (i > 5) break; Console.Write(i); } finally { Console.Write('.'); } }
        Console.WriteLine();
        ArrayList list = new ArrayList { ""x"" }; foreach (string x in list) Console.Write(x);
        object o = ""str""; try { int bad = (int)o; Console.Write(bad); } catch (InvalidCastException) { Console.Write(""!""); }
        lock (list) { Console.Write(o is string ? ""s"" : ""n""); }
        string n = null; Console.WriteLine((n ?? ""dflt"") + (o as string) + typeof(int).Name + sizeof(long));
        int k = 0; again: k++; if (k < 3) goto again;
        try { checked { a = int.MaxValue; a++; } } catch (OverflowException) { Console.WriteLine(""overflow "" + k); }
        DayOfWeek d = 0; d++; foreach (var g in grid) k += g;
        switch ((int?)k) { case 5: goto case null; case null: Console.Write(d + 1 + """" + (int)d + (~E.Y & E.X)); break; }
    }
}";

        [Fact]
        public void FeaturesPrintWhatCSharpPrints()
        {
            // Money 5 converts to 500 cents, adding 50 gives 550, and ToString prints $5. grid[1,
            // 2] takes arr[2] as 2 before it becomes 3, so Sum over arr is 3 + 1 + 3 = 7 and the
            // local Blue casts to 6. The loop prints .1..3..5... because finally also runs on
            // continue and break. k ends at 5 after adding the grid, so case 5 jumps to case null,
            // and Monday + 1 prints Tuesday.
            Assert.Equal("2 1 28 2147483648 3.5 c\n3,7 out 06 intobject\n$5\n42 1bGreenGreen\n2 3 Green 67\n1233.1..3..5...\nx!sdfltstrInt328\noverflow 3\nTuesday1X", Elcs.Program(Features));
        }

        /// <summary>
        /// Each body must draw the given diagnostic somewhere in the output; the exit code is not
        /// checked.
        /// </summary>
        [Theory]
        [InlineData("int i = \"a\";", "a.cs(3,34): error CS0029:")]
        [InlineData("int i = j;", "a.cs(3,34): error CS0103:")]
        [InlineData("M(1, 2);", "a.cs(3,26): error CS1501:")]
        [InlineData("int i; int j = i;", "a.cs(3,41): error CS0165:")]
        [InlineData("bool b = \"a\" - 1;", "a.cs(3,35): error CS0019:")]
        [InlineData("return; M(1);", "a.cs(3,34): warning CS0162:")]
        [InlineData("byte b = 300;", "a.cs(3,35): error CS0031:")]
        [InlineData("int i = checked(int.MaxValue + 1);", "a.cs(3,42): error CS0220:")]
        [InlineData("string s = null; s.Nope();", "a.cs(3,45): error CS1061:")]
        [InlineData("M(\"x\");", "a.cs(3,28): error CS1503:")]
        [InlineData("System.Array.AsReadOnly(null);", "error CS0411:")]
        [InlineData("object o = null ?? \"x\";", "a.cs(3,37): error CS0019:")]
        [InlineData("} static int F(int x) { if (x > 0) return 1;", "a.cs(3,39): error CS0161:")]
        public void ErrorsAtTheirLine(string body, string expected)
        {
            // A body starts at column 26 of the third line, so in "int i = j;" the j at offset 8
            // falls at column 34.
            Assert.Contains(expected, Elcs.Compile(Elcs.InMain(body), out int exit));
        }

        [Theory]
        [InlineData("int i;", "a.cs(1,36): warning CS0168:")]
        [InlineData("string s = null;", "a.cs(1,39): warning CS0219:")]
        [InlineData("int i = 1, j; System.Func<int> f = () => i; M(out j); f();", "")]
        public void UnusedLocals(string body, string expected)
        {
            // The prefix is 31 characters long, so the body starts at column 32 and the i of "int
            // i;" sits at column 36. The third case draws no warning, since the lambda reads i and
            // M assigns j through out.
            string o = Elcs.Compile("class P { static void Main() { " + body + " } static void M(out int a) { a = 0; } }", out int exit);
            Assert.True(exit == 0, o);
            // An empty expected means the output must hold no warning at all, and the Contains
            // check after it then always passes.
            Assert.Equal(expected != "", o.Contains("warning"));
            Assert.Contains(expected, o);
        }

        // Structs, conversions, operators and nullable types
        [Fact]
        public void StructConversionOperatorNullableRules()
        {
            // c + 1 is 8, and 6.5m + 60 truncates to char 66, which is B. t && u first tests
            // false(t), then t & u returns u, whose false operator gives "not". u || t returns t,
            // giving "or". 1 + null is null, so r == null prints True.
            Assert.Equal("3 FalseTrue86.5B55notortwonullTrueList`124", Elcs.Program(@"using System;
struct S { public int X; public S(int x) : this() { X = x; } }
class B {
    public bool V; public B(bool v) { V = v; }
    public static bool operator true(B b) { return b.V; } public static bool operator false(B b) { return !b.V; }
    public static B operator &(B a, B b) { return a.V ? b : a; } public static B operator |(B a, B b) { return a.V ? a : b; }
}
class P {
    public const decimal K = 2; static int f;
    static bool IsNull<T>(T x) { return x == null; }
    static T Cast<T>(object o) { return (T)o; } static T N<T>() where T : class { return null; }
    static string Sw(int? x) { switch (x) { case 2: return ""two""; case null: return ""null""; } return """"; }
    static void Run(Action a) { a(); }
    static void Main() {
        decimal m = 6.5m; Nullable<int> c = 7; int? r = 1 + null; B t = new B(true), u = new B(false);
        Action a = () => Console.Write(new S(3).X), d = new Action(a); d();
        Run(delegate { f = 5; });
        if (t) Console.Write("" "" + IsNull(1) + IsNull<string>(null) + (c + 1) + (double)m + (char)(m + 60) + Cast<int>(5) + f + (t && u ? ""both"" : ""not""));
        Console.Write((u || t ? ""or"" : """") + N<string>() + Sw(2) + Sw(null) + (r == null) + typeof(System.Collections.Generic.List<>).Name + typeof(P).GetField(""K"").GetValue(null) + new ValueTuple<int>(4).Item1);
    }
}"));
        }
    }
}
