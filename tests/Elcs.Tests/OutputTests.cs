/*
 * Compiles whole programs, runs the resulting executables and compares their console output,
 * covering class, struct, interface, enum and control-flow code across one or two files and
 * entry-point selection. Failing builds must leave no output file other than the source.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Elcs.Tests
{
    public class OutputTests
    {
        [Fact]
        public void HelloWritesAnExeThatRuns()
        {
            using (Elcs elcs = new Elcs())
            {
                // With no /out the executable takes the name of the first source file, hence
                // hello.exe.
                elcs.Build(elcs.Write("hello.cs", "class Hello { static void Main() { System.Console.WriteLine(\"Hello, world!\"); } }"));
                Assert.Equal("Hello, world!\n", elcs.RunExe("hello.exe"));
            }
        }

        [Fact]
        public void ProgramOfTwoFilesRuns()
        {
            using (Elcs elcs = new Elcs())
            {
                elcs.Write("a.cs", @"using System;
interface IShape { double Area(); string Name { get; } }
enum Kind { Round, Square = 4 }
struct Size { public int W, H; public Size(int w, int h) { W = w; H = h; } public int Cells() { return W * H; } }
abstract class Shape : IShape {
    public static int Count;
    protected Shape() { Count++; }
    public abstract double Area();
    public virtual string Name { get { return ""shape""; } }
}
class Program {
    static void Main() {
        IShape[] shapes = { new Circle(1), new Square(2) };
        foreach (IShape s in shapes) Console.WriteLine(s.Name + "" "" + s.Area());
        Console.WriteLine(Shape.Count);
        Size z = new Size(3, 4);
        Console.WriteLine(z.Cells());
        int sum = 0;
        for (int i = 0; i < 5; i++) sum += i;
        while (sum > 8) sum--;
        Console.WriteLine(sum);
        Console.WriteLine(Describe(Kind.Square) + Describe((Kind)7));
        try { Square.Check(-1); } catch (ArgumentException e) { new Action(() => Console.WriteLine(e.Message))(); } finally { Console.WriteLine(""done""); }
    }
    static string Describe(Kind k) { switch (k) { case Kind.Round: return ""round""; case Kind.Square: return ""square""; default: return ""?""; } }
}");
                elcs.Write("b.cs", @"using System;
class Circle : Shape {
    double r;
    public Circle(double r) { this.r = r; }
    public override double Area() { return 3 * r * r; }
    public override string Name { get { return ""circle""; } }
}
class Square : Shape {
    int side;
    public Square(int side) { this.side = side; }
    public override double Area() { return side * side; }
    public static void Check(int n) { if (n < 0) throw new ArgumentException(""negative""); }
}");
                // The output is a.exe because a.cs is listed first.
                elcs.Build("a.cs b.cs");
                // Circle(1) has area 3*1*1=3. Square keeps the base Name "shape" with area 2*2=4.
                // Two constructors ran, so Count is 2. 3*4 is 12. The loop sum 0+1+2+3+4=10 is
                // decremented down to 8. (Kind)7 falls to default "?". The caught message is
                // printed through a lambda that captures e, before the finally block runs.
                Assert.Equal("circle 3\nshape 4\n2\n12\n8\nsquare?\nnegative\ndone\n", elcs.RunExe("a.exe"));
            }
        }

        /// <summary>
        /// Two classes each declare Main, so a program built from this source must be given /main.
        /// </summary>
        const string TwoMains = "class A { static void Main() { System.Console.WriteLine(\"A\"); } }\nclass B { static void Main() { System.Console.WriteLine(\"B\"); } }\n";

        [Fact]
        public void MainOptionPicksTheEntryPoint()
        {
            using (Elcs elcs = new Elcs())
            {
                elcs.Build("/main:B " + elcs.Write("a.cs", TwoMains));
                Assert.Equal("B\n", elcs.RunExe("a.exe"));
            }
        }

        [Theory]
        [InlineData("class A { static void Run() {} }", "", "error CS5001:")]
        [InlineData(TwoMains, "", "a.cs(2,")]
        [InlineData(TwoMains, "/main:C", "error CS1555:")]
        [InlineData(TwoMains, "/target:library /main:A", "error CS2017:")]
        [InlineData("class A { static void Main() { int x = y; } }", "", "a.cs(1,40): error CS0103:")]
        public void ErrorsWriteNoOutput(string source, string options, string expected)
        {
            using (Elcs elcs = new Elcs())
            {
                Assert.Contains(expected, elcs.Build(options + " " + elcs.Write("a.cs", source), 1));
                // Apart from sources, no file named a.* may exist after a failed build, so no
                // partial executable or symbol file is left behind.
                Assert.Empty(Directory.GetFiles(elcs.Dir, "a.*").Where(f => !f.EndsWith(".cs")));
            }
        }

        [Fact]
        public void ForeachOverExplicitGenericInterfaceRuns()
        {
            // The Bag prints 1 and 2 through the explicit generic GetEnumerator. M inherits
            // N<int>'s explicit IComparable<C> returning 4, not the IComparable<N<T>> one
            // returning 3. 5 is c.v minus a fresh C's 0.
            Assert.Equal("1245\n", Elcs.Program(@"using System; using System.Collections; using System.Collections.Generic;
class Bag<T> : IEnumerable<T> {
    List<T> items = new List<T>();
    public void Add(T t) { items.Add(t); }
    IEnumerator<T> IEnumerable<T>.GetEnumerator() { return items.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
}
class N<T> : IComparable<N<T>>, IComparable<C> { int IComparable<N<T>>.CompareTo(N<T> o) { return 3; } int IComparable<C>.CompareTo(C o) { return 4; } }
class M : N<int> { }
class C : IComparable<C> { int v; int IComparable<C>.CompareTo(C o) { return v - o.v; }
    static void Main() { Bag<int> b = new Bag<int>(); b.Add(1); b.Add(2); foreach (int i in b) Console.Write(i); Console.Write(((IComparable<C>)new M()).CompareTo(null));
        C c = new C(); c.v = 5; Console.WriteLine(((IComparable<C>)c).CompareTo(new C())); } }"));
        }

        [Fact]
        public void StatementsAndExpressionsRunRight()
        {
            using (Elcs elcs = new Elcs())
            {
                elcs.Build("/debug " + elcs.Write("p.cs", @"using System;
class P {
    int v;
    int V { get { return v; } set { v = value; } }
    static int F(int k) { try { if (k > 0) return k; } finally { Console.Write(""f""); } return -1; }
    static string S(string s) { switch (s) { case ""a"": return ""A""; case null: return ""N""; default: return ""D""; } }
    static void Main() {
        Console.WriteLine(F(2) + "","" + F(0));
        Console.WriteLine(S(""a"") + S(null) + S(""x""));
        int[] a = { 5, 6, 7 }; a[1]++; a[2] += a[0];
        Console.WriteLine(a[1] + a[2]);
        P p = new P(); p.V += 3; p.V *= 4;
        Console.WriteLine(p.V);
        int big = int.MaxValue;
        try { big = checked(big + 1); } catch (OverflowException) { Console.WriteLine(""overflow""); }
        uint u = 3000000000; long l = u; Console.WriteLine(l > 0 ? ""positive"" : ""negative"");
        int n = 0; for (;;) { try { if (++n == 3) break; } finally { Console.Write(n); } } Console.WriteLine();
    }
}"));
                // Both F calls run before WriteLine, so both "f" come first: F(2) returns 2 after
                // its finally, and F(0) falls through to -1. a becomes {5,7,12}, so 7+12=19. V
                // goes 3, then 12. The uint widens to a positive long. The finally prints n on
                // every pass, including the one that breaks at 3.
                Assert.Equal("ff2,-1\nAND\n19\n12\noverflow\npositive\n123\n", elcs.RunExe("p.exe"));
                // /debug must also write the symbol file beside the executable.
                Assert.True(File.Exists(Path.Combine(elcs.Dir, "p.exe.mdb")));
            }
        }
    }
}
