/*
 * Pairs an IL code with a constructor operand. Emit passes the ConstructorInfo to
 * ILGenerator.Emit, which writes its token, and skips the instruction when ILCodeToOpCode finds no
 * opcode.
 */
using System.Reflection;
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_ConstructorInfo : ILInstruction
    {
        internal ConstructorInfo Arg;

        internal ILInstruction_ConstructorInfo()
        {
        }

        internal ILInstruction_ConstructorInfo(ILCODE code, ConstructorInfo arg)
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
