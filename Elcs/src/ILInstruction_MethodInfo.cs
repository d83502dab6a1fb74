/*
 * Holds an IL code with a method operand and optional types for variable arguments. Without those
 * types, Emit uses the plain Emit overload. With them, EmitCall appends the extra types to the
 * call-site signature, and a calli with var-arg types throws NotImplementedException.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

using Elcs;

namespace Elcs
{
    class ILInstruction_MethodInfo : ILInstruction
    {
        internal MethodInfo Arg;
        internal Type[] VarArgTypes;

        internal ILInstruction_MethodInfo()
        {
        }

        internal ILInstruction_MethodInfo(ILCODE code, MethodInfo arg)
            : base(code)
        {
            Arg = arg;
        }

        internal ILInstruction_MethodInfo(ILCODE code, MethodInfo arg, Type[] types)
            : base(code)
        {
            Arg = arg;
            VarArgTypes = types;
        }

        internal override void Emit(ILGenerator gen)
        {
            OpCode op;
            if (ILGENREC.ILCodeToOpCode(this.Code, out op))
            {
                // An empty VarArgTypes array counts the same as null, so both constructors can
                // produce the plain form.
                if (VarArgTypes == null || VarArgTypes.Length == 0)
                    gen.Emit(op, this.Arg);
                else
                {
                    if (op == OpCodes.Calli) // Calli DOES NOT have overload with three parameters.
                        throw new NotImplementedException("ILInstruction_MethodInfo.Emit");

                    gen.EmitCall(op, this.Arg, VarArgTypes);
                }
            }
        }
    }
} // namespace Elcs
