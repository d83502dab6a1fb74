/*
 * Pairs an IL code with a 16-bit signed operand. Emit writes it through the ILGenerator short
 * overload and skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_Int16 : ILInstruction
    {
        internal short Arg;

        internal ILInstruction_Int16()
        {
        }

        internal ILInstruction_Int16(ILCODE code, short arg)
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
