/*
 * Base IL instruction with no operand. Emit maps Code to an OpCode and writes nothing when
 * ILGENREC.ILCodeToOpCode finds no mapping; subclasses override Emit to add operands.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction
    {
        internal ILCODE Code;

        internal ILInstruction()
        {
        }

        internal ILInstruction(ILCODE code)
        {
            Code = code;
        }

        internal virtual void Emit(ILGenerator gen)
        {
            OpCode op;
            if (ILGENREC.ILCodeToOpCode(this.Code, out op))
                gen.Emit(op);
        }
    }
} // namespace Elcs
