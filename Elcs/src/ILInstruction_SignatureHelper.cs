/*
 * Pairs an IL code with a SignatureHelper operand. ILGenerator writes a token for the signature it
 * describes, and Emit skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_SignatureHelper : ILInstruction
    {
        internal SignatureHelper Arg;

        internal ILInstruction_SignatureHelper()
        {
        }

        internal ILInstruction_SignatureHelper(ILCODE code, SignatureHelper arg)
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
