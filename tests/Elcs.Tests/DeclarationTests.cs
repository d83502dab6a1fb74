/*
 * Checks the declaration rules by compiling small sources and finding each error or warning at its
 * line and column. Errors must give exit code 1 and warnings alone must give 0. Other tests run
 * programs whose declarations must behave as C# says. The last test drives an Elcs instance
 * directly: it writes a file, builds it with options and runs the exe twice.
 */
using Xunit;

namespace Elcs.Tests
{
    // Declarations (CLSDREC, TypeBind): the errors of the declaration rules, each at its line, and a program
    // whose declarations (partial, nested, override, interfaces, enums, constants) run.
    public class DeclarationTests
    {
        /// <summary>
        /// Positions count from 1. In the cycle case, CS0146 lands at (2,7), the name of the second
        /// class. CS0110, CS0563, CS0216, CS0557, CS1537 and CS0111-style duplicates are matched
        /// where the source gives them; the first five carry no position in the expected text.
        /// </summary>
        [Theory]
        [InlineData("namespace N {\n    class A {}\n    class A {}\n}\n", "a.cs(3,11): error CS0101:")]
        [InlineData("class C {\n    void M(int x) {}\n    void M(int y) {}\n}\n", "a.cs(3,10): error CS0111:")]
        [InlineData("class C {\n    public override void M() {}\n}\n", "a.cs(2,26): error CS0115:")]
        [InlineData("interface I { void M(); }\nclass C : I {}\n", "a.cs(2,7): error CS0535:")]
        [InlineData("abstract class B { public abstract void M(); }\nclass C : B {}\n", "a.cs(2,7): error CS0534:")]
        [InlineData("class A : B {}\nclass B : A {}\n", "a.cs(2,7): error CS0146:")]
        [InlineData("class A { class P {} }\nclass B { A.P f; }\n", "a.cs(2,13): error CS0122:")]
        [InlineData("class C {\n    virtual int x;\n}\n", "a.cs(2,17): error CS0106:")]
        [InlineData("class C : Missing {}\n", "a.cs(1,11): error CS0246:")]
        [InlineData("namespace N {}\nclass C : N.Missing {}\n", "a.cs(2,13): error CS0234:")]
        [InlineData("extern alias X;\nclass C {}\n", "a.cs(1,14): error CS0430:")]
        [InlineData("class G<T> {}\nclass C : G {}\n", "a.cs(2,11): error CS0305:")]
        [InlineData("sealed class S {}\nclass C : S {}\n", "a.cs(2,11): error CS0509:")]
        [InlineData("struct S {}\nclass C : System.Object, S {}\n", "a.cs(2,26): error CS0527:")]
        [InlineData("interface I : J {}\ninterface J : I {}\n", "a.cs(2,11): error CS0529:")]
        [InlineData("static class S { void M() {} }\n", "a.cs(1,23): error CS0708:")]
        [InlineData("class C { public void M(params int x) {} }\n", "a.cs(1,25): error CS0225:")]
        [InlineData("class C { const int A = B; const int B = A; }\n", "error CS0110:")]
        [InlineData("struct S { S s; }\n", "a.cs(1,14): error CS0523:")]
        [InlineData("public class C { public static C operator +(int a, int b) { return null; } }\n", "error CS0563:")]
        [InlineData("class C { public static bool operator ==(C a, C b) { return true; } }\n", "error CS0216:")]
        [InlineData("interface I { void M(); }\nclass C : I { void I.N() {} }\n", "a.cs(2,22): error CS0539:")]
        [InlineData("class B { public void M() {} }\nclass C : B { public override void M() {} }\n", "a.cs(2,36): error CS0506:")]
        [InlineData("class B { public virtual int M() { return 0; } }\nclass C : B { public override void M() {} }\n", "a.cs(2,36): error CS0508:")]
        [InlineData("namespace N { using X = System; using X = System; }\n", "error CS1537:")]
        [InlineData("class C {\n    public abstract void M();\n}\n", "a.cs(2,26): error CS0513:")]
        [InlineData("interface I { int f; }\n", "a.cs(1,19): error CS0525:")]
        [InlineData("class C { void M(ref int x) {} void M(out int x) { x = 0; } }\n", "a.cs(1,37): error CS0663:")]
        [InlineData("class C { public static explicit operator int(C c) { return 0; } public static implicit operator int(C c) { return 0; } }\n", "error CS0557:")]
        [InlineData("interface I { int P { get; } }\nclass C : I { int I.P { get { return 0; } set {} } }\n", "a.cs(2,21): error CS0550:")]
        [InlineData("class C<T> : T {}\n", "a.cs(1,14): error CS0689:")]
        [InlineData("class C { public int P { get; } }\n", "a.cs(1,22): error CS0840:")]
        [InlineData("class B { public virtual void M<T>() {} }\nclass D : B { public override void M<T>() where T : class {} }\n", "a.cs(2,36): error CS0460:")]
        [InlineData("class G<T> where T : struct { G<string> g; }\n", "a.cs(1,31): error CS0453:")]
        [InlineData("class G<T> where T : G<T> { G<int?> g; }\n", "a.cs(1,29): error CS0312:")]
        [InlineData("class G<T> where T : G<T> { G<int> g; }\n", "a.cs(1,29): error CS0315:")]
        [InlineData("class C { static void Main() { M(1); } static void M<T>(T t) where T : class {} }\n", "a.cs(1,32): error CS0452:")]
        [InlineData("abstract class C { static void Main() { M<C>(); } static void M<T>() where T : new() {} }\n", "a.cs(1,41): error CS0310:")]
        [InlineData("class C { static void Main() {} T M<T>() { return new T(); } }\n", "a.cs(1,51): error CS0304:")]
        [InlineData("class C { partial void M(); }", "a.cs(1,24): error CS0751:")]
        [InlineData("partial class C { partial void M(int x); partial void M(long x) {} }", "a.cs(1,55): error CS0759:")]
        [InlineData("partial class C { static void Main() { System.Action a = G; } static partial void G(); }", "a.cs(1,58): error CS0762:")]
        [InlineData("[System.Obsolete, System.Obsolete] class C { static void Main() {} }", "a.cs(1,19): error CS0579:")]
        [InlineData("[System.AttributeUsage(System.AttributeTargets.Method)] class MAttribute : System.Attribute {}\nclass D : MAttribute {}\n[D] class C { static void Main() {} }", "a.cs(3,2): error CS0592:")]
        [InlineData("class C { static void M([System.Flags] int x) {} static void Main() {} }", "a.cs(1,26): error CS0592:")]
        [InlineData("class C { [System.Obsolete(\"gone\", true)] static void O() {} static void Main() { O(); } }", "a.cs(1,83): error CS0619:")]
        public void RuleErrors(string source, string expected)
        {
            // The source is passed whole rather than through InMain, so the positions are those of
            // the text in each case.
            int exit;
            Assert.Contains(expected, Elcs.Compile(source, out exit));
            // Exit 1 shows that the error failed the build rather than only being printed.
            Assert.Equal(1, exit);
        }

