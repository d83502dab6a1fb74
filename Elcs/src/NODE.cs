/*
 * Parse-tree node classes, all rooted in BASENODE: each subclass holds child nodes as fields and
 * token positions as int indexes, with -1 often meaning not recorded. Sibling nodes are chained
 * through NextNode, and typed views such as NextMemberNode and NextStatementNode return null when
 * the next node is not of the expected kind. Several boolean properties decode single MOD_* bits
 * of Flags or NewFlags, reused as markers rather than access modifiers. Query-expression clauses
 * keep their parts as LAMBDAEXPRNODE fields alongside ParameterProductName strings.
 */
using System;


namespace Elcs
{
    class NAMESPACENODE : BASENODE
    {
        internal BASENODE NameNode;
        internal BASENODE UsingNode;
        internal BASENODE GlobalAttributeNode;
        internal BASENODE ElementsNode;
        /// <summary>
        /// Unlike most brace indexes in this file these default to 0 rather than -1, so 0 alone
        /// cannot mean unset.
        /// </summary>
        internal int OpenCurlyIndex;
        internal int CloseCurlyIndex;
        internal string Key; // This is a name \x00 fileUniqueId, used for partial types (source spans multiple files).
        internal System.IO.FileInfo SourceFileInfo;
    }

    class USINGNODE : BASENODE
    {
        internal BASENODE NameNode;
        /// <summary>
        /// AliasNode is typed NAMENODE, while NameNode may be any kind of node.
        /// </summary>
        internal NAMENODE AliasNode;
    }

    class NAMENODE : BASENODE
    {
        internal string Name;
        internal GENERICNAMENODE PossibleGenericName;

        /// <summary>
        /// The missing state is stored in the MOD_ABSTRACT bit of Flags; whoever creates a
        /// placeholder name must set that bit for this to return true.
        /// </summary>
        internal bool IsMissing
        {
            get { return ((Flags & NODEFLAGS.MOD_ABSTRACT) != 0); }
        }
    }

    /// <summary>
    /// Being a NAMENODE, a generic name can stand wherever a plain name is expected; its
    /// angle-bracket indexes stay -1 until recorded.
    /// </summary>
    class GENERICNAMENODE : NAMENODE
    {
        internal BASENODE ParametersNode;
        internal int OpenAngleIndex = -1;
        internal int CloseAngleIndex = -1;
    }

    class OPENNAMENODE : NAMENODE  // A generic name with a type param missing.
    {
        /// <summary>
        /// Number of type-parameter slots left blank in this name.
        /// </summary>
        internal int CountOfBlankParameters;
        internal int OpenAngleIndex = -1;
        internal int CloseAngleIndex = -1;
    }

    class AGGREGATENODE : BASENODE
    { // Union of CLASS + STRUCT + INTERFACE + ENUM
        internal BASENODE AttributesNode;
        internal NAMENODE NameNode;
        internal BASENODE BasesNode;
        internal BASENODE TypeParametersNode;
        internal BASENODE ConstraintsNode;
        /// <summary>
        /// Head of the member chain, walked through MEMBERNODE.NextMemberNode or a CChainIterator.
        /// </summary>
        internal MEMBERNODE MembersNode;
        /// <summary>
        /// These token indexes default to -1 until the declaration's tokens are recorded.
        /// </summary>
        internal int StartTokenIndex = -1;
        internal int OpenCurlyIndex = -1;
        internal int CloseCurlyIndex = -1;
        internal string Key; // This is a name \x00 fileUniqueId, used for partial types (source spans multiple files).
    }

    /// <summary>
    /// Empty subclasses; the runtime type alone tells the declaration kinds apart.
    /// </summary>
    class CLASSNODE : AGGREGATENODE
    {
    }

    class ENUMNODE : AGGREGATENODE
    {
    }

    class STRUCTNODE : AGGREGATENODE
    {
    }

    class INTERFACENODE : AGGREGATENODE
    {
    }

   class CONSTRAINTNODE : BASENODE
   {
        internal NAMENODE NameNode;
        internal BASENODE BoundsNode;
        internal int EndTokenIndex;
      
   }

