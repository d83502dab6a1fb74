using System;
using System.Collections.Generic;
using System.IO;

namespace Elcs
{
	// Base class to provide common helper methods for CSourceModule and CFuncModule. 
	// Its main purpose is to factor out some states that are commonly provided and thread-locked in its extended classes.
	// Do not confuse CSourceModule and CFuncModule with their own *Base classes.

	internal abstract class CSourceModuleBase
	{
		/// <summary>
		/// Upper bound on the length of a preprocessor token; the value is fixed at compile time
		/// and shared by every module.
		/// </summary>
		internal const int MAX_PPTOKEN_LEN = 128;

		protected object stateLockObject = new object();	// lock used to protect shared member variables.
	// ===== parse-function input =====

		protected CController controller;
		private COptionManager optionManager;	// Unless overridden, = controller.OptionManager. Must use SetOptionManager to change it.

	// ===== parse-function input/output =====
		protected CParser parser;		// The parser which is used by all client calls.
		internal CSourceText SourceText;	// source text from which the source text and EOF were allocated.

	// ===== parse-function output =====

		protected LEXDATABLOCK lexDataBlock = new LEXDATABLOCK();

		internal CLineMap LineMap => lineMap;
		protected CLineMap lineMap = new CLineMap();

		protected NAMETABLE preprocessorSymTable = new NAMETABLE();	// symbol table holding preprocessor symbols.

		protected BASENODE treeTopNode;	// Results of a successful parse; final. The top node of parsed tree.
		protected CNodeDictionary nodeDictionary;
		protected List<KEYEDNODE> nodeArray;
		internal bool areOptionsFetched;					// Identifies whether the options were already fetched.

		internal abstract CSourceModule SourceModule { get; }

		internal abstract CSourceModuleBase Clone(CSourceData pData);	// Clone for the threaded compilation scheme.

		internal abstract CErrorContainer GetErrors(CSourceData pData, ERRORCATEGORY iCategory);
		internal abstract bool ParseTopLevel(CSourceData pData, out BASENODE ppNode, bool fCreateParseDiffs);


		// encapsulation of member variables.
		internal CController Controller => controller;
		internal CNameManager NameManager => Controller.NameManager;
		internal COptionManager OptionManager => optionManager;
		internal CParser Parser => parser;
		internal object StateLock => stateLockObject;
		internal FileInfo SourceFileInfo
		{
			// Null when no source text is attached, and callers such as MapLocation test for this.
			get { return (SourceText != null) ? SourceText.SourceFileInfo : null; }
		}
		internal LEXDATABLOCK LexDataBlock => lexDataBlock;
		/// <summary>
		/// LexData and LexDataBlock always return the same object.
		/// </summary>
		internal virtual LEXDATA LexData => LexDataBlock;	// always the same.
		internal NAMETABLE PreprocessorSymTable => preprocessorSymTable;

		internal BASENODE TreeTopNode => treeTopNode;
		internal CNodeDictionary NodeDictionary => nodeDictionary;
		internal List<KEYEDNODE> NodeArray => nodeArray;

		// Discard the lexer data, line map and node tables.
		internal virtual void InternalFlush()
		{
			// Tokens, line offsets, transitions and regions are all reset to empty lists rather
			// than null, so readers can still index them after a flush.
			LexDataBlock.ClearTokens();
			LexDataBlock.InitLineOffsets(new List<int>());
			LexDataBlock.InitTransition(new List<int>());
			LexDataBlock.InitRegion(new List<int>(), new List<int>());
			LineMap.Clear();
			if (NodeDictionary != null)
				NodeDictionary.Clear();
			if (NodeArray != null)
				NodeArray.Clear();
		}

		// The interior node held by a method or accessor node, or null for other nodes.
		internal CInteriorNode GetInteriorNodeAddress(BASENODE node)
		{
			switch (node.Kind)
			{
				case NODEKIND.CTOR:
				case NODEKIND.DTOR:
				case NODEKIND.METHOD:
				case NODEKIND.OPERATOR:
					// Constructors, destructors, methods and operators share the METHODBASENODE
					// layout reached through AsANYMETHOD. Accessors do not, so they are cast
					// separately.
					return node.AsANYMETHOD.InteriorNode;
				case NODEKIND.ACCESSOR:
					return (node as ACCESSORNODE).InteriorNode;
				default:
					return null;
			}
		}