        /// <summary>
        /// The fourth case places a generic base, a generic interface and an explicit
        /// implementation under L. The build must still succeed, with CS0169 at (2,9) for the
        /// unused field x.
        /// </summary>
        [Theory]
        [InlineData("class B { public void M() {} }\nclass C : B { public void M() {} static void Main() {} }\n", "a.cs(2,27): warning CS0108:")]
        [InlineData("class B { public virtual void M() {} }\nclass C : B { public void M() {} static void Main() {} }\n", "a.cs(2,27): warning CS0114:")]
        [InlineData("class C { public new void M() {} static void Main() {} }\n", "a.cs(1,27): warning CS0109:")]
        [InlineData("class C {\n    int x;\n    static void Main() {}\n}\nabstract class B<X> { public abstract void M(X x); }\ninterface I<Z> { void N(); }\nclass D<T> : B<T>, I<T> { public override void M(T t) {} void I<T>.N() {} }\nclass L : D<int>, I<int> {}\n", "a.cs(2,9): warning CS0169:")]
        public void DeclarationWarnings(string source, string expected)
        {
            int exit;
            Assert.Contains(expected, Elcs.Compile(source, out exit));
            // Exit 0 shows that warnings alone leave the build successful.
            Assert.Equal(0, exit);
        }

        /// <summary>
        /// Base.K uses E.C, which is declared later, and L : F&lt;D&gt; needs D to meet the new()
        /// constraint. So these declarations must bind whatever their order.
        /// </summary>
        [Fact]
        public void DeclarationsRun()
        {
            Assert.Equal("D explicit d:7 6 True s2\n", Elcs.Program(@"using System;
using Con = System.Console;
namespace N.M {
    class H { Action a = () => { }; }
    interface I { string Name { get; } }
    abstract class Base : I {
        public const int K = (int)E.C + 1;
        public abstract string Name { get; }
        string I.Name { get { return ""explicit""; } }
        public virtual string Say() { return ""base""; }
        public virtual int M(params int[] a) { return 1; }
        public virtual U As<U>(object o) where U : class { return null; }
    }
    class L : F<D> { } class F<T> where T : new() { }
    partial class D : Base {
        public override string Name { get { return ""D""; } }
        public override int M(int[] a) { return 2; }
        public override U As<U>(object o) { return o as U; }
    }
    [Serializable] partial class D {
        public override string Say() { return ""d:"" + Inner.V; }
        class Inner { public static E V = E.C + 1; }
        static T New<T>() where T : new() { return new T(); }
        static void Main() {
            Base b = New<D>();
            Con.WriteLine(b.Name + "" "" + ((I)b).Name + "" "" + b.Say() + "" "" + (int)E.C + "" "" + typeof(D).IsSerializable + "" "" + b.As<string>(""s"") + new D().M(1, 2));
        }
    }
    enum E { A, B = 5, C }
}
"));
        }

        [Fact]
        public void PartialMethodsRun()
        {
            // C's Hook has a body in its other part, so it prints hook 1. D's Hook has none, so
            // the call Hook(F()) is dropped along with its argument, F never throws, and D ran is
            // printed.
            Assert.Equal("hook 1\nran\nD ran\n", Elcs.Program(@"partial class C { partial void Hook(int x); public void Run() { Hook(1); System.Console.WriteLine(""ran""); } }
partial class C { partial void Hook(int x) { System.Console.WriteLine(""hook "" + x); } }
partial class D { partial void Hook(int x); public void Run() { Hook(F()); System.Console.WriteLine(""D ran""); } int F() { throw null; } }
class P { static void Main() { new C().Run(); new D().Run(); } }"));
        }

        [Fact]
        public void AttributesRun()
        {
            // The Elcs instance is disposed when the using ends; Write, Build and RunExe all act
            // on it.
            using (Elcs e = new Elcs())
            {
                // The source covers many attribute targets: assembly, return, param, field,
                // method, event, generic parameter, a conditional attribute class, and a partial
                // method whose declaring part carries the attributes. Main reads each one back
                // through reflection.
                e.Write("a.cs", @"using System; using System.Reflection; using System.Runtime.CompilerServices;
using System.Diagnostics; [assembly: Tag(K.E.B)]
[Tag(K.E.A)] class K { public enum E : byte { A, [Obsolete(""old"")] B } }
[Obsolete] class O { }
class B { [Conditional(""DEBUG"")] public virtual void T(string s) { Console.WriteLine(""trace "" + s); } }
class P : B
{
    public override void T(string s) { base.T(s); }
    static bool S(string s) { Console.WriteLine(s); return true; }
    [Tag(1, ""two"", typeof(K), null, typeof(int[]), typeof(Action<int>), typeof(Action<>), new int[0])] [return: Tag(""ret"")] public static int F([Tag(""p"")] int x, [Tag(""q"")] ref string y) { return x; }
    [Obsolete(""use F"")] static int Old() { return 1; }
    [Obsolete] static void Older() { Old(); new O(); } static string A(ICustomAttributeProvider p) { return string.Concat(p.GetCustomAttributes(false)); }
    static void Main()
    {
        new P().T(""a""); Debug.Assert(S(""assert""));
        var f = typeof(P).GetMethod(""F""); var t = typeof(E); var i = typeof(D).GetMethod(""Invoke""); var k = BindingFlags.NonPublic | BindingFlags.Instance; var m = t.GetMethod(""Pm"", k); var y = t.GetMethod(""G"").GetGenericArguments()[0];
        Console.WriteLine(f.ReturnParameter.GetCustomAttributes(false)[0]);
        foreach (var p in f.GetParameters()) Console.WriteLine(p.Name + "" "" + p.GetCustomAttributes(false)[0]);
        Console.WriteLine(Old() + "" "" + new O() + A(t.GetEvent(""A"")) + t.GetField(""B"", k).IsNotSerialized + A(t.GetMethod(""remove_M"")) + t.GetDefaultMembers()[0].Name + t.GetMethod(""get_At"").Name + t.GetMethod(""set_At"").IsVirtual + t.TypeInitializer.IsPrivate + A(t.GetProperty(""At"")));
        Console.WriteLine(typeof(P).Assembly.GetCustomAttributes(typeof(TagAttribute), false)[0] + "" "" + typeof(K).GetCustomAttributes(false)[0] + "" "" + f.GetCustomAttributes(false)[0] + "" "" + typeof(K.E).GetField(""B"").IsDefined(typeof(ObsoleteAttribute), false));
        Console.WriteLine(A(i.ReturnParameter) + A(i.GetParameters()[0]) + A(i.GetParameters()[1]) + A(t.GetMethod(""set_At"").GetParameters()[1]) + A(y) + y.GetGenericParameterConstraints().Length + A(m.GetParameters()[0]) + typeof(D).GetMethod(""BeginInvoke"").GetParameters()[0].Name + t.GetProperty(""Q.Item"", k).Name + A(m));
    }
}
[Conditional(""DEBUG"")] class CAttribute : Attribute { }
class TagAttribute : Attribute { public string N; public TagAttribute(string n) { N = n; }
    public TagAttribute(params object[] v) { N = string.Join("","", v); } public override string ToString() { return N; } }
[return: Tag(""d"")] delegate void D([Tag(""x"")] int x, params int[] r);
interface J { int this[int i] { get; } } interface Q { int this[int i] { get; } }
partial class E : J, Q { int Q.this[int i] { get { return 0; } } static E() { } [Tag(""e"")] public event Action A; [field: NonSerialized] event Action B; [method: Tag(""m"")] public event Action M; [IndexerName(""At"")] public int this[int i] { get { return i; } [param: Tag(""v"")] set { } }
    [Tag(""pd""), C] partial void Pm([Tag(""pp"")] int a); partial void Pm(int a) { } public void G<[Tag(""g"")] Y>() where Y : struct { } }");
                // /nowarn:67 keeps the unused-event warnings out. The obsolete uses inside Older
                // draw no warning because Older is itself obsolete. That leaves only K.E.B in the
                // assembly attribute, and Old() and new O() in Main.
                Assert.Equal("a.cs(2,46): warning CS0618: 'K.E.B' is obsolete: 'old'\na.cs(19,27): warning CS0618: 'P.Old()' is obsolete: 'use F'\na.cs(19,45): warning CS0612: 'O' is obsolete\n", e.Build("/nowarn:67 a.cs").Replace("\r", ""));
                // Each of F's parameters prints its name and its Tag, x p and y q, after the
                // return attribute ret. set_At IsVirtual is False, and the static constructor is
                // private, so True. Tag(K.E.B) goes through the params object[] constructor and
                // prints B, and the null argument joins as an empty entry, which gives the double
                // comma.
                string r = "ret\nx p\ny q\n1 OeTruemAtget_AtFalseTrue\nB A 1,two,K,,System.Int32[],System.Action`1[System.Int32],System.Action`1[T],System.Int32[] True\ndxSystem.ParamArrayAttributevg1ppxQ.Itempd";
                // Without DEBUG, both the call to the override T and Debug.Assert with its S
                // argument are removed, so neither "trace a" nor "assert" is printed.
                Assert.Equal(r + "\n", e.RunExe("a.exe"));
                // Building again with DEBUG defined brings back both calls and the conditional
                // attribute [C].
                e.Build("/define:DEBUG a.cs");
                // Here r has no newline before CAttribute, because A(m) now also prints the
                // emitted [C], whose default ToString gives CAttribute on the same line after pd.
                Assert.Equal("trace a\nassert\n" + r + "CAttribute\n", e.RunExe("a.exe"));
            }
        }
    }
}
