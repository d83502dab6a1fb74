/*
 * Binds and checks the attributes declared on a field. Compile first runs an UnknownAttrBind over
 * the attribute list in the containing declaration's context. It then processes the list with a
 * FieldAttrBind and compiles fabricated attributes. Predefined attributes are checked as they are
 * met: struct offsets are recorded in the field info, which ValidateAttrs reads to report a
 * missing offset, and decimal constants or fixed buffers receive synthesized attributes.
 */
namespace Elcs
{
    internal class FieldAttrBind : AttrBind
    {
        protected MEMBVARSYM fieldSym;
        protected MEMBVARINFO fieldInfo;
        protected AGGINFO aggInfo;

        public static void Compile(COMPILER compiler, MEMBVARSYM field, MEMBVARINFO info, AGGINFO agginfo)

        {

            BASENODE attributesNode = field.GetAttributesNode();
            if (attributesNode != null)
            {

                UnknownAttrBind.Compile(compiler, field.ContainingDeclaration(), attributesNode);
            }
            FieldAttrBind fieldAttrBind = new FieldAttrBind(compiler, field, info, agginfo);
            fieldAttrBind.ProcessAll(attributesNode, null);
            fieldAttrBind.CompileFabricatedAttr();
        }

        protected FieldAttrBind(COMPILER compiler, MEMBVARSYM field, MEMBVARINFO info, AGGINFO agginfo)
            : base(compiler, false)
        {

            fieldSym = field;
            fieldInfo = info;
            aggInfo = agginfo;
            Init(fieldSym);
        }

        protected override void VerifyAndEmitPredef(ATTRNODE attrNode)
        {
            // FIXED may not be written directly and is rejected. STRUCTOFFSET is allowed only on
            // an instance, non-const field of an explicit-layout type. A failed check returns
            // before the base emits anything.
            PREDEFATTR predefAttr = predefinedAttribute;
            if (predefAttr != PREDEFATTR.FIXED)
            {
                if (predefAttr == PREDEFATTR.STRUCTOFFSET)
                {
                    if (!aggInfo.HasExplicitLayout)
                    {
                        compiler.Error(attrNode.NameNode, CSCERRID.ERR_StructOffsetOnBadStruct);
                        return;
                    }
                    if (fieldSym.IsConst || fieldSym.IsStatic)
                    {
                        compiler.Error(attrNode.NameNode, CSCERRID.ERR_StructOffsetOnBadField);
                        return;
                    }
                    // ValidateAttrs checks this flag for the missing-offset error, so it must be
                    // set before validation runs.
                    fieldInfo.FoundOffset = true;
                }
            }
            else
            {
                compiler.Error(attrNode.NameNode, CSCERRID.ERR_DoNotUseFixedBufferAttr);
                return;
            }
            base.VerifyAndEmitPredef(attrNode);
        }

        protected override void ValidateAttrs()
        {
            // In an explicit-layout type every instance, non-const field needs an offset
            // attribute; const and static fields are exempt.
            if (aggInfo.HasExplicitLayout && !fieldSym.IsConst && (!fieldSym.IsStatic && !fieldInfo.FoundOffset))
            {
                compiler.ErrorRef(null, CSCERRID.ERR_MissingStructOffset, new ErrArgRef(fieldSym));
            }
            // A decimal constant gets a synthesized attribute built from the DecimalConstant
            // constructor and the field's value. A constant with no value is skipped, and a
            // failure while setting the attribute is reported as an error.
            if (fieldSym.IsConst && fieldSym.TypeSym.IsPredefType(PREDEFTYPE.DECIMAL))
            {
                AGGSYM optPredefAggErr = compiler.GetOptPredefAggErr(PREDEFTYPE.DECIMALCONSTANT, true);

                METHSYM ctor = (compiler.MainSymbolManager.LookupAggMember(compiler.NameManager.GetPredefinedName(PREDEFNAME.CTOR), optPredefAggErr, SYMBMASK.METHSYM) as METHSYM);
                System.Reflection.ConstructorInfo constructorInfo = ctor.ConstructorInfo;
                CONSTVAL constVal = fieldSym.ConstVal;
                if (constVal == null)
                {
                    return;
                }
                object[] argumentValues = Util.GetDecimalConstantAttributeArguments(constructorInfo, fieldSym.ConstVal.GetDecimal());
                System.Reflection.Emit.CustomAttributeBuilder attributeBuilder = ReflectionUtil.CreateCustomAttributeBuilder(ctor.ConstructorInfo, argumentValues, null, null, null, null);
                System.Exception ex = null;
                fieldSym.SetCustomAttribute(attributeBuilder, out ex);
                if (ex != null)
                {
                    compiler.Error(ERRORKIND.ERROR, ex);
                    return;
                }
            }
            else if (fieldSym.FixedAggSym != null && fieldSym.ConstVal.GetInt() > 0)
            {
                // Reached only for fields that are not decimal constants, whose FixedAggSym is set
                // and whose constant value is positive. A fresh binder processes the synthesized
                // fixed buffer attribute, and nothing happens if that predefined type is
                // unavailable.
                AGGTYPESYM optPredefTypeErr = compiler.GetOptPredefTypeErr(PREDEFTYPE.FIXEDBUFFER, true);
                if (optPredefTypeErr != null)
                {
                    FieldAttrBind fieldAttrBind = new FieldAttrBind(compiler, fieldSym, fieldInfo, aggInfo);
                    EXPRBLOCK attributesBlockExpr = compiler.FuncBRec.BindSimplePredefinedAttribute(PREDEFTYPE.FIXEDBUFFER, compiler.FuncBRec.BindFixedBufferArgs(fieldSym));
                    fieldAttrBind.ProcessSynthAttr(optPredefTypeErr, attributesBlockExpr, null);
                }
            }
        }

        /// <summary>
        /// Does nothing when there is no builder or the field has no FieldBuilder. An
        /// ArgumentException or InvalidOperationException from setting the attribute ends the call
        /// without a report.
        /// </summary>
        internal override void EmitCustomAttribute(System.Reflection.Emit.CustomAttributeBuilder caBuilder)
        {
            if (caBuilder == null)
            {
                return;
            }
            if (fieldSym == null || fieldSym.FieldBuilder == null)
            {
                return;
            }
            try
            {
                fieldSym.FieldBuilder.SetCustomAttribute(caBuilder);
            }
            catch (System.ArgumentException)
            {
            }
            catch (System.InvalidOperationException)
            {
            }
        }
    }
}