		// Parse the body of a method or accessor node.
		internal void ParseInteriorNode(BASENODE node)
		{
			switch (node.Kind)
			{
				case NODEKIND.CTOR:
				case NODEKIND.DTOR:
				case NODEKIND.METHOD:
				case NODEKIND.OPERATOR:
					{
						METHODBASENODE methodNode = node.AsANYMETHOD;
						// The parser is rewound to the stored open index. A body is parsed only
						// when that token is an open curly, so a method without a body keeps a
						// null BodyNode.
						Parser.Rewind(methodNode.OpenIndex);
						if (Parser.CurrentTokenID() == TOKENID.OPENCURLY)
							methodNode.BodyNode = Parser.ParseBlock(methodNode, -1) as BLOCKNODE;
					}
					break;
				case NODEKIND.ACCESSOR:
					{
						ACCESSORNODE accessorNode = node as ACCESSORNODE;
						// Accessors record their open curly in a field of their own, which is why
						// this case is separate from the method kinds.
						Parser.Rewind(accessorNode.OpenCurlyIndex);
						if (Parser.CurrentTokenID() == TOKENID.OPENCURLY)
							accessorNode.BodyNode = Parser.ParseBlock(accessorNode, -1) as BLOCKNODE;
					}
					break;
				default:
					break;
			}
		}

		// constructor
		internal CSourceModuleBase(CController cntr)
		{
			controller = cntr;
			// The option manager is captured once here. Later changes go only through
			// SetOptionManager.
			optionManager = cntr.OptionManager;
		}

		// Used by CMetaModule only
		internal void SetOptionManager(COptionManager opt)
		{
			optionManager = opt;
		}

		// Gets the value of a bit in the compiler flags variable.
		internal bool CheckFlags(CompilerCreationFlags flags)
		{
			return Controller.CheckFlags(flags);
		}

		// mapping methods
		internal virtual void MapLocation(POSDATA pos, out string fileName, out bool isHidden, out bool isMapped)
		{
			// A #line maps pos's line and the file; else the file is this module's own (null without SourceText).
			string mappedFileName = null;
			pos.LineIndex = LineMap.Map(pos.LineIndex, out mappedFileName, out isHidden, out isMapped);
			if (isMapped)
				fileName = mappedFileName;
			else if (SourceFileInfo != null)
				fileName = IOUtil.SelectFileName(SourceFileInfo, OptionManager.FullPaths);
			else
				fileName = null;
		}
		internal virtual void MapLocation(ref int line, out string fileName, out bool isHidden, out bool isMapped)
		{
			// The line is replaced by its mapped value, so callers must pass a physical line
			// index.
			line = LineMap.Map(line, out fileName, out isHidden, out isMapped);
		}
		internal virtual bool hasMap()
		{
			return (!LineMap.IsEmpty);
		}

		// (Preprocessor)
		// Whether the symbol is defined in the table used for processing #if, #define, and #undef lines.
		internal virtual Boolean IsSymbolDefined(String symbol)
		{
			return preprocessorSymTable.IsDefined(symbol);
		}

		internal virtual CInteriorTree GetInteriorParseTree(CSourceData src, BASENODE node) => CInteriorTree.CreateInstance(src, node);

		// retrieval functions
		// A POSDATA for the token at the specified token index.
		internal virtual POSDATA GetSingleTokenPos(int tokenIndex)
		{
			POSDATA posData = null;

			// An index that is negative or at or past TokenCount gives null instead of throwing.
			if (0 <= tokenIndex && tokenIndex < lexDataBlock.TokenCount)
				posData = lexDataBlock.TokenAt(tokenIndex);

			return posData;
		}

