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

        internal static void EmitAttribute(COMPILER compiler)
        {
            EXPR predefAttr = compiler.FuncBRec.BindSimplePredefinedAttribute(PREDEFTYPE.UNSAFEVALUETYPE);
            // Returns silently when binding yields null; any successfully bound attribute throws
            // NotImplementedException instead of being emitted.
            if( predefAttr != null)
            {
                throw new NotImplementedException("UnsafeValueTypeAttrBind.EmitAttribute");
            }
        }
    }
}
