/*
 * Pairs an IL code with a string operand. ILGenerator writes a token for the string, and Emit
 * skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_String : ILInstruction
    {
        internal string Arg;

        internal ILInstruction_String()
        {
        }

        internal ILInstruction_String(ILCODE code, string arg)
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
