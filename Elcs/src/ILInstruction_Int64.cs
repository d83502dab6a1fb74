/*
 * Pairs an IL code with a 64-bit signed operand. Emit writes it through the ILGenerator long
 * overload and skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_Int64 : ILInstruction
    {
        internal long Arg;

        internal ILInstruction_Int64()
        {
        }

        internal ILInstruction_Int64(ILCODE code, long arg)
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