		// Copy the lexer data into the user-supplied LEXDATA.
		internal virtual bool GetLexResults(CSourceData sourceData, LEXDATA lexData)
		{
			// Always returns true; the copy goes into the caller's LEXDATA and leaves this
			// module's block unchanged.
			this.lexDataBlock.CloneTo(lexData);
			return true;
		}

		// Only for the purpose of provision of GetExtent to CCCoClientSite and/or for Symbol.AssociatedRegion
		internal virtual bool GetExtent(BASENODE node, POSDATA posStart, POSDATA posEnd, ExtentFlags flags)
		{
			return Parser.GetExtent(null, node, flags, posStart, posEnd);
		}

		internal virtual void GetTokenExtent(BASENODE node, out int first, out int last)
		{
			Parser.GetTokenExtent(node, out first, out last, ExtentFlags.FULL);
		}

		// Whether the error is disabled by a pragma (e.g., #pragma warning disable 162)
		internal virtual bool IsWarningDisabled(CError error)
		{
			// Only warnings with at least one location, in a file whose warning map holds entries,
			// are checked. Everything else is reported as enabled.
			if ( this.LexDataBlock.WarningMap!=null && !this.LexDataBlock.WarningMap.IsEmpty && error.WasWarning && error.LocationCount>0 )
			{
				string fileName;
				POSDATA posDataStart, posDataFinish;
				// We use the start/finish position of the error location, and we often find
				// on these warnings a bad/wrong error location (that's a compiler bug).
				// Ex: "warning CS1633: Predefined type 'System.Collections.Generic.List`1' is not defined or imported"
				// should be underlined in:
				//   using System.Collections.Generic;
				// but it's reported to start from System, and continues to the end of the current method/field.
				// So we just take the first 2 tokens of the error location.
				if ( error.GetUnmappedLocationAt(0, out fileName, out posDataStart, out posDataFinish)
							&& fileName!=null && !posDataStart.IsUninitialized && !posDataFinish.IsUninitialized )
				{
					int errNumber = CSCErrorInfo.Manager.GetErrorNumber(error.ErrorID);
					// A negative error number means the error ID has no mapping, and such a
					// warning is never suppressed.
					if ( errNumber>=0 && this.LexDataBlock.WarningMap.IsWarningDisabled(errNumber, posDataStart.LineIndex, posDataFinish.LineIndex) )
						return true;
				}
			}
			return false;
		}

		// Add an XML doccomment parsing node to the nodeTable
		internal virtual void AddToNodeTable(BASENODE node)
		{
			// With no dictionary this method does nothing, so NodeArray is not touched either and
			// stays in step with the dictionary.
			if ( NodeDictionary==null )
				return;
			{
				NODECHAIN pElem, pNext;
				KEYEDNODE pKeyedData;
				lock(stateLockObject)
				{
					pElem = new NODECHAIN();
					pKeyedData = new KEYEDNODE();
					// The ordinal is taken from NodeArray.Count before the add, so it equals the
					// index the new KEYEDNODE gets in NodeArray. Both steps sit under the lock so
					// two threads cannot receive the same ordinal.
					pElem.GlobalOrdinalIndex = NodeArray.Count;
					NodeArray.Add(pKeyedData);
					pElem.Next = null;
					pKeyedData.Node = node;
					// Every node is appended to NodeArray, but a node joins the dictionary only
					// when BuildKey succeeds; nodes with no key can be reached by ordinal alone.
					if ( node.BuildKey(NameManager, true, true, out pKeyedData.Key) )
					{
						// Search for this key
						bool found = NodeDictionary.Find(pKeyedData.Key, out pNext);
						// A key that is present but maps to a null chain is handled as empty. The
						// stale entry is removed before Add, because Add on an existing key would
						// not replace it.
						if ( found && pNext!=null )
						{
							// at least one node already exists at this key, so push onto chain
							while ( pNext.Next!=null )
								pNext = pNext.Next; // find the end of the chain
							pNext.Next = pElem; // and store
						}
						else
						{
							// this is the first node at this key
							if ( found )
								NodeDictionary.Remove(pKeyedData.Key);
							NodeDictionary.Add(pKeyedData.Key, pElem);
						}
					}
				}
			}
		}

