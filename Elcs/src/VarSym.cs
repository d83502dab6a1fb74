/*
 * Holds the symbols for variables. VARSYM adds a type to a symbol, and MEMBVARSYM models a field
 * of an aggregate, with its flags, tokens and links back to the parse tree. The parse-tree
 * accessors find initializer, constant and attribute nodes by casting the stored node according to
 * whether the field belongs to an enum, has a FixedAggSym, or is an ordinary declaration. The
 * setters keep the reflection field and its builder in step, and a custom attribute can be applied
 * only once a builder exists.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Elcs
{
    internal class VARSYM : SYM
    {
        internal TYPESYM TypeSym;
    }

    internal class MEMBVARSYM : VARSYM
    {
        /// <summary>
        /// These two are coupled: setting a builder also sets the info, while setting a plain info
        /// clears the builder. fieldBuilder is therefore non-null only after assignment through
        /// FieldBuilder.
        /// </summary>
        private FieldInfo fieldInfo;
        private FieldBuilder fieldBuilder;

        internal string deprecatedMessage;
        internal bool IsStatic;
        internal bool IsConst;
        internal bool IsReadOnly;
        internal bool IsEvent;
        internal bool IsVolatile;
        internal bool IsUnevaled;
        internal bool IsReferenced;
        internal bool IsAssigned;
        internal bool IsUnsafe;
        internal bool IsHoistedParameter;
        internal bool IbitVaries;
        internal CONSTVAL ConstVal;
        internal BASENODE ParseTreeNode;
        internal int Jbit;
        /// <summary>
        /// One slot shared by PreviousEnumeratorSym and OriginalCopySym. Setting either overwrites
        /// the other, so a field holds at most one of the two links.
        /// </summary>
        private object obj;
        internal AGGDECLSYM ContainingAggDeclSym;

        /// <summary>
        /// -1 means no token has been assigned.
        /// </summary>
        internal int ImportedFieldToken = -1;
        internal int EmittedMemberToken = -1;
        internal int LocalIteratorIndex = -1;
        internal AGGSYM FixedAggSym;

        internal FieldInfo FieldInfo
        {
            get { return fieldInfo; }
            set
            {
                fieldInfo = value;
                fieldBuilder = null;
            }
        }

        internal FieldBuilder FieldBuilder
        {
            get { return fieldBuilder; }
            set
            {
                fieldBuilder = value;
                fieldInfo = value;
            }
        }

        internal MEMBVARSYM PreviousEnumeratorSym
        {
            get { return obj as MEMBVARSYM; }
            set { obj = value; }
        }

        internal MEMBVARSYM OriginalCopySym
        {
            get { return obj as MEMBVARSYM; }
            set { obj = value; }
        }    


        internal AGGSYM ParentAggSym
        {
            get { return ParentSym as AGGSYM; }
        }

        internal AGGSYM ClassSym
        {
            get { return ParentAggSym; }
        }

        /// <summary>
        /// Expects ParseTreeNode to be a VARDECLNODE; for any other node the cast gives null and
        /// the member access throws.
        /// </summary>
        internal BASENODE GetBaseExprTree()
        {
            //where we get the constructor arguments or preset value
            return (ParseTreeNode as VARDECLNODE).ArgumentsNode;
        }

        internal BASENODE GetConstExprTree()
        {
            // Enum members keep their value on the ENUMMBRNODE. Otherwise the declaration's
            // argument node is used directly when FixedAggSym is set. For the remaining fields,
            // that node must be a BINOPNODE whose right operand holds the value.
            if (this.ClassSym.IsEnum)
            {
                return (ParseTreeNode as ENUMMBRNODE).ValueNode;
            }
            else if (this.FixedAggSym != null)
            {
                return this.GetBaseExprTree();
            }

            // 	Const variables have a fake assignment in the parser
            return (this.GetBaseExprTree() as BINOPNODE).Operand2;
        }

        internal EVENTSYM GetEvent(BSYMMGR symmgr)
        {
            // Looks up an event with the same name in the containing aggregate and returns it only
            // if this field is that event's implementing field.
            EVENTSYM eventSym = symmgr.LookupAggMember(Name, ClassSym, SYMBMASK.EVENTSYM) as EVENTSYM;
            if (eventSym != null && eventSym.EventImplementSym == this)
            {
                return eventSym;
            }
            return null;
        }

        internal BASENODE GetAttributesNode()
        {
            BASENODE treeNode = GetParseTree();

            if (treeNode == null)
            {
                return null;
            }

            BASENODE attributesNode;

            if (treeNode.Kind == NODEKIND.ENUMMBR)
            {
                attributesNode = (treeNode as ENUMMBRNODE).AttributesNode;
            }
            else
            {
                BASENODE parentNode = (treeNode as VARDECLNODE).ParentNode;
                // Climbs out of any LIST nodes wrapping the declarator to reach the field
                // declaration that carries the attributes.
                while (parentNode.Kind == NODEKIND.LIST)
                {
                    parentNode = parentNode.ParentNode;
                }
                attributesNode = parentNode.asANYFIELD().AttributesNode;
            }

            return attributesNode;
        }

        internal AGGDECLSYM ContainingDeclaration()
        {
            return ContainingAggDeclSym;
        }

        internal void SetIbitInst(int ibit)
        {
            // Stored plus one, so the default Jbit of 0 reads back as -1.
            Jbit = ibit + 1;
        }

        internal int GetIbitInst()
        {
            return Jbit - 1;
        }

        internal MEMBVARSYM GetPreviousEnumerator()
        {
            return PreviousEnumeratorSym;
        }

        internal void SetPreviousEnumerator(MEMBVARSYM prevSym)
        {
            PreviousEnumeratorSym = prevSym;
        }

        internal MEMBVARSYM GetOriginalCopy()
        {
            return OriginalCopySym;
        }

        internal void SetOriginalCopy(MEMBVARSYM membOriginalCopy)
        {
            // Recording an original copy also marks this field as a hoisted parameter.
            IsHoistedParameter = true;
            OriginalCopySym = membOriginalCopy;
        }

        internal bool SetCustomAttribute(CustomAttributeBuilder caBuilder, out Exception excp)
        {
            excp = null;

            // Returns false with no exception when there is no builder or no attribute.
            // ArgumentException and InvalidOperationException from the builder are returned
            // through excp instead of propagating.
            if (fieldBuilder != null && caBuilder != null)
            {
                try
                {
                    fieldBuilder.SetCustomAttribute(caBuilder);
                    return true;
                }
                catch (ArgumentException e)
                {
                    excp = e;
                }
                catch (InvalidOperationException e)
                {
                    excp = e;
                }
            }

            return false;
        }
    }

    internal class MEMBVARINFO
    {
        internal bool FoundOffset;
    }
}