    class DELEGATENODE : BASENODE
    {
        internal BASENODE AttributesNode;
        internal TYPEBASENODE ReturnTypeNode;
        internal NAMENODE NameNode;
        /// <summary>
        /// OpenParenIndex, CloseParenIndex, StartTokenIndex and SemiColonIndex default to 0, not
        /// -1.
        /// </summary>
        internal int OpenParenIndex;
        internal BASENODE ParametersNode;
        internal int CloseParenIndex;
        internal BASENODE TypeParametersNode;
        internal BASENODE ConstraintsNode;
        /// <summary>
        /// Starts as an empty string, whereas the Key fields of NAMESPACENODE and AGGREGATENODE
        /// start null.
        /// </summary>
        internal string Key = ""; // This is a name \x00 fileUniqueId, used for partial types (source spans multiple files).
        internal int StartTokenIndex;
        internal int SemiColonIndex;
    }

    class MEMBERNODE : BASENODE
    {
        internal BASENODE AttributesNode;
        internal int StartTokenIndex;
        internal int CloseIndex;

        /// <summary>
        /// Returns null both at the end of the chain and when the next node is not a MEMBERNODE, so
        /// a member walk stops at the first non-member sibling.
        /// </summary>
        internal MEMBERNODE NextMemberNode
        {
            get { return (NextNode == null) ? null : NextNode as MEMBERNODE; }
            set { NextNode = value; }
        }
    }

    class ENUMMBRNODE : MEMBERNODE
    {
        internal NAMENODE NameNode;
        internal BASENODE ValueNode;
    }

    class FIELDNODE : MEMBERNODE
    {
        internal TYPEBASENODE TypeNode;
        internal BASENODE DeclarationsNode;
    }

    /// <summary>
    /// Shared base for methods, operators and constructors; each is a MEMBERNODE, so it can join
    /// the member chain.
    /// </summary>
    class METHODBASENODE : MEMBERNODE
    {
        internal TYPEBASENODE ReturnTypeNode;
        internal BASENODE ParametersNode;
        internal BLOCKNODE BodyNode;
        internal CInteriorNode InteriorNode;
        internal int OpenParenIndex = -1;
        internal int CloseParenIndex = -1;
        internal int OpenIndex = -1;
    }

    class METHODNODE : METHODBASENODE
    {
        internal BASENODE NameNode;
        internal BASENODE ConstraintsNode;
        internal Boolean IsExtensionMethod = false;
    }

    class OPERATORMETHODNODE : METHODBASENODE
    {
        internal OPERATOR Operator;
        internal TOKENID TokenId;
    }

    class CTORMETHODNODE : METHODBASENODE
    {
        internal CALLNODE ThisOrBaseCallNode;
    }

    class PROPERTYNODE : MEMBERNODE
    {
        internal BASENODE NameNode;
        internal TYPEBASENODE TypeNode;
        internal BASENODE ParametersNode;
        /// <summary>
        /// The square-bracket indexes default to -1, while OpenCurlyIndex defaults to 0.
        /// </summary>
        internal int OpenSquare = -1, CloseSquare = -1;
        internal int OpenCurlyIndex;
        internal ACCESSORNODE GetNode, SetNode;
    }

    class ACCESSORNODE : BASENODE
    {
        internal BASENODE AttributesNode;
        internal int OpenCurlyIndex;
        internal int CloseCurlyIndex;
        internal BLOCKNODE BodyNode;
        internal CInteriorNode InteriorNode;
        internal bool IsAutoImplemented;
    }

    class PARAMETERNODE : BASENODE
    {
        internal BASENODE AttributesNode;
        internal TYPEBASENODE TypeNode;
        internal NAMENODE NameNode;
    }

    /// <summary>
    /// Lets a nested type declaration sit in a member chain, with TypeNode holding the declaration
    /// itself.
    /// </summary>
    class NESTEDTYPENODE : MEMBERNODE
    {
        internal BASENODE TypeNode;
    }

    class PARTIALMEMBERNODE : MEMBERNODE
    {
        internal BASENODE Node;
    }

    /*
     * TYPENODES
     */
    class TYPEBASENODE : BASENODE
    {
    }

