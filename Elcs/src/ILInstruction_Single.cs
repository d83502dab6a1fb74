/*
 * Pairs an IL code with a float operand. Emit writes it through the ILGenerator float overload and
 * skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_Single : ILInstruction
    {
        internal float Arg;

        internal ILInstruction_Single()
        {
        }

        internal ILInstruction_Single(ILCODE code, float arg)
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
