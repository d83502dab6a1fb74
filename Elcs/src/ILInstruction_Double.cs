/*
 * Pairs an IL code with a double operand. Emit writes it through the ILGenerator double overload
 * and skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_Double : ILInstruction
    {
        internal double Arg;

        internal ILInstruction_Double()
        {
        }

        internal ILInstruction_Double(ILCODE code, double arg)
            : base(code)
        {
            Arg = arg;
        }

        internal override void Emit(ILGenerator gen)
        {
            OpCode op;
            if (ILGENREC.ILCodeToOpCode(this.Code, out op))
                gen.Emit(op, this.Arg);
        }
    }
} // namespace Elcs