    class PREDEFINEDTYPENODE : TYPEBASENODE
    {
        /// <summary>
        /// Stays PREDEFTYPE.UNDEFINED until the predefined type is identified.
        /// </summary>
        internal PREDEFTYPE Type = PREDEFTYPE.UNDEFINED;
    }

    class NAMEDTYPENODE : TYPEBASENODE
    {
        internal BASENODE NameNode;
    }

    class ARRAYTYPENODE : TYPEBASENODE
    {
        internal TYPEBASENODE ElementTypeNode;
        /// <summary>
        /// -1 until the rank is set.
        /// </summary>
        internal int Dimensions = -1;
    }

    class POINTERTYPENODE : TYPEBASENODE
    {
        internal TYPEBASENODE ElementTypeNode;
    }

    class IMPLICITTYPENODE : TYPEBASENODE
    {
    }

    /// <summary>
    /// Like ARRAYTYPENODE and POINTERTYPENODE, this wraps a single ElementTypeNode.
    /// </summary>
    class NULLABLETYPENODE : TYPEBASENODE
    {
        internal TYPEBASENODE ElementTypeNode;
    }

    /*
    * STATEMENT NODES
    */

    class STATEMENTNODE : BASENODE
    {
        /// <summary>
        /// Separate from the inherited Flags; the initializer properties below read their
        /// MOD_PRIVATE and MOD_PROTECTED bits from here, whereas NEWNODE reads the same bits from
        /// Flags.
        /// </summary>
        internal NODEFLAGS NewFlags;

        internal STATEMENTNODE NextStatementNode
        {
            // The as-cast yields null when the next sibling is not a statement, so statement walks
            // end there.
            get { return NextNode as STATEMENTNODE; }
            set { NextNode = value; }
        }

        internal bool HasObjectInitializer
        {
            get { return ((NewFlags & NODEFLAGS.MOD_PRIVATE) != 0); }
        }

        internal bool HasCollectionInitializer
        {
            get { return ((NewFlags & NODEFLAGS.MOD_PROTECTED) != 0); }
        }
    }

    class BLOCKNODE : STATEMENTNODE
    {
        /// <summary>
        /// First statement of the block; later ones follow through NextStatementNode.
        /// </summary>
        internal STATEMENTNODE StatementsNode;
        internal int CloseCurlyIndex = -1;
    }

    class EXPRSTMTNODE : STATEMENTNODE
    {
        internal BASENODE ArgumentsNode;
    }

    class LABELSTMTNODE : STATEMENTNODE
    {
        internal BASENODE LabelNode;
        internal STATEMENTNODE StatementNode;
    }

    class LOOPSTMTNODE : STATEMENTNODE
    {
        internal BASENODE ExpressionNode;
        internal STATEMENTNODE StatementNode;
    }

    class FORSTMTNODE : STATEMENTNODE
    {
        internal BASENODE InitialNode;
        internal BASENODE ExpressionNode;
        internal BASENODE IncrementNode;
        internal int InKeyword;
        internal STATEMENTNODE StatementNode;
        /// <summary>
        /// Only the close paren index defaults to -1; InKeyword defaults to 0.
        /// </summary>
        internal int CloseParenIndex = -1;
    }

    class IFSTMTNODE : STATEMENTNODE
    {
        internal BASENODE ConditionNode;
        internal STATEMENTNODE StatementNode;
        internal STATEMENTNODE ElseNode;
    }

    class DECLSTMTNODE : STATEMENTNODE
    {
        internal TYPEBASENODE TypeNode;
        internal BASENODE VariablesNode;
    }

    class SWITCHSTMTNODE : STATEMENTNODE
    {
        internal BASENODE ExpressionNode;
        internal BASENODE CasesNode;
        internal int OpenCurlyIndex = -1;
        internal int CloseCurlyIndex = -1;
    }

    class CASENODE : BASENODE
    {
        internal BASENODE LabelsNode;
        internal STATEMENTNODE StatementsNode;
    }

    class TRYSTMTNODE : STATEMENTNODE
    {
        internal BLOCKNODE BlockNode;
        internal BASENODE CatchNode;
    }

