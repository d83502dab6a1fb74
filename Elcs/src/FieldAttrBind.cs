namespace Elcs
{
    internal class FieldAttrBind : AttrBind
    {
        protected MEMBVARSYM fieldSym;
        protected MEMBVARINFO fieldInfo;
        protected AGGINFO aggInfo;

        /// <summary>
        /// Binds a field's attributes. Attributes whose target is unknown are bound first, in the
        /// field's containing declaration, before the field's own pass runs.
        /// </summary>
        public static void Compile(COMPILER compiler, MEMBVARSYM field, MEMBVARINFO info, AGGINFO agginfo)

        {

            BASENODE attributesNode = field.GetAttributesNode();
            if (attributesNode != null)
            {

                UnknownAttrBind.Compile(compiler, (PARENTSYM)field.ContainingDeclaration(), attributesNode);
            }
            FieldAttrBind fieldAttrBind = new FieldAttrBind(compiler, field, info, agginfo);
            // No security-action dictionary is passed, so field attributes collect no permission
            // sets here.
            fieldAttrBind.ProcessAll(attributesNode, (System.Collections.Generic.Dictionary<System.Security.Permissions.SecurityAction, System.Security.PermissionSet>)null);
            // Fabricated attributes are emitted last, after every source attribute has been
            // processed.
            fieldAttrBind.CompileFabricatedAttr();
        }

        protected FieldAttrBind(COMPILER compiler, MEMBVARSYM field, MEMBVARINFO info, AGGINFO agginfo)
            : base(compiler, false)
        {

            fieldSym = field;
            fieldInfo = info;
            aggInfo = agginfo;
            // Init must run after the three fields are set, because later overrides read them.
            Init((SYM)fieldSym);
        }

        protected override void VerifyAndEmitPredef(ATTRNODE attrNode)
        {
            PREDEFATTR predefAttr = predefinedAttribute;
            if (predefAttr != PREDEFATTR.FIXED)
            {
                // StructLayout offsets are only valid on instance fields of a type with explicit
                // layout; each failed check reports an error and skips emission.
                if (predefAttr == PREDEFATTR.STRUCTOFFSET)
                {
                    if (!aggInfo.HasExplicitLayout)
                    {
                        compiler.Error((BASENODE)attrNode.NameNode, CSCERRID.ERR_StructOffsetOnBadStruct, new ErrArg[0]);
                        return;
                    }
                    if (fieldSym.IsConst || fieldSym.IsStatic)
                    {
                        compiler.Error((BASENODE)attrNode.NameNode, CSCERRID.ERR_StructOffsetOnBadField, new ErrArg[0]);
                        return;
                    }
                    // Recording the offset here lets ValidateAttrs tell which fields still lack
                    // one.
                    fieldInfo.FoundOffset = true;
                }
            }
            else
            {
                // The fixed-buffer attribute may not be written by hand; the compiler emits it
                // itself for fixed-size buffers.
                compiler.Error((BASENODE)attrNode.NameNode, CSCERRID.ERR_DoNotUseFixedBufferAttr, new ErrArg[0]);
                return;
            }
            base.VerifyAndEmitPredef(attrNode);
        }

        protected override void ValidateAttrs()
        {
            AGGINFO agginfo = aggInfo;
            // Under explicit layout every instance, non-const field needs an offset. Const and
            // static fields are exempt.
            if (agginfo.HasExplicitLayout && !fieldSym.IsConst && (!fieldSym.IsStatic && !fieldInfo.FoundOffset))
            {
                compiler.ErrorRef((BASENODE)null, CSCERRID.ERR_MissingStructOffset, new ErrArgRef[] { new ErrArgRef((SYM)fieldSym) });
            }
            // A decimal constant has no metadata constant form, so its value is emitted as a
            // DecimalConstant attribute.
            if (fieldSym.IsConst && fieldSym.TypeSym.IsPredefType(PREDEFTYPE.DECIMAL))
            {
                AGGSYM optPredefAggErr = compiler.GetOptPredefAggErr(PREDEFTYPE.DECIMALCONSTANT, true);

                METHSYM ctor = (compiler.MainSymbolManager.LookupAggMember(compiler.NameManager.GetPredefinedName(PREDEFNAME.CTOR), (PARENTSYM)optPredefAggErr, SYMBMASK.METHSYM) as METHSYM);
                System.Reflection.ConstructorInfo constructorInfo = ctor.ConstructorInfo;
                CONSTVAL constVal = fieldSym.ConstVal;
                // With no constant value there is nothing to encode, so no attribute is emitted.
                if (constVal == null)
                {
                    return;
                }
                decimal decimal1 = fieldSym.ConstVal.GetDecimal();
                object[] argumentValues = Util.GetDecimalConstantAttributeArguments(constructorInfo, decimal1);
                System.Reflection.Emit.CustomAttributeBuilder attributeBuilder1 = ReflectionUtil.CreateCustomAttributeBuilder(ctor.ConstructorInfo, argumentValues, (System.Reflection.PropertyInfo[])null, (object[])null, (System.Reflection.FieldInfo[])null, (object[])null);
                System.Exception ex = null;
                fieldSym.SetCustomAttribute(attributeBuilder1, out ex);
                if (ex != null)
                {
                    // A failure from SetCustomAttribute is reported as a compiler error rather
                    // than thrown.
                    compiler.Error(ERRORKIND.ERROR, ex);
                    return;
                }
            }
            else if (fieldSym.FixedAggSym != null && fieldSym.ConstVal.GetInt() > 0)
            {
                AGGTYPESYM optPredefTypeErr = compiler.GetOptPredefTypeErr(PREDEFTYPE.FIXEDBUFFER, true);
                if (optPredefTypeErr != null)
                {
                    // A fresh binder is used so the synthesized attribute is processed apart from
                    // this binder's state.
                    FieldAttrBind fieldAttrBind = new FieldAttrBind(compiler, fieldSym, fieldInfo, aggInfo);
                    EXPRBLOCK attributesBlockExpr = compiler.FuncBRec.BindSimplePredefinedAttribute(PREDEFTYPE.FIXEDBUFFER, compiler.FuncBRec.BindFixedBufferArgs(fieldSym));
                    fieldAttrBind.ProcessSynthAttr(optPredefTypeErr, attributesBlockExpr, (System.Collections.Generic.Dictionary<System.Security.Permissions.SecurityAction, System.Security.PermissionSet>)null);
                }
            }
        }

        /// <summary>
        /// Nothing is emitted when there is no builder or no field builder. Argument and
        /// invalid-operation exceptions from reflection are swallowed.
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
