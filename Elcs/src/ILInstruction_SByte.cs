/*
 * Pairs an IL code with a signed byte operand, as short-form opcodes use. Emit writes it through
 * the ILGenerator sbyte overload and skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_SByte : ILInstruction
    {
        internal sbyte Arg;

        internal ILInstruction_SByte()
        {
        }

        internal ILInstruction_SByte(ILCODE code, sbyte arg)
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
