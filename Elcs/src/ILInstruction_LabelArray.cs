/*
 * Pairs an IL code with an array of Labels, as a jump table needs. ILGenerator resolves every
 * label, and Emit skips the instruction when ILCodeToOpCode finds no opcode.
 */
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_LabelArray : ILInstruction
    {
        internal Label[] Arg;

        internal ILInstruction_LabelArray()
        {
        }

        internal ILInstruction_LabelArray(ILCODE code, Label[] arg)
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
