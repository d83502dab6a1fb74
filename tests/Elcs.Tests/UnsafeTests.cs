/*
 * Compiles unsafe code with /unsafe, runs it and checks the printed values of pointer arithmetic,
 * fixed statements, stackalloc and fixed-size buffers. The error cases check where each pointer
 * misuse is reported and that compilation fails.
 */
using Xunit;

namespace Elcs.Tests
{
    // Unsafe code (/unsafe): pointers, fixed, stackalloc, fixed size buffers, and their errors.
    public class UnsafeTests
    {
        [Fact]
        public void PointersFixedAndStackalloc()
        {
            // Sum is 1+2+3=6, and st[4]=16 and *(st+3)=9 print as "169". st+4-st is 4 elements.
            // b.b[2]=12 and n=7 give "127", then 'i' from "hi", then sizeof(Buf)=4*4+4=20. Fixing
            // an empty array yields a null pointer, hence True.
            Assert.Equal("6 169 4 127i20\nTrue\n", Elcs.Program(@"using System;
unsafe struct Buf { public fixed int b[4]; public int n; }
unsafe class P {
    static int Sum(int[] a) { int s = 0; fixed (int* p = a) { for (int* q = p; q < p + a.Length; q++) s += *q; } return s; }
    static void Main() {
        int* st = stackalloc int[5];
        for (int i = 0; i < 5; i++) st[i] = i * i;
        Buf b; Buf* pb = &b; pb->n = 7;
        for (int i = 0; i < 4; i++) pb->b[i] = 10 + i;
        fixed (char* c = ""hi"") Console.WriteLine(Sum(new int[] { 1, 2, 3 }) + "" "" + st[4] + *(st + 3) + "" "" + (st + 4 - st) + "" "" + b.b[2] + pb->n + c[1] + sizeof(Buf));
        fixed (int* e = new int[0]) Console.WriteLine(e == null);
    }
}", "/unsafe"));
        }

        [Theory]
        [InlineData("/unsafe", "int x = 1; int* p = &x;", "a.cs(3,18): error CS0214:")]
        [InlineData("/unsafe", "unsafe { string* s = null; }", "a.cs(3,16): error CS0208:")]
        [InlineData("/unsafe", "unsafe { int[] a = { 1 }; int* p = &a[0]; }", "a.cs(3,42): error CS0212:")]
        [InlineData("/unsafe", "unsafe { int x = 1; int* p = &(x + 1); }", "a.cs(3,36): error CS0211:")]
        [InlineData("/unsafe", "unsafe { int x = 1; int y = *x; }", "a.cs(3,35): error CS0193:")]
        [InlineData("", "unsafe { }", "a.cs(3,7): error CS0227:")]
        public void Errors(string options, string body, string expected)
        {
            Assert.Contains(expected, Elcs.Compile("class C {\n    static void Main()\n    { " + body + " }\n}\n", out int exit, options));
            Assert.Equal(1, exit);
        }
    }
}