    class CATCHNODE : BASENODE
    {
        internal BASENODE TypeNode;
        internal NAMENODE NameNode;
        internal BLOCKNODE BlockNode;
    }

    /*
        * EXPRESSION NODES
        */

    class UNOPNODE : BASENODE
    {
        internal BASENODE Operand;
    }

    class BINOPNODE : BASENODE
    {
        internal BASENODE Operand1;
        internal BASENODE Operand2;
    }

    /// <summary>
    /// Reuses Operand1 and Operand2 from BINOPNODE and adds only the closing paren index.
    /// </summary>
    class CALLNODE : BINOPNODE
    {
        internal int CloseParenIndex;
    }

    /*
    * LEAF NODES
    */

    class CONSTVALNODE : BASENODE
    {
        /// <summary>
        /// Created eagerly, so Value is non-null on every new node.
        /// </summary>
        internal CONSTVAL Value = new CONSTVAL();
    }

    class VARDECLNODE : BASENODE
    {
        internal NAMENODE NameNode;
        internal BASENODE ArgumentsNode;
        internal BASENODE DeclarationsNode;
        /// <summary>
        /// Same bit meanings as STATEMENTNODE.NewFlags: MOD_PRIVATE for an object initializer,
        /// MOD_PROTECTED for a collection initializer.
        /// </summary>
        internal NODEFLAGS NewFlags;

        internal bool HasObjectInitializer
        {
            get { return ((NewFlags & NODEFLAGS.MOD_PRIVATE) != 0); }
        }

        internal bool HasCollectionInitializer
        {
            get { return ((NewFlags & NODEFLAGS.MOD_PROTECTED) != 0); }
        }

        /// <summary>
        /// Walking up from a declarator goes to DeclarationsNode rather than to whatever the base
        /// GetParent returns.
        /// </summary>
        internal override BASENODE GetParent()
        {
            return DeclarationsNode;
        }
    }

    /// <summary>
    /// The properties below each test one bit of Flags, in order MOD_OVERRIDE, MOD_PRIVATE,
    /// MOD_PROTECTED, MOD_INTERNAL and MOD_PUBLIC, so the code creating the node must set the
    /// matching bit.
    /// </summary>
    class NEWNODE : BASENODE
    {
        internal TYPEBASENODE TypeNode;
        internal BASENODE ArgumentsNode;
        internal BASENODE InitialNode;
        internal int OpenParenIndex;
        internal int CloseParenIndex;

        internal bool InVarDeclStatement // True when the New() is the initializer of a variable in a local declaration statement
        {
            // (thus type info can be propogated from the LHS to RHS during type analysis).
            // It is needed for implicitly typed (ie var) new arrays, e.g: var x = new [] { 1, 2, 3 };
            get { return ((Flags & NODEFLAGS.MOD_OVERRIDE) != 0); }
        }
        // representing initlizer for both object and collection
        internal bool HasObjectInitializer
        {
            get { return ((Flags & NODEFLAGS.MOD_PRIVATE) != 0); }
        }

        internal bool HasCollectionInitializer
        {
            get { return ((Flags & NODEFLAGS.MOD_PROTECTED) != 0); }
        }

        /// <summary>
        /// MOD_INTERNAL is independent of the initializer bits, so several of these properties can
        /// be true together.
        /// </summary>
        internal bool IsAnonymousObjectCreation
        {
            get { return ((Flags & NODEFLAGS.MOD_INTERNAL) != 0); }
        }

        internal bool IsImplicitlyTypedArray
        {
            get { return ((Flags & NODEFLAGS.MOD_PUBLIC) != 0); }
        }
    }

    class ATTRNODE : BASENODE
    {
        internal BASENODE NameNode;
        internal BASENODE ArgumentsNode;
        internal bool Emitted;
        internal int OpenParenIndex = -1;
        internal int CloseParenIndex = -1;
    }

    class ATTRDECLNODE : BASENODE
    {
        internal NAMENODE NameNode;
        internal ATTRTARGET Target;
        internal int CloseSquareIndex;
        internal BASENODE AttributesNode;
    }

    class ANONBLOCKNODE : BASENODE // Common base class for Lambda expressions and anonymous delegate expressions.
    {
        internal BASENODE ArgumentsNode;
        internal BLOCKNODE BodyNode;
        internal int CloseParenIndex;
    }

