using System;

namespace Elcs
{
    class CompilerGeneratedAttrBind : AttrBind
    {
        private static System.Reflection.Emit.CustomAttributeBuilder compilerGeneratedAttributeBuilder;

        internal CompilerGeneratedAttrBind(
            COMPILER compiler,
            bool isEarly
        ) : base(compiler, isEarly) { }

        internal static System.Reflection.Emit.CustomAttributeBuilder GetCompilerGeneratedAttribute(
            COMPILER compiler)
        {
            if (compilerGeneratedAttributeBuilder != null)
            {
                return compilerGeneratedAttributeBuilder;
            }

            EXPRCALL callExpr = compiler.FuncBRec.BindSimplePredefinedAttribute(PREDEFTYPE.COMPILERGENERATED) as EXPRCALL;
            if (callExpr == null || callExpr.MethodWithInst == null || callExpr.MethodWithInst.IsNull || callExpr.MethodWithInst.MethSym == null)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.GetCompilerGeneratedAttribute");
                return null;
            }

            var ctorInfo = callExpr.MethodWithInst.MethSym.ConstructorInfo;
            if (ctorInfo == null)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.GetCompilerGeneratedAttribute");
                return null;
            }

            try
            {
                compilerGeneratedAttributeBuilder =
                    new System.Reflection.Emit.CustomAttributeBuilder(ctorInfo, new Object[] { });
            }
            catch (ArgumentException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.GetCompilerGeneratedAttribute");
                return null;
            }

            return compilerGeneratedAttributeBuilder;
        }

        internal static void EmitAttribute(
            COMPILER compiler,
            System.Reflection.Emit.ConstructorBuilder builder)
        {
            if (builder == null)
            {
                return;
            }

            var attributeBuilder = GetCompilerGeneratedAttribute(compiler);

            try
            {
                builder.SetCustomAttribute(attributeBuilder);
            }
            catch (ArgumentException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (1)");
                return;
            }
        }

        internal static void EmitAttribute(
            COMPILER compiler,
            System.Reflection.Emit.EventBuilder builder)
        {
            if (builder == null)
            {
                return;
            }

            var attributeBuilder = GetCompilerGeneratedAttribute(compiler);

            try
            {
                builder.SetCustomAttribute(attributeBuilder);
            }
            catch (ArgumentException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (2)");
                return;
            }
            catch (System.InvalidOperationException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (2)");
                return;
            }
        }

        internal static void EmitAttribute(
            COMPILER compiler,
            System.Reflection.Emit.FieldBuilder builder)
        {
            if (builder == null)
            {
                return;
            }

            var attributeBuilder = GetCompilerGeneratedAttribute(compiler);

            try
            {
                builder.SetCustomAttribute(attributeBuilder);
            }
            catch (ArgumentException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (3)");
                return;
            }
            catch (System.InvalidOperationException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (3)");
                return;
            }
        }

        internal static void EmitAttribute(
            COMPILER compiler,
            System.Reflection.Emit.GenericTypeParameterBuilder builder)
        {
            if (builder == null)
            {
                return;
            }

            var attributeBuilder = GetCompilerGeneratedAttribute(compiler);

            try
            {
                builder.SetCustomAttribute(attributeBuilder);
            }
            catch (ArgumentException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (4)");
                return;
            }
        }

        internal static void EmitAttribute(
            COMPILER compiler,
            System.Reflection.Emit.MethodBuilder builder)
        {
            if (builder == null)
            {
                return;
            }

            var attributeBuilder = GetCompilerGeneratedAttribute(compiler);

            try
            {
                builder.SetCustomAttribute(attributeBuilder);
            }
            catch (ArgumentException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (5)");
                return;
            }
            catch (System.InvalidOperationException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (5)");
                return;
            }
        }

        internal static void EmitAttribute(
            COMPILER compiler,
            System.Reflection.Emit.ParameterBuilder builder)
        {
            if (builder == null)
            {
                return;
            }

            var attributeBuilder = GetCompilerGeneratedAttribute(compiler);

            try
            {
                builder.SetCustomAttribute(attributeBuilder);
            }
            catch (ArgumentException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (6)");
                return;
            }
        }

        internal static void EmitAttribute(
            COMPILER compiler,
            System.Reflection.Emit.PropertyBuilder builder)
        {
            if (builder == null)
            {
                return;
            }

            var attributeBuilder = GetCompilerGeneratedAttribute(compiler);

            try
            {
                builder.SetCustomAttribute(attributeBuilder);
            }
            catch (ArgumentException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (7)");
                return;
            }
            catch (System.InvalidOperationException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (7)");
                return;
            }
        }

        internal static void EmitAttribute(
            COMPILER compiler,
            System.Reflection.Emit.TypeBuilder builder)
        {
            if (builder == null)
            {
                return;
            }

            var attributeBuilder = GetCompilerGeneratedAttribute(compiler);

            try
            {
                builder.SetCustomAttribute(attributeBuilder);
            }
            catch (ArgumentException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (8)");
                return;
            }
            catch (System.InvalidOperationException)
            {
                DebugUtil.VsFail("CompilerGeneratedAttrBind.EmitAttribute (8)");
                return;
            }
        }

        internal static void EmitAttribute(COMPILER compiler, SYM sym)
        {
            if (sym == null)
            {
                return;
            }

            switch (sym.Kind)
            {
                case SYMKIND.METHSYM:
                    EmitAttribute(compiler, (sym as METHSYM).MethodBuilder);
                    break;
                case SYMKIND.PROPSYM:
                    EmitAttribute(compiler, (sym as PROPSYM).PropertyBuilder);
                    break;
                case SYMKIND.MEMBVARSYM:
                    EmitAttribute(compiler, (sym as MEMBVARSYM).FieldBuilder);
                    break;
                case SYMKIND.TYVARSYM:
                    EmitAttribute(compiler, (sym as TYVARSYM).GetGenericParameterType() as System.Reflection.Emit.GenericTypeParameterBuilder);
                    break;
                case SYMKIND.EVENTSYM:
                    EmitAttribute(compiler, (sym as EVENTSYM).EventBuilder);
                    break;
                case SYMKIND.AGGSYM:
                    EmitAttribute(compiler, (sym as AGGSYM).TypeBuilder);
                    break;
                default:
                    DebugUtil.VsFail("Bad Symbol type");
                    return;
            }
        }
    }
}
