/*
 * Pairs an IL code with a field operand. Emit passes the FieldInfo to ILGenerator.Emit, which
 * writes the field's token, and skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection;
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_FieldInfo : ILInstruction
    {
        internal FieldInfo Arg;

        internal ILInstruction_FieldInfo()
        {
        }

        internal ILInstruction_FieldInfo(ILCODE code, FieldInfo arg)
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
