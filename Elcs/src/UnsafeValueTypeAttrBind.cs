/*
 * Binds the predefined UNSAFEVALUETYPE attribute and puts it on an emitted type. EmitAttribute
 * takes the constructor from the bound call and sets the attribute with no arguments, and does
 * nothing when binding returns null.
 */
using System;

namespace Elcs
{
    class UnsafeValueTypeAttrBind : AttrBind
    {
        public UnsafeValueTypeAttrBind(
            COMPILER compiler,
            bool isEarly
        )
            : base (compiler, isEarly)
        {
        }

        internal static void EmitAttribute(COMPILER compiler, System.Reflection.Emit.TypeBuilder builder)
        {
            EXPR predefAttr = compiler.FuncBRec.BindSimplePredefinedAttribute(PREDEFTYPE.UNSAFEVALUETYPE);
            if( predefAttr != null)
            {
                builder.SetCustomAttribute(new System.Reflection.Emit.CustomAttributeBuilder((predefAttr as EXPRCALL).MethodWithInst.MethSym.ConstructorInfo, new object[0]));
            }
        }
    }
}
