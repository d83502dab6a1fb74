/*
 * Pairs an IL code with a 32-bit signed operand. Emit writes it through the ILGenerator int
 * overload and skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_Int32 : ILInstruction
    {
        internal int Arg;

        internal ILInstruction_Int32()
        {
        }

        internal ILInstruction_Int32(ILCODE code, int arg)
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
