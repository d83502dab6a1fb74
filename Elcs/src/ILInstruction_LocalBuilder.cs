/*
 * Pairs an IL code with a LocalBuilder operand. ILGenerator picks the local's index from the
 * builder, and Emit skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_LocalBuilder : ILInstruction
    {
        internal LocalBuilder Arg;

        internal ILInstruction_LocalBuilder()
        {
        }

        internal ILInstruction_LocalBuilder(ILCODE code, LocalBuilder arg)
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
