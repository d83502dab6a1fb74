/*
 * Pairs an IL code with a Type operand. Emit passes it to ILGenerator, which writes the type's
 * token, and skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System;
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_Type : ILInstruction
    {
        internal Type Arg;

        internal ILInstruction_Type()
        {
        }

        internal ILInstruction_Type(ILCODE code, Type arg)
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
