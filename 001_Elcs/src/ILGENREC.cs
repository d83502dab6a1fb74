using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Elcs
{
    internal class ILGENREC
    {
        internal COMPILER Compiler;
        internal ILGENREC(COMPILER compiler) { Compiler = compiler; }

        // Called by CLSDREC.CompileNamespace with the body bound by FUNCBREC.
        internal void Compile(METHSYM meth, METHINFO info, EXPRBLOCK body) { throw new NotImplementedException(); }

        // Marks a block reachable; false if it was already.
        internal static bool MarkAsVisited(BBLOCK block)
        {
            if (block.Reachable) return false;
            block.Reachable = true;
            return true;
        }

        // ILCODE names are the OpCodes field names in upper case.
        static readonly Dictionary<ILCODE, OpCode> opMap = MakeOpMap();
        static Dictionary<ILCODE, OpCode> MakeOpMap()
        {
            var map = new Dictionary<ILCODE, OpCode>();
            foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                ILCODE c;
                if (Enum.TryParse(f.Name.ToUpperInvariant(), out c) && c < ILCODE.ILLEGAL) map[c] = (OpCode)f.GetValue(null);
            }
            return map;
        }
        internal static bool ILCodeToOpCode(ILCODE code, out OpCode op) => opMap.TryGetValue(code, out op);
    }

    // IL opcodes in opcode.def order (unused and prefix codes left out), then pseudo codes.
    internal enum ILCODE
    {
        NOP, BREAK, LDARG_0, LDARG_1, LDARG_2, LDARG_3, LDLOC_0, LDLOC_1, LDLOC_2, LDLOC_3, STLOC_0, STLOC_1, STLOC_2,
        STLOC_3, LDARG_S, LDARGA_S, STARG_S, LDLOC_S, LDLOCA_S, STLOC_S, LDNULL, LDC_I4_M1, LDC_I4_0, LDC_I4_1,
        LDC_I4_2, LDC_I4_3, LDC_I4_4, LDC_I4_5, LDC_I4_6, LDC_I4_7, LDC_I4_8, LDC_I4_S, LDC_I4, LDC_I8, LDC_R4, LDC_R8,
        DUP, POP, JMP, CALL, CALLI, RET, BR_S, BRFALSE_S, BRTRUE_S, BEQ_S, BGE_S, BGT_S, BLE_S, BLT_S, BNE_UN_S,
        BGE_UN_S, BGT_UN_S, BLE_UN_S, BLT_UN_S, BR, BRFALSE, BRTRUE, BEQ, BGE, BGT, BLE, BLT, BNE_UN, BGE_UN, BGT_UN,
        BLE_UN, BLT_UN, SWITCH, LDIND_I1, LDIND_U1, LDIND_I2, LDIND_U2, LDIND_I4, LDIND_U4, LDIND_I8, LDIND_I,
        LDIND_R4, LDIND_R8, LDIND_REF, STIND_REF, STIND_I1, STIND_I2, STIND_I4, STIND_I8, STIND_R4, STIND_R8, ADD, SUB,
        MUL, DIV, DIV_UN, REM, REM_UN, AND, OR, XOR, SHL, SHR, SHR_UN, NEG, NOT, CONV_I1, CONV_I2, CONV_I4, CONV_I8,
        CONV_R4, CONV_R8, CONV_U4, CONV_U8, CALLVIRT, CPOBJ, LDOBJ, LDSTR, NEWOBJ, CASTCLASS, ISINST, CONV_R_UN, UNBOX,
        THROW, LDFLD, LDFLDA, STFLD, LDSFLD, LDSFLDA, STSFLD, STOBJ, CONV_OVF_I1_UN, CONV_OVF_I2_UN, CONV_OVF_I4_UN,
        CONV_OVF_I8_UN, CONV_OVF_U1_UN, CONV_OVF_U2_UN, CONV_OVF_U4_UN, CONV_OVF_U8_UN, CONV_OVF_I_UN, CONV_OVF_U_UN,
        BOX, NEWARR, LDLEN, LDELEMA, LDELEM_I1, LDELEM_U1, LDELEM_I2, LDELEM_U2, LDELEM_I4, LDELEM_U4, LDELEM_I8,
        LDELEM_I, LDELEM_R4, LDELEM_R8, LDELEM_REF, STELEM_I, STELEM_I1, STELEM_I2, STELEM_I4, STELEM_I8, STELEM_R4,
        STELEM_R8, STELEM_REF, LDELEM, STELEM, UNBOX_ANY, CONV_OVF_I1, CONV_OVF_U1, CONV_OVF_I2, CONV_OVF_U2,
        CONV_OVF_I4, CONV_OVF_U4, CONV_OVF_I8, CONV_OVF_U8, REFANYVAL, CKFINITE, MKREFANY, LDTOKEN, CONV_U2, CONV_U1,
        CONV_I, CONV_OVF_I, CONV_OVF_U, ADD_OVF, ADD_OVF_UN, MUL_OVF, MUL_OVF_UN, SUB_OVF, SUB_OVF_UN, ENDFINALLY,
        LEAVE, LEAVE_S, STIND_I, CONV_U, ARGLIST, CEQ, CGT, CGT_UN, CLT, CLT_UN, LDFTN, LDVIRTFTN, LDARG, LDARGA,
        STARG, LDLOC, LDLOCA, STLOC, LOCALLOC, ENDFILTER, UNALIGNED, VOLATILE, TAILCALL, INITOBJ, CONSTRAINED, CPBLK,
        INITBLK, RETHROW, SIZEOF, REFANYTYPE, READONLY,
        ILLEGAL, next, stop,
    }
}
