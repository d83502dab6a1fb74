/*
 * Pairs an IL code with an unsigned byte operand. Emit writes it through the ILGenerator byte
 * overload and skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_Byte : ILInstruction
    {
        internal byte Arg;

        internal ILInstruction_Byte()
        {
        }

        internal ILInstruction_Byte(ILCODE code, byte arg)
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