    class LAMBDAEXPRNODE : ANONBLOCKNODE
    { // One of these is converted to a NEW delegate node (new System.Action() etc)
        internal BASENODE ExpressionNode;

        /// <summary>
        /// Depends only on ExpressionNode; the BodyNode inherited from ANONBLOCKNODE is not
        /// consulted.
        /// </summary>
        internal bool HasExpressionBody { get { return ExpressionNode != null; } }
    }

    /// <summary>
    /// Pairs a type with its attributes by holding the wrapped type in TypeBaseNode.
    /// </summary>
    class TYPEWITHATTRNODE : TYPEBASENODE
    {
        internal BASENODE AttributesNode;
        internal TYPEBASENODE TypeBaseNode;
    }

    /*
    * QUERY NODES
    */

    class QUERYEXPRNODE : BASENODE
    {
        internal FROMCLAUSENODE FromNode;
        internal BASENODE QueryBodyNode;
    }

    class FROMCLAUSENODE : BASENODE
    {
        internal PARAMETERNODE ParameterNode;
        internal BASENODE ExpressionNode;
    }

    /// <summary>
    /// Extends FROMCLAUSENODE, so it can fill any FromNode or InNode field.
    /// </summary>
    class FROMCLAUSENODE2 : FROMCLAUSENODE
    {
        internal LAMBDAEXPRNODE OutputLambdaExpressionNode;
        internal string ParameterProductName;
    }

    class LETCLAUSENODE : BASENODE
    {
        internal NAMENODE NameNode;
        internal BASENODE ExpressionNode;
        internal LAMBDAEXPRNODE OutputLambdaExpressionNode;
        internal string ParameterProductName;
    }

    class WHERECLAUSENODE : BASENODE
    {
        internal LAMBDAEXPRNODE LambdaExpressionNode;
    }

    class JOINCLAUSENODE : BASENODE
    {
        internal FROMCLAUSENODE InNode;
        internal LAMBDAEXPRNODE EqualLeftLambdaExpressionNode;
        internal LAMBDAEXPRNODE EqualRightLambdaExpressionNode;
        internal NAMENODE IntoNameNode;
        internal LAMBDAEXPRNODE OutputLambdaExpressionNode;
        internal string ParameterProductName;

        internal bool IsJoinIntoClause
        {
            get { return IntoNameNode != null; }
        }
    }

    class ORDERBYCLAUSENODE : BASENODE
    {
        /// <summary>
        /// Singly linked list cell; Next stays null on the last ordering.
        /// </summary>
        internal class Ordering
        {
            internal LAMBDAEXPRNODE LambdaExpressionNode;
            internal bool ByDescending;
            internal Ordering Next;
        }

        /// <summary>
        /// These two are either both null or both set; code writing them directly must keep that,
        /// since Add dereferences LastOrdering whenever FirstOrdering is non-null.
        /// </summary>
        internal Ordering FirstOrdering;
        internal Ordering LastOrdering;

        /// <summary>
        /// Appends in constant time and keeps insertion order: after Add(a), Add(b), FirstOrdering
        /// is a, a.Next is b, and LastOrdering is b.
        /// </summary>
        internal void Add(LAMBDAEXPRNODE expr, bool descend)
        {
            Ordering ordering = new Ordering();
            ordering.LambdaExpressionNode = expr;
            ordering.ByDescending = descend;

            if (FirstOrdering == null)
            {
                FirstOrdering = ordering;
                LastOrdering = ordering;
                return;
            }
            LastOrdering.Next = ordering;
            LastOrdering = ordering;
        }
    }

    class SELECTCLAUSENODE : BASENODE
    {
        internal LAMBDAEXPRNODE LambdaExpressionNode;
    }

    class GROUPCLAUSENODE : BASENODE
    {
        internal LAMBDAEXPRNODE ElementExpressionNode;
        internal LAMBDAEXPRNODE ByExpressionNode;
    }

    class QUERYCONTINUATIONNODE : BASENODE
    {
        internal NAMENODE NameNode;
        internal BASENODE QueryBodyNode;
    }
}