		// This function fails for partial class/struct/interface declaration. Use CSourceData::GetInteriorInfo.
		internal virtual CInteriorNode GetInteriorNode(CSourceData pData, BASENODE pNode)
		{
			// Subclasses must override this; calling the base version always throws.
			throw new LogicError("CSourceModuleBase.GetInteriorNode is originally pure.");
		}

		// ===================================
		// Table-driven service functions

		internal static bool[] IsPreprocessorKeywordDirective = new bool[] 
		{
			false,	// PREPROCKIND.IF
			true,	// PREPROCKIND.ELIF
			true,	// PREPROCKIND.ELSE
			true,	// PREPROCKIND.ENDIF
			true,	// PREPROCKIND.DEFINE
			true,	// PREPROCKIND.UNDEF
			true,	// PREPROCKIND.LINE
			true,	// PREPROCKIND.ERROR
			true,	// PREPROCKIND.WARNING
			true,	// PREPROCKIND.REGION
			true,	// PREPROCKIND.ENDREGION
			true,	// PREPROCKIND.PRAGMA
			true,	// PREPROCKIND.NONE
			false,	// PREPROCESSORERR.OOMEM
			false,	// PREPROCESSORERR.EXPECTEDKW
			false,	// PREPROCESSORERR.EXPECTEDW
			false,	// PREPROCESSORERR.BADID
			false,	// PREPROCESSORERR.EXTRATEXT
			false,	// PREPROCESSORERR.MISSINGPPFILE
			false,	// PREPROCESSORERR.PARSLNUMARG
			false,	// PREPROCESSORERR.ENDIFDIRECTIVE
			false,	// PREPROCESSORERR.ELSEDIRECTIVE
			false,	// PREPROCESSORERR.ELIFDIRECTIVE
			false,	// PREPROCESSORERR.ALREADYDEFINED
			false,	// PREPROCESSORERR.EOFINCOMMENT
			false,	// PREPROCESSORERR.EOFINSTRING
			false,	// PREPROCESSORERR.EOLINSTRING
			false,	// PREPROCESSORERR.BADNEWLINE
			false,	// PREPROCESSORERR.ENDIFDIRECTIVE2
			false,	// PREPROCESSORERR.ERRORDIRECTIVE
			false,	// PREPROCESSORERR.WARNINGDIRECTIVE
			false,	// PREPROCESSORERR.EXPECTEDEOL
			false,
		};

		// NOTE: assumes sorted (increasing order)
		internal static int[] lexerWarnNumbers = new int[]
		{
			1030,	// WRN_WarningDirective
			1633,	// WRN_BadDirectivePlacement
			1634,	// WRN_NewTrailingTrivia
			1635,	// WRN_BadPreprocessorDirective
			1645,	// WRN_ExpectedPPFile
			1691,	// WRN_VarInPreprocessorExpression (is really about what is a #condition evaluated to 'unknown'.)
			1692,	// WRN_IllegalChEscape
			1694,	// WRN_IllegalPPWarning (NOTE:  not covered by default /w3)
			1695,	// WRN_IllegalPPChecksum (1/lineNumber expected; /*1/guid expected; /*1/number expected)
			1696,	// WRN_EndOfPPLineExpected
			1709,	// ERRID.WRN_UseDefViolationPreprocessorExpression
			0
		};

		/// <summary>
		/// Unlike lexerWarnNumbers, this list is not in increasing order and ends in 0. Code that
		/// depends on sorting must not be used on it.
		/// </summary>
		internal static int[] parserWarnNumbers = new int[]
		{
			78,		// WRN_LowercaseEllSuffix
			642,	// WRN_PossibleMistakenNullStatement
			1522,	// WRN_UnreferencedInitAccessor
			1645,   // WRN_ExpectedPPFile
			440,	// WRN_AwaitAndUsing
			657,	// PROC_WRN_BackupValueMismatch
			658,	// PROC_WRN_BadRestoreSyntax
			0
		};
	}
}
