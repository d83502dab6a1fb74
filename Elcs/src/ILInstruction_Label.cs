/*
 * Pairs a branch-style IL code with a single Label operand. ILGenerator resolves the label's
 * offset, and Emit skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_Label : ILInstruction
    {
        internal Label Arg;

        internal ILInstruction_Label()
        {
        }

        internal ILInstruction_Label(ILCODE code, Label arg)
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
