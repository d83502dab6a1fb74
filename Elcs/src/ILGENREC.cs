/*
 * Translates a bound method body into IL in two passes over a linked list of basic blocks. The
 * first pass walks the statement and expression trees. It appends ILInstruction records to the
 * current BBLOCK and ends each block with a pseudo exit code (fall through, jump, switch, return,
 * leave, endfinally or stop) instead of emitting branches at once. Optimize then marks reachable
 * blocks, flags try and handler boundaries and, under /optimize, threads jumps. EmitBlocks chooses
 * short or long branch forms from estimated byte offsets and replays everything through the
 * ILGenerator with labels and exception blocks. Compile resets all per-method state, so one
 * instance handles methods one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.SymbolStore;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace Elcs
{
    // ILGENREC turns the bound body of a method (FUNCBREC's EXPR tree) into IL: the code is gathered in BBLOCKs, the
    // branches between them are optimised and sized, then everything goes through the method's ILGenerator.
    // What it takes from the binder (CLSDREC calls Compile(meth, info, body) once the method has a builder):
    // - Parameters are LOCVARSYMs in info.OuterScopeSym (LocSlotInfo.IsParameter); other locals get a slot on first use.
    // - GOTOIF jumps when ConditionExpr == HasSense; RETURN or a jump out of a try becomes a leave. SWITCH: LabelArray
    //   holds every case label (KeyExpr null: default), NullLabelExpr a string switch's 'case null'. TRY: HandlersExpr
    //   a BLOCK for finally (ISFAULT: fault) or a chain of HANDLERs.
    // - Operands are already converted (EXPRCAST) to their types; the operation follows Operand1's fundamental type.
    //   QMARK: Operand2 a BINOP of the two values; IS: Operand2 a CLASS of the type. LIST chains arguments.
    // - Compound assignment and ++/--: MULTI(LeftExpr, OperandExpr) whose OperandExpr reads the old value through a
    //   MULTIGET of that MULTI; ISPOSTOP when the value is the old one. A ref/out argument's TypeSym is a PARAMMODSYM.
    // - A value-type receiver is passed by address (inherited or interface methods: constrained callvirt). CAST boxes,
    //   unboxes or converts by the fundamental types, and checks a reference conversion only with REFCHECK.
    // - SAVE(value, WRAP) stores into the WRAP's slot, a WRAP loads it (and frees it unless DoNotFree).
    //   USERLOGOP: OpX pushes x, CallTF tests it (true: the result is x), CallOp computes the result otherwise.
    internal partial class ILGENREC
    {
        /// <summary>
        /// The compiler whose Emitter resolves types, members and symbol documents, and whose
        /// options decide whether jumps are threaded.
        /// </summary>
        internal COMPILER Compiler;
        internal ILGENREC(COMPILER compiler) { Compiler = compiler; }

        /// <summary>
        /// The method being compiled and its class; every lookup through the Emitter passes both as
        /// the context for generic resolution.
        /// </summary>
        METHSYM method;
        AGGSYM cls;
        /// <summary>
        /// Generator of the current constructor or method builder, set in Compile.
        /// </summary>
        ILGenerator il;
        /// <summary>
        /// firstBB heads the list that Blocks walks through Next links, curBB receives
        /// instructions, and returnBB is the shared block that returns from inside a try or handler
        /// jump to; it stays null until the first such return.
        /// </summary>
        BBLOCK firstBB, curBB, returnBB;
        object curRegion;                   // the try or handler block being generated (null: none)
        /// <summary>
        /// Carries the return value past the leave to returnBB; it is allocated on the first valued
        /// return inside a region and loaded in returnBB.
        /// </summary>
        LOCSLOTINFO retTemp;
        /// <summary>
        /// Symbol document for the input file; when it is null, no sequence points, local names or
        /// debug nops are produced.
        /// </summary>
        ISymbolDocumentWriter doc;
        INFILESYM infile;
        readonly List<HANDLERINFO> tries = new List<HANDLERINFO>();     // first clause of each try, in order
        /// <summary>
        /// temps holds every temporary declared in the method, reused by AllocTemp when free;
        /// stmtTemps holds copies made only to take an address, freed when the current statement
        /// ends.
        /// </summary>
        readonly List<LOCSLOTINFO> temps = new List<LOCSLOTINFO>(), stmtTemps = new List<LOCSLOTINFO>();

        /// <summary>
        /// Sets Reachable and returns true on the first visit of a block and false afterwards, so a
        /// walk over the block graph handles each block once.
        /// </summary>
        internal static bool MarkAsVisited(BBLOCK block)
        {
            if (block.Reachable) return false;
            block.Reachable = true;
            return true;
        }

        // ILCODE names are the OpCodes field names in upper case.
        static readonly Dictionary<ILCODE, OpCode> opMap = MakeOpMap();
        /// <summary>
        /// Builds the map by reflection: each public static OpCodes field name, upper-cased
        /// (Ldc_I4_S becomes LDC_I4_S), is parsed as an ILCODE. Codes from ILLEGAL on are kept out,
        /// so pseudo codes have no OpCode and Size counts them as zero bytes.
        /// </summary>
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
        /// <summary>
        /// Returns false for codes without a real opcode, such as the pseudo codes and the ILLEGAL
        /// code used by sequence points.
        /// </summary>
        internal static bool ILCodeToOpCode(ILCODE code, out OpCode op) => opMap.TryGetValue(code, out op);

        /// <summary>
        /// Entry point for one method. Parameters get their argument indexes before any code is
        /// generated. A struct's this and ref/out parameters are flagged as reference parameters,
        /// so their loads and stores go through the address the argument holds.
        /// </summary>
        internal void Compile(METHSYM meth, METHINFO info, EXPRBLOCK body)
        {
            method = meth;
            cls = meth.ClassSym;
            il = meth.ConstructorBuilder != null ? meth.ConstructorBuilder.GetILGenerator() : meth.MethodBuilder.GetILGenerator();
            tries.Clear(); temps.Clear(); stmtTemps.Clear();
            returnBB = null; retTemp = null; curRegion = null;
            infile = meth.GetInputFile();
            doc = Compiler.Emitter.GetDocument(infile);
            // Index of the next ordinary parameter: 0 in a static method, 1 after the implicit
            // this of an instance method, in the order of the scope's children.
            int next = meth.IsStatic ? 0 : 1;
            for (SYM s = info.OuterScopeSym?.FirstChildSym; s != null; s = s.NextSym)
            {
                LOCVARSYM l = s as LOCVARSYM;
                if (l == null || !l.LocSlotInfo.IsParameter) continue;
                // A parameter that already has an index keeps it.
                if (!l.LocSlotInfo.HasIndex) l.LocSlotInfo.Index = l.IsThis ? 0 : next++;
                if (l.IsThis ? cls.IsStruct : l.TypeSym is PARAMMODSYM) l.LocSlotInfo.IsReferenceParameter = true;
            }
            // From here the order is fixed: the body, the closing exit, the shared return block,
            // then Optimize and EmitBlocks, which need the whole block list.
            firstBB = curBB = NewBB();
            GenStmt(body);
            // The body's fall-through end returns in a void method and ends with stop (no exit
            // instruction) otherwise. If returnBB exists, it becomes the next block here;
            // otherwise a fresh block follows.
            StartBB(returnBB, meth.ReturnTypeSym == null || meth.ReturnTypeSym.IsVOIDSYM ? ILCODE.RET : ILCODE.stop);
            if (returnBB != null)
            {
                // Returns that left a try or handler stored their value in retTemp; it is reloaded
                // here, outside every region, and returned.
                if (retTemp != null) LoadSlot(retTemp);
                StartBB(null, ILCODE.RET);
            }
            // The block left open after the last StartBB gets no exit instruction.
            curBB.ExitIL = ILCODE.stop;
            Optimize();
            EmitBlocks();
        }

        /// <summary>
        /// Every block starts with an empty instruction list; StartBB fills in region, exit and
        /// links.
        /// </summary>
        static BBLOCK NewBB() => new BBLOCK { CodeList = new List<ILInstruction>() };

        // Ends the current block with exit (a jump to jump, rev the opposite condition) and goes on in next (or a new block).
        void StartBB(BBLOCK next, ILCODE exit = ILCODE.next, BBLOCK jump = null, ILCODE rev = ILCODE.ILLEGAL)
        {
            // The exit is only recorded: EmitBlocks turns it into an instruction after Optimize
            // may have redirected, flipped or removed it. rev is the opcode for the opposite
            // condition, kept so a conditional jump can be turned round later.
            curBB.ExitIL = exit;
            curBB.JumpDestBBlock = jump;
            curBB.ExitILRev = rev;
            curBB.Next = next = next ?? NewBB();
            // The new block takes the region being generated, and that is what later decides
            // whether a jump between blocks needs a leave.
            next.Region = curRegion;
            curBB = next;
        }

        /// <summary>
        /// A label's block is made on first reference, so a forward goto and the later label
        /// statement share one BBLOCK.
        /// </summary>
        static BBLOCK LabelBB(EXPRLABEL l) => l.BBlock ?? (l.BBlock = NewBB());

        /// <summary>
        /// CurrentLength is a running byte estimate of the block's code, used for offsets when jump
        /// forms are chosen.
        /// </summary>
        void Put(ILInstruction ins) { curBB.CodeList.Add(ins); curBB.CurrentLength += Size(ins); }
        void Op(ILCODE c) => Put(new ILInstruction(c));
        void Op(ILCODE c, Type t) => Put(new ILInstruction_Type(c, t));
        void Op(ILCODE c, MethodInfo m) => Put(new ILInstruction_MethodInfo(c, m));
        void Op(ILCODE c, ConstructorInfo m) => Put(new ILInstruction_ConstructorInfo(c, m));
        void Op(ILCODE c, FieldInfo f) => Put(new ILInstruction_FieldInfo(c, f));
        void Op(ILCODE c, LocalBuilder l) => Put(new ILInstruction_LocalBuilder(c, l));

        /// <summary>
        /// Estimates the encoded size from the opcode's operand type. For a local, ldloc or stloc
        /// of index 0 to 3 takes one byte, up to 255 two bytes and beyond that four; ldloca has no
        /// one-byte form. Codes without an OpCode, such as sequence points, count as zero.
        /// </summary>
        static int Size(ILInstruction ins)
        {
            ILInstruction_LocalBuilder lb = ins as ILInstruction_LocalBuilder;
            if (lb != null)
            {
                int i = lb.Arg.LocalIndex;   // ILGenerator picks the short forms itself
                return ins.Code == ILCODE.LDLOCA ? (i < 256 ? 2 : 4) : i < 4 ? 1 : i < 256 ? 2 : 4;
            }
            OpCode op;
            if (!ILCodeToOpCode(ins.Code, out op)) return 0;
            switch (op.OperandType)
            {
                case OperandType.InlineNone: return op.Size;
                case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: return op.Size + 1;
                case OperandType.InlineVar: return op.Size + 2;
                case OperandType.InlineI8: case OperandType.InlineR: return op.Size + 8;
                default: return op.Size + 4;
            }
        }

        /// <summary>
        /// Picks the smallest constant form, which relies on LDC_I4_M1 sitting just before LDC_I4_0
        /// in ILCODE. -1 gives LDC_I4_M1 and 8 gives LDC_I4_8; 100 fits ldc.i4.s, and 200 needs the
        /// full ldc.i4.
        /// </summary>
        void LdcI4(int v)
        {
            if (v >= -1 && v <= 8) Op(ILCODE.LDC_I4_0 + v);
            else if (v >= sbyte.MinValue && v <= sbyte.MaxValue) Put(new ILInstruction_SByte(ILCODE.LDC_I4_S, (sbyte)v));
            else Put(new ILInstruction_Int32(ILCODE.LDC_I4, v));
        }

        /// <summary>
        /// A long that fits in 32 bits is loaded as an int and widened with conv.i8; for 5 that is
        /// two bytes instead of the nine of ldc.i8.
        /// </summary>
        void LdcI8(long v)
        {
            if (v >= int.MinValue && v <= int.MaxValue) { LdcI4((int)v); Op(ILCODE.CONV_I8); }
            else Put(new ILInstruction_Int64(ILCODE.LDC_I8, v));
        }

        /// <summary>
        /// Indexes 0 to 255 use the short form with a one-byte operand; larger ones use the long
        /// form with a two-byte operand.
        /// </summary>
        void ArgOp(ILCODE shortCode, ILCODE longCode, int i)
        {
            if (i < 256) Put(new ILInstruction_Byte(shortCode, (byte)i)); else Put(new ILInstruction_Int16(longCode, (short)i));
        }

        /// <summary>
        /// LDARG_0 + i relies on LDARG_0 to LDARG_3 being consecutive in ILCODE.
        /// </summary>
        void LdArg(int i) { if (i < 4) Op(ILCODE.LDARG_0 + i); else ArgOp(ILCODE.LDARG_S, ILCODE.LDARG, i); }

        /// <summary>
        /// Resolves a type symbol to a runtime Type in the context of the current class and method.
        /// A ref/out type is reduced to the type it refers to, so callers that need a by-ref Type
        /// call MakeByRefType themselves.
        /// </summary>
        Type T(TYPESYM t) => Compiler.Emitter.GetType(t is PARAMMODSYM ? ((PARAMMODSYM)t).ParamTypeSym : t, cls, method);

        /// <summary>
        /// Locals are declared on first use. The slot's own TypeSym, when set, wins over the
        /// variable's, a pinned slot is declared pinned, and under debug information the local gets
        /// its source name.
        /// </summary>
        LOCSLOTINFO Slot(LOCVARSYM l)
        {
            LOCSLOTINFO s = l.LocSlotInfo;
            if (!s.IsParameter && s.LocalBuilder == null)
            {
                s.LocalBuilder = il.DeclareLocal(T(s.TypeSym ?? l.TypeSym), s.IsPinned);
                if (doc != null) s.LocalBuilder.SetLocalSymInfo(l.Name);
            }
            return s;
        }

        /// <summary>
        /// A parameter is addressed by argument index and any other slot by its LocalBuilder; a
        /// reference parameter loads the address it holds, which callers dereference when they need
        /// the value.
        /// </summary>
        void LoadSlot(LOCSLOTINFO s) { if (s.IsParameter) LdArg(s.Index); else Op(ILCODE.LDLOC, s.LocalBuilder); }
        void StoreSlot(LOCSLOTINFO s) { if (s.IsParameter) ArgOp(ILCODE.STARG_S, ILCODE.STARG, s.Index); else Op(ILCODE.STLOC, s.LocalBuilder); }

        /// <summary>
        /// A reference parameter already holds an address, so that address is loaded instead of the
        /// address of the argument itself.
        /// </summary>
        void AddrSlot(LOCSLOTINFO s)
        {
            if (!s.IsParameter) Op(ILCODE.LDLOCA, s.LocalBuilder);
            else if (s.IsReferenceParameter) LdArg(s.Index);
            else ArgOp(ILCODE.LDARGA_S, ILCODE.LDARGA, s.Index);
        }

        /// <summary>
        /// Reuses a free temporary of the same kind and exactly the same Type. fresh forces a new
        /// local even when one is free, and pinned locals are never shared. The slot stays taken
        /// until FreeTemp, so nested users of one type get different locals.
        /// </summary>
        LOCSLOTINFO AllocTemp(Type t, TEMP_KIND kind = TEMP_KIND.SHORTLIVED, bool fresh = false, bool pinned = false)
        {
            LOCSLOTINFO s = fresh || pinned ? null : temps.Find(x => !x.IsTaken && x.TempKind == kind && x.LocalBuilder.LocalType == t);
            if (s == null) temps.Add(s = new LOCSLOTINFO { IsTemporary = true, TempKind = kind, LocalBuilder = il.DeclareLocal(t, pinned) });
            s.IsTaken = true;
            return s;
        }

        /// <summary>
        /// Freeing only marks the slot available; the local stays declared and keeps its value
        /// until it is reused.
        /// </summary>
        static void FreeTemp(LOCSLOTINFO s) { s.IsTaken = false; }

        /// <summary>
        /// Pops the top of the stack into a new or reused temporary and returns it; the caller
        /// frees it.
        /// </summary>
        LOCSLOTINFO Spill(Type t) { LOCSLOTINFO s = AllocTemp(t); StoreSlot(s); return s; }

        void GenStmts(EXPRSTMT s) { for (; s != null; s = s.NextStatement) GenStmt(s); }

        /// <summary>
        /// Emits one statement. Under debug information a sequence point precedes each statement
        /// with a source position, except blocks, whose inner statements get their own; positions
        /// become one-based line and column. Address copies made during the statement are released
        /// when it ends, so their locals can serve the next one.
        /// </summary>
        void GenStmt(EXPRSTMT s)
        {
            if (doc != null && s.TreeNode != null && s.Kind != EXPRKIND.BLOCK)
            {
                ERRLOC loc = new ERRLOC(infile, s.TreeNode, true);
                if (loc.HasLocation) Put(new SEQUENCEPOINT(doc, loc.LineIndex + 1, loc.CharIndex + 1));
            }
            switch (s.Kind)
            {
                case EXPRKIND.BLOCK: GenStmts(((EXPRBLOCK)s).StatementsExpr); break;
                case EXPRKIND.STMTAS: GenExpr(((EXPRSTMTAS)s).Expr, false); break;
                case EXPRKIND.DECL:
                    EXPRDECL d = (EXPRDECL)s;
                    // A declaration without initializer produces no code, but under debug
                    // information the local is still declared so it has a named slot.
                    if (d.InitialExpr != null) GenExpr(d.InitialExpr, false); else if (doc != null) Slot(d.LocVarSym);
                    break;
                case EXPRKIND.RETURN: GenReturn((EXPRRETURN)s); break;
                // A label ends the current block with a fall-through into the label's block, so
                // jumps can target its start.
                case EXPRKIND.LABEL: StartBB(LabelBB((EXPRLABEL)s)); break;
                // An unconditional goto closes the block with BR; code after it starts in a fresh
                // block, which marking leaves unreachable unless some jump reaches it.
                case EXPRKIND.GOTO: StartBB(null, ILCODE.BR, LabelBB(((EXPRGOTO)s).LabelExpr)); break;
                case EXPRKIND.GOTOIF:
                    EXPRGOTOIF g = (EXPRGOTOIF)s;
                    GenCondBranch(g.ConditionExpr, LabelBB(g.LabelExpr), g.HasSense);
                    break;
                case EXPRKIND.SWITCH: GenSwitch((EXPRSWITCH)s); break;
                case EXPRKIND.TRY: GenTry((EXPRTRY)s); break;
                case EXPRKIND.THROW:
                    EXPR obj = ((EXPRTHROW)s).ObjectExpr;
                    // A null object means rethrow of the exception being handled.
                    if (obj == null) Op(ILCODE.RETHROW); else { GenExpr(obj); Op(ILCODE.THROW); }
                    // The throw ends the block with stop, so no exit instruction follows it.
                    StartBB(null, ILCODE.stop);
                    break;
                // The nop exists only when debug information is produced.
                case EXPRKIND.DEBUGNOOP: if (doc != null) Op(ILCODE.NOP); break;
                case EXPRKIND.NOOP: case EXPRKIND.DELIM: break;
                default: throw new LogicError("ILGENREC: unexpected statement " + s.Kind);
            }
            foreach (LOCSLOTINFO t in stmtTemps) FreeTemp(t);
            stmtTemps.Clear();
        }

        /// <summary>
        /// A return outside any try or handler returns directly. Inside one, IL does not allow ret,
        /// so the value goes to retTemp and the block jumps to returnBB; that BR crosses regions
        /// and is emitted as a leave.
        /// </summary>
        void GenReturn(EXPRRETURN r)
        {
            if (r.ObjectExpr != null) GenExpr(r.ObjectExpr);
            if (curRegion == null) { StartBB(null, ILCODE.RET); return; }
            // Inside a try or handler: leave to a return block at the end.
            if (r.ObjectExpr != null)
            {
                // The temporary is fresh, of kind RETURN, and is not freed here, so no other use
                // takes over the local between the leave and returnBB.
                if (retTemp == null) retTemp = AllocTemp(T(method.ReturnTypeSym), TEMP_KIND.RETURN, true);
                StoreSlot(retTemp);
            }
            // returnBB is created on first need; Compile places it after the body.
            StartBB(null, ILCODE.BR, returnBB ?? (returnBB = NewBB()));
        }

        /// <summary>
        /// Builds a try statement from blocks: tryBB starts the protected code, and after follows
        /// the whole statement. Clauses are chained from the first HANDLERINFO, and all share the
        /// same try begin and end block. The first clause is added to tries after any inner try
        /// statements, because those finish first.
        /// </summary>
        void GenTry(EXPRTRY t)
        {
            // The enclosing region is restored at the end, so code after the try rejoins it.
            object outer = curRegion;
            BBLOCK tryBB = NewBB(), after = NewBB();
            // A fresh object per try or clause: regions are compared by identity, so any jump
            // between try, handlers and outside sees different regions and becomes a leave.
            curRegion = new object();
            StartBB(tryBB);
            GenStmt(t.TryBlockExpr);
            // Falling out of the try body leaves to after instead of running into a handler.
            StartBB(null, ILCODE.LEAVE, after);
            HANDLERINFO first = null, last = null;
            // Catch clauses come as a chain of HANDLERs linked by NextStatement; anything else is
            // one finally or fault block, and the loop ends after it.
            for (EXPRSTMT h = t.HandlersExpr; h != null; h = h.Kind == EXPRKIND.HANDLER ? h.NextStatement : null)
            {
                HANDLERINFO hi = new HANDLERINFO { TryBeginBBlock = tryBB, HandlerBeginBBlock = NewBB(), HandlerEndBBlock = after };
                if (last == null) first = hi; else last.Next = hi;
                last = hi;
                curRegion = new object();
                StartBB(hi.HandlerBeginBBlock);
                if (h.Kind == EXPRKIND.HANDLER)
                {
                    EXPRHANDLER c = (EXPRHANDLER)h;
                    hi.TypeSym = c.TypeSym;
                    // On entry to a catch the exception object is on the stack; it is stored into
                    // the catch variable or, when there is none, popped.
                    if (c.ParameterSym != null) StoreSlot(Slot(c.ParameterSym)); else Op(ILCODE.POP);
                    GenStmt(c.HandlerBlock);
                    StartBB(null, ILCODE.LEAVE, after);
                }
                else
                {
                    // ISFAULT marks the clause with faultTypeSym; without it the clause keeps no
                    // TypeSym.
                    if ((t.Flags & EXPRFLAG.ISFAULT) != 0) hi.TypeSym = HANDLERINFO.faultTypeSym;
                    GenStmt(h);
                    // A finally or fault body ends with endfinally instead of a leave.
                    StartBB(null, ILCODE.ENDFINALLY);
                }
            }
            tries.Add(first);
            curRegion = outer;
            StartBB(after);
        }

        /// <summary>
        /// Two strategies. A switch on a reference type tests null and then calls op_Equality for
        /// each case in turn. Integral switches sort the keys into dense buckets. Every failed test
        /// ends in a jump to the default label, or to the break block when there is no default. The
        /// case bodies then follow in order, each starting at its label's block.
        /// </summary>
        void GenSwitch(EXPRSWITCH s)
        {
            EXPR arg = s.ArgumentExpr;
            FUNDTYPE ft = arg.TypeSym.FundamentalType();
            // brk is the break label's block or a new block placed after the bodies; def falls
            // back to it when there is no default label.
            BBLOCK brk = s.BreakLabelExpr != null ? LabelBB(s.BreakLabelExpr) : NewBB(), def = brk;
            BBLOCK nul = s.NullLabelExpr != null ? LabelBB(s.NullLabelExpr) : null;
            List<EXPRSWITCHLABEL> cases = new List<EXPRSWITCHLABEL>();
            foreach (EXPRSWITCHLABEL l in s.LabelArray)
                if (l.KeyExpr == null) def = LabelBB(l);
                else if (l.KeyExpr.IsNull()) nul = LabelBB(l);
                else cases.Add(l);
            // A switch on a plain local reads that local's slot for each test; anything else,
            // including a by-ref parameter that would need dereferencing, is evaluated once into a
            // temporary.
            LOCSLOTINFO v = arg.Kind == EXPRKIND.LOCAL ? Slot(((EXPRLOCAL)arg).LocVarSym) : null;
            if (v == null || v.IsReferenceParameter) { GenExpr(arg); v = Spill(T(arg.TypeSym)); }
            if (ft == FUNDTYPE.REF)
            {
                // A null value jumps straight to the null label before any op_Equality call.
                if (nul != null) { LoadSlot(v); StartBB(null, ILCODE.BRFALSE, nul, ILCODE.BRTRUE); }
                Type st = T(arg.TypeSym);
                // op_Equality taking two values of the switch type, found by reflection on the
                // emitted Type.
                MethodInfo eq = st.GetMethod("op_Equality", new Type[] { st, st });
                foreach (EXPRSWITCHLABEL l in cases)
                {
                    LoadSlot(v);
                    // Each key is loaded as a string literal and compared by value. A match jumps
                    // to the case's block; otherwise control falls through to the next test.
                    Put(new ILInstruction_String(ILCODE.LDSTR, ((EXPRCONSTANT)l.KeyExpr).GetStringValue()));
                    Op(ILCODE.CALL, eq);
                    StartBB(null, ILCODE.BRTRUE, LabelBB(l), ILCODE.BRFALSE);
                }
            }
            else
            {
                // Ordered keys (ulong biased into long order) grouped in buckets at least half full; a bucket of
                // three or more is a jump table (types up to 32 bits), the others compare one by one.
                bool wide = Bytes(ft) == 8;
                // XOR with long.MinValue flips the sign bit, so ulong keys compare in unsigned
                // order as longs: 0 becomes long.MinValue and ulong.MaxValue becomes
                // long.MaxValue.
                long bias = ft == FUNDTYPE.U8 ? long.MinValue : 0;
                Func<EXPRSWITCHLABEL, long> key = l => ((EXPRCONSTANT)l.KeyExpr).ConstVal.GetLong();
                cases.Sort((a, b) => (key(a) ^ bias).CompareTo(key(b) ^ bias));
                List<SWITCHBUCKET> buckets = new List<SWITCHBUCKET>();
                // Greedy merge: each key starts a bucket, and the last two buckets merge while
                // together they fill at least half their key range, repeating backwards. For keys
                // 1, 2, 3, 10: 1 and 2 merge (2 keys over 2 values), and 3 joins (3 over 3).
                // Adding 10 would give 4 keys over 10 values, and 8 < 10, so 10 stays alone: a
                // jump table for 1 to 3 and one compare for 10.
                for (int i = 0; i < cases.Count; i++)
                {
                    buckets.Add(new SWITCHBUCKET { FirstIndex = i, MemberCount = 1 });
                    while (buckets.Count > 1)
                    {
                        SWITCHBUCKET a = buckets[buckets.Count - 2], b = buckets[buckets.Count - 1];
                        // The range is computed in double, since the difference of two biased
                        // longs can overflow a long.
                        double range = (double)(key(cases[i]) ^ bias) - (key(cases[a.FirstIndex]) ^ bias) + 1;
                        if ((a.MemberCount + b.MemberCount) * 2 < range) break;
                        a.MemberCount += b.MemberCount;
                        buckets.RemoveAt(buckets.Count - 1);
                    }
                }
                foreach (SWITCHBUCKET b in buckets)
                {
                    // A bucket of three or more becomes a table, but not for 8-byte keys, since
                    // the switch opcode takes a 32-bit index. Subtracting the lowest key makes the
                    // index start at 0. Values in the gaps go to the default. An index outside the
                    // table falls through to the next bucket's tests.
                    if (b.MemberCount >= 3 && !wide)
                    {
                        // Casting to int loses nothing here, because 8-byte keys never reach this
                        // branch.
                        int lo = (int)key(cases[b.FirstIndex]), hi = (int)key(cases[b.FirstIndex + b.MemberCount - 1]);
                        LoadSlot(v);
                        if (lo != 0) { LdcI4(lo); Op(ILCODE.SUB); }
                        curBB.SwitchDest = new SWITCHDEST();
                        // k walks every value from lo to hi, and i walks the sorted cases, taking
                        // a case's block when its key equals k. Keys 1, 2, 4 give case 1, case 2,
                        // default, case 4. The test k - 1 != hi still ends when hi is
                        // int.MaxValue, where k++ wraps round.
                        for (int k = lo, i = b.FirstIndex; k - 1 != hi; k++)
                            curBB.SwitchDest.BBlockList.Add(new SWITCHDESTGOTO { DestBBlock = (int)key(cases[i]) == k ? LabelBB(cases[i++]) : def });
                        StartBB(null, ILCODE.SWITCH);
                    }
                    else for (int i = b.FirstIndex; i < b.FirstIndex + b.MemberCount; i++)
                    {
                        // Sparse buckets, and all 8-byte keys, compare key by key with beq.
                        LoadSlot(v);
                        if (wide) LdcI8(key(cases[i])); else LdcI4((int)key(cases[i]));
                        StartBB(null, ILCODE.BEQ, LabelBB(cases[i]), ILCODE.BNE_UN);
                    }
                }
            }
            // The temporary holding the switch value is released once all tests are emitted; the
            // bodies do not read it.
            if (v.IsTemporary) FreeTemp(v);
            // Only a value that matched no test reaches this jump.
            StartBB(null, ILCODE.BR, def);
            for (EXPRSTMT b = s.BodiesExpr; b != null; b = b.NextStatement)
            {
                StartBB(LabelBB((EXPRLABEL)b));
                GenStmts(((EXPRSWITCHLABEL)b).StatementsExpr);
            }
            // Without a break label, the new break block starts here, giving code after the switch
            // a block of its own.
            if (s.BreakLabelExpr == null) StartBB(brk);
        }

        /// <summary>
        /// The tables are indexed by kind - EQ, so EQ, NE, LT, LE, GT, GE must stay consecutive and
        /// in that order in EXPRKIND. The brNot tables give the negated test.
        /// </summary>
        static readonly ILCODE[] brSigned = { ILCODE.BEQ, ILCODE.BNE_UN, ILCODE.BLT, ILCODE.BLE, ILCODE.BGT, ILCODE.BGE };
        static readonly ILCODE[] brUnsigned = { ILCODE.BEQ, ILCODE.BNE_UN, ILCODE.BLT_UN, ILCODE.BLE_UN, ILCODE.BGT_UN, ILCODE.BGE_UN };
        static readonly ILCODE[] brNotSigned = { ILCODE.BNE_UN, ILCODE.BEQ, ILCODE.BGE, ILCODE.BGT, ILCODE.BLE, ILCODE.BLT };
        static readonly ILCODE[] brNotUnordered = { ILCODE.BNE_UN, ILCODE.BEQ, ILCODE.BGE_UN, ILCODE.BGT_UN, ILCODE.BLE_UN, ILCODE.BLT_UN };

        /// <summary>
        /// With sense true the branch jumps when the comparison holds; with false it jumps when it
        /// does not. For floats the negated form uses the unordered opcodes, so !(a &lt; b) becomes
        /// BGE_UN, which also jumps when either side is NaN.
        /// </summary>
        static ILCODE BranchCode(EXPRKIND k, FUNDTYPE ft, bool sense)
        {
            bool fl = IsFloat(ft), un = IsUnsigned(ft) || ft == FUNDTYPE.REF;
            return (sense ? (un ? brUnsigned : brSigned) : (un || fl ? brNotUnordered : brNotSigned))[k - EXPRKIND.EQ];
        }

        /// <summary>
        /// Emits a jump to dest taken when e evaluates to sense and falls through otherwise.
        /// Constant conditions give a jump or nothing, ! flips the sense, &amp;&amp; and ||
        /// short-circuit through branches, and comparisons use compare-and-branch opcodes. Anything
        /// else is evaluated to a value and tested with brtrue or brfalse.
        /// </summary>
        void GenCondBranch(EXPR e, BBLOCK dest, bool sense)
        {
            EXPRBINOP b = e as EXPRBINOP;
            switch (e.Kind)
            {
                case EXPRKIND.CONSTANT:
                    if (((EXPRCONSTANT)e).ConstVal.GetBool() == sense) StartBB(null, ILCODE.BR, dest);
                    return;
                case EXPRKIND.LOGNOT: GenCondBranch(b.Operand1, dest, !sense); return;
                case EXPRKIND.LOGAND:
                case EXPRKIND.LOGOR:
                    // When the operator's own result decides the jump (|| jumping on true, && on
                    // false), each operand jumps to dest on its own. Otherwise the first operand
                    // skips the second when it already decides the opposite: for a && b with sense
                    // true, !a jumps to skip, and b then jumps to dest.
                    if (sense == (e.Kind == EXPRKIND.LOGOR)) { GenCondBranch(b.Operand1, dest, sense); GenCondBranch(b.Operand2, dest, sense); return; }
                    BBLOCK skip = NewBB();
                    GenCondBranch(b.Operand1, skip, !sense);
                    GenCondBranch(b.Operand2, dest, sense);
                    StartBB(skip);
                    return;
                case EXPRKIND.SEQUENCE: GenExpr(b.Operand1, false); GenCondBranch(b.Operand2, dest, sense); return;
                case EXPRKIND.EQ: case EXPRKIND.NE: case EXPRKIND.LT: case EXPRKIND.LE: case EXPRKIND.GT: case EXPRKIND.GE:
                    FUNDTYPE ft = b.Operand1.TypeSym.FundamentalType();
                    GenExpr(b.Operand1);
                    // An equality test against zero or null (not for floats) skips the second
                    // operand and uses the brtrue or brfalse at the end.
                    if (e.Kind <= EXPRKIND.NE && !IsFloat(ft) && b.Operand2.IsZero(true)) break;   // compare with 0 or null
                    GenExpr(b.Operand2);
                    StartBB(null, BranchCode(e.Kind, ft, sense), dest, BranchCode(e.Kind, ft, !sense));
                    return;
                case EXPRKIND.IS: GenIsInst(b); break;
                default: GenExpr(e); break;
            }
            // Testing x == 0 for truth is brfalse, so EQ flips the sense: x == null with sense
            // true gives BRFALSE, and x != null gives BRTRUE. For IS, isinst leaves null on
            // failure, so the plain non-zero test applies.
            if (e.Kind == EXPRKIND.EQ) sense = !sense;
            StartBB(null, sense ? ILCODE.BRTRUE : ILCODE.BRFALSE, dest, sense ? ILCODE.BRFALSE : ILCODE.BRTRUE);
        }

        /// <summary>
        /// Turns a condition into 0 or 1 on the stack: it jumps to f when false; otherwise it
        /// pushes 1 and jumps over the 0.
        /// </summary>
        void GenBoolValue(EXPR e)
        {
            BBLOCK f = NewBB(), end = NewBB();
            GenCondBranch(e, f, false);
            LdcI4(1);
            StartBB(f, ILCODE.BR, end);
            LdcI4(0);
            StartBB(end);
        }

        static FUNDTYPE FT(EXPR e) => e.TypeSym.FundamentalType();
        static bool IsFloat(FUNDTYPE f) => f == FUNDTYPE.R4 || f == FUNDTYPE.R8;
        static bool IsUnsigned(FUNDTYPE f) => f == FUNDTYPE.U1 || f == FUNDTYPE.U2 || f == FUNDTYPE.U4 || f == FUNDTYPE.U8 || f == FUNDTYPE.PTR;
        /// <summary>
        /// Relies on the FUNDTYPE values from I1 to R8 being contiguous.
        /// </summary>
        static bool IsNumeric(FUNDTYPE f) => f >= FUNDTYPE.I1 && f <= FUNDTYPE.R8 || f == FUNDTYPE.PTR;
        /// <summary>
        /// Byte sizes indexed by FUNDTYPE in the same order as the ldind and ldelem tables; Bytes
        /// gives 0 past PTR, and callers mostly test for 8 or compare sizes.
        /// </summary>
        static readonly int[] bytes = { 0, 1, 2, 4, 1, 2, 4, 8, 8, 4, 8, 0, 0, 8 };
        static int Bytes(FUNDTYPE f) => f <= FUNDTYPE.PTR ? bytes[(int)f] : 0;
        /// <summary>
        /// Value types and type parameters are used as receivers through an address.
        /// </summary>
        static bool ByAddr(TYPESYM t) => t.IsValueType() || t.IsTYVARSYM;

        /// <summary>
        /// Flattens a right-nested LIST chain: each LIST yields its Operand1 and continues with
        /// Operand2, and the first non-LIST node is the last item; a null list yields nothing.
        /// </summary>
        internal static IEnumerable<EXPR> Items(EXPR list)
        {
            for (EXPR e = list; e != null; e = e.Kind == EXPRKIND.LIST ? ((EXPRBINOP)e).Operand2 : null)
                yield return e.Kind == EXPRKIND.LIST ? ((EXPRBINOP)e).Operand1 : e;
        }

        /// <summary>
        /// Emits e and pops its value when the caller discards it, unless Gen already honoured used
        /// itself.
        /// </summary>
        void GenExpr(EXPR e, bool used = true) { if (Gen(e, used) && !used) Op(ILCODE.POP); }

        // True when it left a value that is popped if unused (false: used was taken care of).
        bool Gen(EXPR e, bool used)
        {
            // A ref or out argument pushes the address of its variable instead of its value; a
            // CALL of such a type is generated normally.
            if (e.TypeSym is PARAMMODSYM && e.Kind != EXPRKIND.CALL) { GenAddr(e); return true; }
            switch (e.Kind)
            {
                // Unused constants and locals emit nothing, since reading them has no effect.
                case EXPRKIND.CONSTANT: if (used) LdConst((EXPRCONSTANT)e); return false;
                case EXPRKIND.LOCAL:
                    if (!used) return false;
                    LOCSLOTINFO s = Slot(((EXPRLOCAL)e).LocVarSym);
                    LoadSlot(s);
                    // A reference parameter holds an address, so the value is read through it.
                    if (s.IsReferenceParameter) LdInd(e.TypeSym);
                    else if (s.TypeSym is PINNEDSYM) Op(ILCODE.CONV_I);    // a pinned T&
                    return false;
                case EXPRKIND.FIELD:
                    EXPRFIELD f = (EXPRFIELD)e;
                    if (!f.FieldWithType.FieldSym.IsStatic)
                    {
                        // A value-type object that has an address yields its field through that
                        // address without a copy; otherwise the object value itself is pushed.
                        if (ByAddr(f.ObjectExpr.TypeSym) && IsAddressable(f.ObjectExpr)) GenAddr(f.ObjectExpr); else GenExpr(f.ObjectExpr);
                    }
                    FieldOp(f, ILCODE.LDFLD);
                    return true;
                case EXPRKIND.PROP:
                    EXPRPROP p = (EXPRPROP)e;
                    GenCall((METHSYM)p.GetMethodWithType.Sym, p.GetMethodWithType.AggTypeSym, null, p.ObjectExpr, p.ArgumentsExpr, p.Flags);
                    return true;
                case EXPRKIND.CALL:
                    EXPRCALL c = (EXPRCALL)e;
                    MethWithInst mwi = c.MethodWithInst;
                    if ((c.Flags & EXPRFLAG.NEWOBJCALL) == 0)
                        return GenCall(mwi.MethSym, mwi.AggTypeSym, mwi.TypeArguments, c.ObjectExpr, c.ArgumentsExpr, c.Flags);
                    // The arguments are pushed, and newobj allocates and runs the constructor,
                    // leaving the new object.
                    foreach (EXPR a in Items(c.ArgumentsExpr)) GenExpr(a);
                    Op(ILCODE.NEWOBJ, Compiler.Emitter.GetConstructorInfo(mwi.MethSym, mwi.AggTypeSym, cls, method));
                    return true;
                case EXPRKIND.FUNCPTR:
                    EXPRFUNCPTR fp = (EXPRFUNCPTR)e;
                    METHSYM m = fp.MethWithInst.MethSym;
                    // ldvirtftn consumes the object, so the object is duplicated first and a copy
                    // stays under the pointer; base calls bind non-virtually with ldftn.
                    bool virt = fp.ObjectExpr != null && (m.IsVirtual || m.IsAbstract || m.IsMetadataVirtual) && (fp.Flags & EXPRFLAG.BASECALL) == 0;
                    if (virt) Op(ILCODE.DUP);
                    Op(virt ? ILCODE.LDVIRTFTN : ILCODE.LDFTN, MethodOf(m, fp.MethWithInst.AggTypeSym, fp.MethWithInst.TypeArguments));
                    return true;
                // A compound assignment handles used itself and leaves a result only when it is
                // needed.
                case EXPRKIND.MULTI: GenMulti((EXPRMULTI)e, used); return false;
                case EXPRKIND.MULTIGET:
                    EXPRMULTI mu = ((EXPRMULTIGET)e).MultiExpr;
                    // Reads the current value through the copy of the prefix that the enclosing
                    // MULTI left on the stack; for a postfix whose value is used, the old value is
                    // saved right away.
                    GenLoadAfterPrefix(mu.LeftExpr, mu.MultiOpInfo);
                    if (mu.MultiOpInfo.NeedOld) SaveValue(mu.LeftExpr, mu.MultiOpInfo);
                    return true;
                case EXPRKIND.STTMP:
                    EXPRSTTMP st = (EXPRSTTMP)e;
                    GenExpr(st.SourceExpr);
                    // The value stays on the stack as the result only if used; a copy goes to a
                    // new temporary that LDTMP reads later and FREETMP releases.
                    if (used) Op(ILCODE.DUP);
                    StoreSlot(st.LocSlotInfo = AllocTemp(T(st.SourceExpr.TypeSym)));
                    return false;
                case EXPRKIND.LDTMP: LoadSlot(((EXPRLDTMP)e).TmpExpr.LocSlotInfo); return true;
                case EXPRKIND.FREETMP: FreeTemp(((EXPRFREETMP)e).TmpExpr.LocSlotInfo); return false;
                case EXPRKIND.WRAP:
                    EXPRWRAP w = (EXPRWRAP)e;
                    // The first evaluation of a WRAP without a slot computes the expression, keeps
                    // it on the stack and saves a copy; later evaluations reload the slot.
                    if (w.LocSlotInfo == null) { GenExpr(w.Expr); Op(ILCODE.DUP); StoreWrap(w); return true; }
                    LoadSlot(w.LocSlotInfo);
                    if (!w.DoNotFree) FreeTemp(w.LocSlotInfo);
                    return true;
                case EXPRKIND.CONCAT: GenConcat((EXPRCONCAT)e); return true;
                case EXPRKIND.ARRINIT: GenArrInit((EXPRARRINIT)e); return true;
                case EXPRKIND.CAST: GenCast((EXPRCAST)e); return true;
                case EXPRKIND.TYPEOF:
                    EXPRTYPEOF to = (EXPRTYPEOF)e;
                    // An open type loads the token of the generic definition itself.
                    // GetTypeFromHandle, looked up on the result type when no method symbol is
                    // given, turns the handle into a Type.
                    Op(ILCODE.LDTOKEN, (e.Flags & EXPRFLAG.OPENTYPE) != 0 ? to.SourceTypeSym.GetAggregate().Type : T(to.SourceTypeSym));
                    Op(ILCODE.CALL, to.MethodSym?.MethodInfo ?? T(e.TypeSym).GetMethod("GetTypeFromHandle"));
                    return true;
                case EXPRKIND.SIZEOF: Op(ILCODE.SIZEOF, T(((EXPRSIZEOF)e).SourceTypeSym)); return true;
                case EXPRKIND.ZEROINIT: GenZeroInit((EXPRZEROINIT)e, used); return false;
                case EXPRKIND.USERLOGOP:
                    EXPRUSERLOGOP u = (EXPRUSERLOGOP)e;
                    // x stays on the stack while CallTF tests it. If CallTF is true, the jump
                    // keeps x as the result. Otherwise x is popped and CallOp produces the result.
                    // Either way one value reaches end.
                    BBLOCK end = NewBB();
                    GenExpr(u.OpX);
                    GenCondBranch(u.CallTF, end, true);
                    Op(ILCODE.POP);
                    GenExpr(u.CallOp);
                    StartBB(end);
                    return true;
                case EXPRKIND.DBLQMARK:
                    EXPRDBLQMARK q = (EXPRDBLQMARK)e;
                    // A true TestExpr selects ConvertExpr, a false one ElseExpr; both arms leave
                    // one value at done.
                    BBLOCK conv = NewBB(), done = NewBB();
                    GenCondBranch(q.TestExpr, conv, true);
                    GenExpr(q.ElseExpr);
                    StartBB(conv, ILCODE.BR, done);
                    GenExpr(q.ConvertExpr);
                    StartBB(done);
                    return true;
                // Type and namespace references produce no code.
                case EXPRKIND.CLASS: case EXPRKIND.NSPACE: case EXPRKIND.NOOP: return false;
                case EXPRKIND.LAMBDAEXPR: GenLambda(((EXPRANONMETH)e).AnonymousMethodInfo); return true;
                default: return GenBinop((EXPRBINOP)e, used);
            }
        }

        /// <summary>
        /// ft comes from the first operand and selects the signed, unsigned or float forms;
        /// overflow checking applies only to non-float operands.
        /// </summary>
        bool GenBinop(EXPRBINOP e, bool used)
        {
            EXPR a = e.Operand1, b = e.Operand2;
            FUNDTYPE ft = a?.TypeSym?.FundamentalType() ?? FUNDTYPE.NONE;
            bool chk = (e.Flags & EXPRFLAG.CHECKOVERFLOW) != 0 && !IsFloat(ft), un = IsUnsigned(ft);
            switch (e.Kind)
            {
                case EXPRKIND.ASSG: GenAssign(e, used); return false;
                case EXPRKIND.ADD: case EXPRKIND.SUB: case EXPRKIND.MUL:
                    GenExpr(a); GenExpr(b);
                    // Index into the opcode triples; ADD, SUB and MUL must stay consecutive in
                    // EXPRKIND.
                    int i = e.Kind - EXPRKIND.ADD;
                    Op(chk ? (un ? new[] { ILCODE.ADD_OVF_UN, ILCODE.SUB_OVF_UN, ILCODE.MUL_OVF_UN } : new[] { ILCODE.ADD_OVF, ILCODE.SUB_OVF, ILCODE.MUL_OVF })[i]
                        : new[] { ILCODE.ADD, ILCODE.SUB, ILCODE.MUL }[i]);
                    return true;
                case EXPRKIND.DIV: GenExpr(a); GenExpr(b); Op(un && ft != FUNDTYPE.PTR ? ILCODE.DIV_UN : ILCODE.DIV); return true;
                case EXPRKIND.MOD: GenExpr(a); GenExpr(b); Op(un ? ILCODE.REM_UN : ILCODE.REM); return true;
                case EXPRKIND.BITAND: GenExpr(a); GenExpr(b); Op(ILCODE.AND); return true;
                case EXPRKIND.BITOR: GenExpr(a); GenExpr(b); Op(ILCODE.OR); return true;
                case EXPRKIND.BITXOR: GenExpr(a); GenExpr(b); Op(ILCODE.XOR); return true;
                case EXPRKIND.LSHIFT:
                case EXPRKIND.RSHIFT:
                    GenExpr(a);
                    // The shift count is masked to the width of the type. A constant count is
                    // masked now, so 33 on an int shifts by 1; a computed count is ANDed with 31
                    // or 63.
                    int mask = Bytes(ft) == 8 ? 63 : 31;
                    if (b.Kind == EXPRKIND.CONSTANT) LdcI4(((EXPRCONSTANT)b).ConstVal.GetInt() & mask);
                    else { GenExpr(b); LdcI4(mask); Op(ILCODE.AND); }
                    Op(e.Kind == EXPRKIND.LSHIFT ? ILCODE.SHL : un ? ILCODE.SHR_UN : ILCODE.SHR);
                    return true;
                case EXPRKIND.NEG:
                    // Checked negation is 0 - x with sub.ovf, so negating int.MinValue throws. The
                    // zero is a long for 8-byte operands so both operands have the same width.
                    if (chk) { if (Bytes(ft) == 8) LdcI8(0); else LdcI4(0); GenExpr(a); Op(ILCODE.SUB_OVF); }
                    else { GenExpr(a); Op(ILCODE.NEG); }
                    return true;
                case EXPRKIND.UPLUS: GenExpr(a); return true;
                case EXPRKIND.BITNOT: GenExpr(a); Op(ILCODE.NOT); return true;
                // !x is computed as x == 0.
                case EXPRKIND.LOGNOT: GenExpr(a); LdcI4(0); Op(ILCODE.CEQ); return true;
                case EXPRKIND.EQ: case EXPRKIND.NE: case EXPRKIND.LT: case EXPRKIND.LE: case EXPRKIND.GT: case EXPRKIND.GE:
                    GenExpr(a); GenExpr(b);
                    // Float LE and GE use the unordered compares before negating. a <= b is
                    // computed as !(a > b) with cgt.un, which gives 1 when either side is NaN, so
                    // the result is false. LT and GT use the ordered compares, which already give
                    // 0 for NaN.
                    bool unord = un || IsFloat(ft) && (e.Kind == EXPRKIND.LE || e.Kind == EXPRKIND.GE);
                    switch (e.Kind)
                    {
                        case EXPRKIND.EQ: case EXPRKIND.NE: Op(ILCODE.CEQ); break;
                        case EXPRKIND.LT: case EXPRKIND.GE: Op(unord ? ILCODE.CLT_UN : ILCODE.CLT); break;
                        default: Op(unord ? ILCODE.CGT_UN : ILCODE.CGT); break;
                    }
                    // NE, LE and GE are the negations of ceq, cgt and clt, formed by comparing the
                    // result with 0.
                    if (e.Kind == EXPRKIND.NE || e.Kind == EXPRKIND.LE || e.Kind == EXPRKIND.GE) { LdcI4(0); Op(ILCODE.CEQ); }
                    return true;
                case EXPRKIND.LOGAND: case EXPRKIND.LOGOR: GenBoolValue(e); return true;
                // SEQUENCE keeps the second operand's value and SEQREV the first's; each passes
                // used down, so nothing is left to pop.
                case EXPRKIND.SEQUENCE: GenExpr(a, false); GenExpr(b, used); return false;
                case EXPRKIND.SEQREV: GenExpr(a, used); GenExpr(b, false); return false;
                // Stores a's value into the wrap's slot and keeps a copy as the result only when
                // it is used.
                case EXPRKIND.SAVE:
                    GenExpr(a);
                    if (used) Op(ILCODE.DUP);
                    StoreWrap((EXPRWRAP)b);
                    return false;
                case EXPRKIND.ARRINDEX:
                    ARRAYSYM at = (ARRAYSYM)a.TypeSym;
                    GenArrayPrefix(e);
                    // One-dimension arrays use the ldelem forms; multi-dimension arrays call the
                    // array type's Get method.
                    if (at.Rank == 1) ElemOp(at.ElementTypeSym, ldelem, ILCODE.LDELEM);
                    else Op(ILCODE.CALL, Compiler.Emitter.GetArrayMethod(at, "Get", cls, method));
                    return true;
                case EXPRKIND.INDIR: GenExpr(a); LdInd(e.TypeSym); return true;
                // conv.u turns the managed address into a native unsigned pointer value.
                case EXPRKIND.ADDR: GenAddr(a); Op(ILCODE.CONV_U); return true;
                // The byte count is converted to native unsigned int before localloc.
                case EXPRKIND.LOCALLOC: GenExpr(a); Op(ILCODE.CONV_U); Op(ILCODE.LOCALLOC); return true;
                // Operand2 is a BINOP holding the two alternatives. Both arms get the same used,
                // so both leave a value or neither does.
                case EXPRKIND.QMARK:
                    EXPRBINOP alt = (EXPRBINOP)b;
                    BBLOCK f = NewBB(), end = NewBB();
                    GenCondBranch(a, f, false);
                    GenExpr(alt.Operand1, used);
                    StartBB(f, ILCODE.BR, end);
                    GenExpr(alt.Operand2, used);
                    StartBB(end);
                    return false;
                // ldlen gives a native unsigned length, narrowed here to int.
                case EXPRKIND.ARRLEN: GenExpr(a); Op(ILCODE.LDLEN); Op(ILCODE.CONV_I4); return true;
                case EXPRKIND.IS:
                    // isinst leaves the object or null; cgt.un against null turns that into 1 or
                    // 0.
                    GenIsInst(e);
                    Op(ILCODE.LDNULL);
                    Op(ILCODE.CGT_UN);
                    return true;
                // A value-type operand is boxed before isinst. For a non-reference target, the
                // object or null is then unboxed with unbox.any.
                case EXPRKIND.AS:
                    GenExpr(a);
                    if (ft != FUNDTYPE.REF) Op(ILCODE.BOX, T(a.TypeSym));
                    Op(ILCODE.ISINST, T(e.TypeSym));
                    if (FT(e) != FUNDTYPE.REF) Op(ILCODE.UNBOX_ANY, T(e.TypeSym));
                    return true;
                case EXPRKIND.NEWARRAY:
                    ARRAYSYM nt = (ARRAYSYM)e.TypeSym;
                    // Each dimension size goes through GenIndex, so 64-bit sizes are converted
                    // with overflow checking.
                    foreach (EXPR d in Items(a)) GenIndex(d);
                    if (nt.Rank == 1) Op(ILCODE.NEWARR, T(nt.ElementTypeSym));
                    else Op(ILCODE.NEWOBJ, Compiler.Emitter.GetArrayMethod(nt, ".ctor", cls, method));
                    return true;
                default: throw new LogicError("ILGENREC: unexpected expression " + e.Kind);
            }
        }

        /// <summary>
        /// Pushes Operand1 as an object, boxing value types, and runs isinst against Operand2's
        /// type, leaving the object or null.
        /// </summary>
        void GenIsInst(EXPRBINOP e)
        {
            GenExpr(e.Operand1);
            if (FT(e.Operand1) != FUNDTYPE.REF) Op(ILCODE.BOX, T(e.Operand1.TypeSym));
            Op(ILCODE.ISINST, T(e.Operand2.TypeSym));
        }

        /// <summary>
        /// Loads a constant by its fundamental type. A pointer constant always loads zero as native
        /// unsigned int; a reference constant loads its string or null.
        /// </summary>
        void LdConst(EXPRCONSTANT c)
        {
            CONSTVAL v = c.ConstVal;
            FUNDTYPE ft = FT(c);
            switch (ft)
            {
                case FUNDTYPE.I8: case FUNDTYPE.U8: LdcI8(v.GetLong()); break;
                case FUNDTYPE.R4: Put(new ILInstruction_Single(ILCODE.LDC_R4, (float)v.GetDouble())); break;
                case FUNDTYPE.R8: Put(new ILInstruction_Double(ILCODE.LDC_R8, v.GetDouble())); break;
                case FUNDTYPE.REF: case FUNDTYPE.VAR:
                    string s = c.GetStringValue();
                    if (s == null) Op(ILCODE.LDNULL); else Put(new ILInstruction_String(ILCODE.LDSTR, s));
                    break;
                case FUNDTYPE.PTR: LdcI4(0); Op(ILCODE.CONV_U); break;
                case FUNDTYPE.STRUCT:
                    // decimal: new decimal(int), (long), or (lo, mid, hi, negative, scale)
                    int[] bits = decimal.GetBits(v.GetDecimal());
                    Type dt = T(c.TypeSym);
                    // decimal.GetBits holds the 96-bit magnitude in bits[0] to bits[2], and the
                    // sign (bit 31) and scale (bits 16 to 23) in bits[3].
                    int scale = (bits[3] >> 16) & 0xFF;
                    // A whole number below 2^31 uses new decimal(int): -5m has bits {5, 0, 0,
                    // sign} and loads -5. Zero fails bits[0] > 0 and takes the five-argument
                    // constructor.
                    if (scale == 0 && bits[2] == 0 && bits[1] == 0 && bits[0] > 0)
                    {
                        LdcI4(bits[3] < 0 ? -bits[0] : bits[0]);
                        Op(ILCODE.NEWOBJ, dt.GetConstructor(new[] { typeof(int) }));
                        break;
                    }
                    // Otherwise the five-argument constructor rebuilds the value from its parts:
                    // 1.5m has low word 15, middle and high 0, positive sign, scale 1.
                    LdcI4(bits[0]); LdcI4(bits[1]); LdcI4(bits[2]); LdcI4(bits[3] < 0 ? 1 : 0); LdcI4(scale);
                    Op(ILCODE.NEWOBJ, dt.GetConstructor(new[] { typeof(int), typeof(int), typeof(int), typeof(bool), typeof(byte) }));
                    break;
                default: LdcI4(v.GetInt()); break;
            }
        }

        /// <summary>
        /// Opcode tables indexed by FundamentalType; ILLEGAL entries fall back to the forms that
        /// take a type token. Unsigned stores share the signed opcodes, since a store only
        /// truncates, while loads keep their unsigned forms to zero-extend.
        /// </summary>
        static readonly ILCODE[] ldind = { ILCODE.ILLEGAL, ILCODE.LDIND_I1, ILCODE.LDIND_I2, ILCODE.LDIND_I4, ILCODE.LDIND_U1, ILCODE.LDIND_U2, ILCODE.LDIND_U4, ILCODE.LDIND_I8, ILCODE.LDIND_I8, ILCODE.LDIND_R4, ILCODE.LDIND_R8, ILCODE.LDIND_REF, ILCODE.ILLEGAL, ILCODE.LDIND_I, ILCODE.ILLEGAL };
        static readonly ILCODE[] stind = { ILCODE.ILLEGAL, ILCODE.STIND_I1, ILCODE.STIND_I2, ILCODE.STIND_I4, ILCODE.STIND_I1, ILCODE.STIND_I2, ILCODE.STIND_I4, ILCODE.STIND_I8, ILCODE.STIND_I8, ILCODE.STIND_R4, ILCODE.STIND_R8, ILCODE.STIND_REF, ILCODE.ILLEGAL, ILCODE.STIND_I, ILCODE.ILLEGAL };
        static readonly ILCODE[] ldelem = { ILCODE.ILLEGAL, ILCODE.LDELEM_I1, ILCODE.LDELEM_I2, ILCODE.LDELEM_I4, ILCODE.LDELEM_U1, ILCODE.LDELEM_U2, ILCODE.LDELEM_U4, ILCODE.LDELEM_I8, ILCODE.LDELEM_I8, ILCODE.LDELEM_R4, ILCODE.LDELEM_R8, ILCODE.LDELEM_REF, ILCODE.ILLEGAL, ILCODE.LDELEM_I, ILCODE.ILLEGAL };
        static readonly ILCODE[] stelem = { ILCODE.ILLEGAL, ILCODE.STELEM_I1, ILCODE.STELEM_I2, ILCODE.STELEM_I4, ILCODE.STELEM_I1, ILCODE.STELEM_I2, ILCODE.STELEM_I4, ILCODE.STELEM_I8, ILCODE.STELEM_I8, ILCODE.STELEM_R4, ILCODE.STELEM_R8, ILCODE.STELEM_REF, ILCODE.ILLEGAL, ILCODE.STELEM_I, ILCODE.ILLEGAL };

        void ElemOp(TYPESYM t, ILCODE[] table, ILCODE typed)
        {
            ILCODE c = table[(int)t.FundamentalType()];
            if (c == ILCODE.ILLEGAL) Op(typed, T(t)); else Op(c);
        }
        /// <summary>
        /// A ref or out type is reduced to the type it refers to before the opcode is chosen.
        /// </summary>
        void LdInd(TYPESYM t) => ElemOp(t is PARAMMODSYM ? ((PARAMMODSYM)t).ParamTypeSym : t, ldind, ILCODE.LDOBJ);
        void StInd(TYPESYM t) => ElemOp(t is PARAMMODSYM ? ((PARAMMODSYM)t).ParamTypeSym : t, stind, ILCODE.STOBJ);

        /// <summary>
        /// Pushes an array index or size in native-int form. 8-byte values are converted with
        /// overflow checking, so an out-of-range long throws instead of wrapping. A uint is
        /// zero-extended with conv.u, so values above int.MaxValue stay positive.
        /// </summary>
        void GenIndex(EXPR i)
        {
            GenExpr(i);
            FUNDTYPE ft = FT(i);
            if (Bytes(ft) == 8) Op(IsUnsigned(ft) ? ILCODE.CONV_OVF_I_UN : ILCODE.CONV_OVF_I);
            else if (ft == FUNDTYPE.U4) Op(ILCODE.CONV_U);
        }

        /// <summary>
        /// Pushes the array and then each index: the operands that ldelem, stelem, ldelema and the
        /// multi-dimension accessor methods take.
        /// </summary>
        void GenArrayPrefix(EXPRBINOP e)
        {
            GenExpr(e.Operand1);
            foreach (EXPR i in Items(e.Operand2)) GenIndex(i);
        }

        /// <summary>
        /// Volatile fields get the volatile. prefix before their load or store.
        /// </summary>
        void Volatile(EXPRFIELD f) { if (f.FieldWithType.FieldSym.IsVolatile) Op(ILCODE.VOLATILE); }

        // ld/st(s)fld(a) of the field (code: the instance form).
        void FieldOp(EXPRFIELD f, ILCODE code)
        {
            // Static forms sit at a fixed offset from the instance ones (LDSFLD, LDSFLDA, STSFLD
            // follow the order of LDFLD, LDFLDA, STFLD), so one offset converts any of the three.
            // Address loads get no volatile prefix.
            bool st = f.FieldWithType.FieldSym.IsStatic;
            if (code != ILCODE.LDFLDA) Volatile(f);
            Op(st ? code + (ILCODE.LDSFLD - ILCODE.LDFLD) : code, Compiler.Emitter.GetFieldInfo(f.FieldWithType.FieldSym, f.FieldWithType.AggTypeSym, cls, method));
        }

        MethodInfo MethodOf(METHSYM m, AGGTYPESYM ats, TypeArray args) => Compiler.Emitter.GetMethodInfo(m, ats, args, cls, method);

        // cons: the type of a constrained call.
        ILCODE CallCode(METHSYM m, EXPR obj, EXPRFLAG flags, out Type cons)
        {
            // Static methods and calls without a receiver use call. A value-type or type-parameter
            // receiver is passed by address: a method declared on the concrete struct or enum is
            // called directly, and anything else becomes a constrained callvirt naming the
            // receiver's type. Reference receivers use callvirt, except base calls and
            // constructors, which must not dispatch.
            cons = null;
            if (m.IsStatic || obj == null) return ILCODE.CALL;
            if (ByAddr(obj.TypeSym))
            {
                if (!obj.TypeSym.IsTYVARSYM && (m.ClassSym.IsStruct || m.ClassSym.IsEnum)) return ILCODE.CALL;
                cons = T(obj.TypeSym);
                return ILCODE.CALLVIRT;
            }
            return (flags & EXPRFLAG.BASECALL) != 0 || m.IsCtor ? ILCODE.CALL : ILCODE.CALLVIRT;
        }

        /// <summary>
        /// Pushes the receiver in the form CallCode expects: an address for value types and type
        /// parameters, the value otherwise.
        /// </summary>
        void GenReceiver(METHSYM m, EXPR obj)
        {
            if (m.IsStatic || obj == null) return;
            if (ByAddr(obj.TypeSym)) GenAddr(obj); else GenExpr(obj);
        }

        /// <summary>
        /// The constrained. prefix goes right before the call and names the receiver's type.
        /// </summary>
        void EmitCall(ILCODE code, Type cons, METHSYM m, AGGTYPESYM ats, TypeArray args)
        {
            if (cons != null) Op(ILCODE.CONSTRAINED, cons);
            if (m.IsCtor) Op(code, Compiler.Emitter.GetConstructorInfo(m, ats, cls, method)); else Op(code, MethodOf(m, ats, args));
        }

        // True when it leaves a value.
        bool GenCall(METHSYM m, AGGTYPESYM ats, TypeArray typeArgs, EXPR obj, EXPR args, EXPRFLAG flags)
        {
            Type cons;
            // The opcode is chosen first; then the receiver and the arguments are pushed left to
            // right, and the call follows. The result tells whether a value was left.
            ILCODE code = CallCode(m, obj, flags, out cons);
            GenReceiver(m, obj);
            foreach (EXPR a in Items(args)) GenExpr(a);
            EmitCall(code, cons, m, ats, typeArgs);
            return !m.IsCtor && m.ReturnTypeSym != null && !m.ReturnTypeSym.IsVOIDSYM;
        }

        /// <summary>
        /// Tells whether e has storage whose address can be taken directly. A readonly field
        /// qualifies only inside a constructor of its own class with the same staticness. An
        /// instance field of a value-type object needs an addressable object too.
        /// </summary>
        bool IsAddressable(EXPR e)
        {
            switch (e.Kind)
            {
                case EXPRKIND.LOCAL: case EXPRKIND.ARRINDEX: case EXPRKIND.INDIR: case EXPRKIND.LDTMP: return true;
                case EXPRKIND.WRAP: return ((EXPRWRAP)e).LocSlotInfo != null;
                case EXPRKIND.FIELD:
                    EXPRFIELD f = (EXPRFIELD)e;
                    MEMBVARSYM fs = f.FieldWithType.FieldSym;
                    if (fs.IsReadOnly && !(method.IsCtor && method.IsStatic == fs.IsStatic && method.ClassSym == fs.ClassSym)) return false;
                    return fs.IsStatic || !ByAddr(f.ObjectExpr.TypeSym) || IsAddressable(f.ObjectExpr);
                default: return false;
            }
        }

        // A value with no address is copied to a temporary first.
        void GenAddr(EXPR e)
        {
            if (!IsAddressable(e))
            {
                GenExpr(e);
                LOCSLOTINFO t = Spill(T(e.TypeSym));
                // The address may be used until the statement ends, so the copy is freed then, not
                // here.
                stmtTemps.Add(t);
                Op(ILCODE.LDLOCA, t.LocalBuilder);
                return;
            }
            switch (e.Kind)
            {
                case EXPRKIND.LOCAL: AddrSlot(Slot(((EXPRLOCAL)e).LocVarSym)); break;
                case EXPRKIND.FIELD:
                    EXPRFIELD f = (EXPRFIELD)e;
                    // A value-type object is reached by address, so the field address points into
                    // it rather than into a copy.
                    if (!f.FieldWithType.FieldSym.IsStatic) GenReceiverOf(f.ObjectExpr);
                    FieldOp(f, ILCODE.LDFLDA);
                    break;
                case EXPRKIND.ARRINDEX:
                    EXPRBINOP b = (EXPRBINOP)e;
                    ARRAYSYM at = (ARRAYSYM)b.Operand1.TypeSym;
                    GenArrayPrefix(b);
                    if (at.Rank == 1) Op(ILCODE.LDELEMA, T(at.ElementTypeSym));
                    else Op(ILCODE.CALL, Compiler.Emitter.GetArrayMethod(at, "Address", cls, method));
                    break;
                // The address of *p is p itself.
                case EXPRKIND.INDIR: GenExpr(((EXPRBINOP)e).Operand1); break;
                case EXPRKIND.LDTMP: Op(ILCODE.LDLOCA, ((EXPRLDTMP)e).TmpExpr.LocSlotInfo.LocalBuilder); break;
                case EXPRKIND.WRAP: Op(ILCODE.LDLOCA, ((EXPRWRAP)e).LocSlotInfo.LocalBuilder); break;
            }
        }

        void GenReceiverOf(EXPR obj) { if (ByAddr(obj.TypeSym)) GenAddr(obj); else GenExpr(obj); }

        /// <summary>
        /// Allocates the wrap's temporary with its kind (fresh when it needs an empty slot, pinned
        /// when asked) and stores the top of the stack in it.
        /// </summary>
        void StoreWrap(EXPRWRAP w)
        {
            w.LocSlotInfo = AllocTemp(T(w.TypeSym ?? w.Expr.TypeSym), w.TempKind, w.NeedEmptySlot, w.IsPinned);
            StoreSlot(w.LocSlotInfo);
        }

        // Pushes what a store into e takes before the value (multi: for a read and a write); the count of values.
        int GenLvalPrefix(EXPR e, MultiOpInfo multi)
        {
            // Locals need nothing, except reference parameters, whose address is pushed; instance
            // fields push their object; indirection pushes the pointer.
            switch (e.Kind)
            {
                case EXPRKIND.LOCAL:
                    LOCSLOTINFO s = Slot(((EXPRLOCAL)e).LocVarSym);
                    if (!s.IsReferenceParameter) return 0;
                    LoadSlot(s);
                    return 1;
                case EXPRKIND.FIELD:
                    EXPRFIELD f = (EXPRFIELD)e;
                    if (f.FieldWithType.FieldSym.IsStatic) return 0;
                    GenReceiverOf(f.ObjectExpr);
                    return 1;
                case EXPRKIND.ARRINDEX:
                    // For a compound operation the element address serves both the read (dup,
                    // ldind) and the write (stind), so the array and indexes are evaluated once.
                    if (multi != null) { GenAddr(e); return 1; }
                    GenArrayPrefix((EXPRBINOP)e);
                    return 2;
                case EXPRKIND.INDIR: GenExpr(((EXPRBINOP)e).Operand1); return 1;
                case EXPRKIND.PROP:
                    EXPRPROP p = (EXPRPROP)e;
                    METHSYM set = (METHSYM)p.SetMethodWithType.Sym;
                    GenReceiver(set, p.ObjectExpr);
                    // n counts the receiver, 0 or 1; for a plain store the arguments are added to
                    // it.
                    int n = set.IsStatic || p.ObjectExpr == null ? 0 : 1;
                    if (multi != null)
                    {
                        // The receiver and the arguments go to temporaries, to be pushed again for the getter.
                        multi.Temps = new List<LOCSLOTINFO>();
                        if (n > 0) multi.Temps.Add(AllocTemp(ByAddr(p.ObjectExpr.TypeSym) ? T(p.ObjectExpr.TypeSym).MakeByRefType() : T(p.ObjectExpr.TypeSym)));
                        foreach (EXPR a in Items(p.ArgumentsExpr)) { GenExpr(a); multi.Temps.Add(AllocTemp(T(a.TypeSym))); }
                        // Values are popped top down: the arguments in reverse order, the receiver
                        // last, which leaves the stack as before the prefix. Reloading in order
                        // then pushes the setter's operands.
                        for (int i = multi.Temps.Count - 1; i >= (n > 0 ? 1 : 0); i--) StoreSlot(multi.Temps[i]);
                        if (n > 0) StoreSlot(multi.Temps[0]);
                        foreach (LOCSLOTINFO t in multi.Temps) LoadSlot(t);
                        // The count for a property is always at least 1, so SaveValue always
                        // spills the result of a property store into a temporary.
                        return multi.Temps.Count + 1;
                    }
                    foreach (EXPR a in Items(p.ArgumentsExpr)) { GenExpr(a); n++; }
                    return n + 1;
                default: throw new LogicError("ILGENREC: not an lvalue " + e.Kind);
            }
        }

        /// <summary>
        /// Pushes the current value of an lvalue whose prefix is on the stack and leaves the prefix
        /// for the store: the load consumes a duplicate of the address or object. A property
        /// instead pushes its temporaries again and calls the getter.
        /// </summary>
        void GenLoadAfterPrefix(EXPR e, MultiOpInfo multi)
        {
            switch (e.Kind)
            {
                case EXPRKIND.LOCAL:
                    LOCSLOTINFO s = Slot(((EXPRLOCAL)e).LocVarSym);
                    if (s.IsReferenceParameter) { Op(ILCODE.DUP); LdInd(e.TypeSym); } else LoadSlot(s);
                    break;
                case EXPRKIND.FIELD:
                    if (!((EXPRFIELD)e).FieldWithType.FieldSym.IsStatic) Op(ILCODE.DUP);
                    FieldOp((EXPRFIELD)e, ILCODE.LDFLD);
                    break;
                case EXPRKIND.PROP:
                    EXPRPROP p = (EXPRPROP)e;
                    METHSYM get = (METHSYM)p.GetMethodWithType.Sym;
                    Type cons;
                    ILCODE code = CallCode(get, p.ObjectExpr, p.Flags, out cons);
                    // multi.Temps is set by GenLvalPrefix for properties under a MULTI, so this
                    // path needs that prefix to have run.
                    foreach (LOCSLOTINFO t in multi.Temps) LoadSlot(t);
                    EmitCall(code, cons, get, p.GetMethodWithType.AggTypeSym, null);
                    break;
                default: Op(ILCODE.DUP); LdInd(e.TypeSym); break;
            }
        }

        /// <summary>
        /// Consumes the prefix and the value. Under multi an array element was prefixed by its
        /// address, so it is stored with stind instead of stelem.
        /// </summary>
        void GenStore(EXPR e, bool multi)
        {
            switch (e.Kind)
            {
                case EXPRKIND.LOCAL:
                    LOCSLOTINFO s = Slot(((EXPRLOCAL)e).LocVarSym);
                    if (s.IsReferenceParameter) StInd(e.TypeSym); else StoreSlot(s);
                    break;
                case EXPRKIND.FIELD: FieldOp((EXPRFIELD)e, ILCODE.STFLD); break;
                case EXPRKIND.ARRINDEX:
                    ARRAYSYM at = (ARRAYSYM)((EXPRBINOP)e).Operand1.TypeSym;
                    if (multi) StInd(at.ElementTypeSym);
                    else if (at.Rank == 1) ElemOp(at.ElementTypeSym, stelem, ILCODE.STELEM);
                    else Op(ILCODE.CALL, Compiler.Emitter.GetArrayMethod(at, "Set", cls, method));
                    break;
                case EXPRKIND.PROP:
                    EXPRPROP p = (EXPRPROP)e;
                    METHSYM set = (METHSYM)p.SetMethodWithType.Sym;
                    Type cons;
                    ILCODE code = CallCode(set, p.ObjectExpr, p.Flags, out cons);
                    EmitCall(code, cons, set, p.SetMethodWithType.AggTypeSym, null);
                    break;
                // Indirection: pointer, then value, then stind or stobj.
                default: StInd(e.TypeSym); break;
            }
        }

        // Keeps a copy of the value on the stack as the expression's value: under a prefix it goes to multi.Slot.
        void SaveValue(EXPR left, MultiOpInfo multi)
        {
            // For o.f = v used as a value, the stack o, v becomes o, v, v. With ValStackCount 1
            // the copy is spilled, stfld consumes o and v, and the caller reloads the copy
            // afterwards.
            Op(ILCODE.DUP);
            if (multi.ValStackCount > 0) multi.Slot = Spill(T(left.TypeSym));
        }

        /// <summary>
        /// Plain assignment: lvalue prefix, value, an optional saved copy, the store, then the copy
        /// back on the stack if it was spilled.
        /// </summary>
        void GenAssign(EXPRBINOP e, bool used)
        {
            MultiOpInfo info = new MultiOpInfo { ValStackCount = GenLvalPrefix(e.Operand1, null) };
            GenExpr(e.Operand2);
            if (used) SaveValue(e.Operand1, info);
            GenStore(e.Operand1, false);
            if (info.Slot != null) { LoadSlot(info.Slot); FreeTemp(info.Slot); }
        }

        /// <summary>
        /// A postfix whose value is used (NeedOld) has the MULTIGET inside OperandExpr save the old
        /// value as soon as it is read. Otherwise the new value is saved after it is computed. For
        /// x++ on field o.x: o, dup, ldfld, dup, spill the old value, ldc 1, add, stfld, reload the
        /// old value.
        /// </summary>
        void GenMulti(EXPRMULTI e, bool used)
        {
            bool post = (e.Flags & EXPRFLAG.ISPOSTOP) != 0;
            MultiOpInfo info = e.MultiOpInfo = new MultiOpInfo { NeedOld = used && post };
            info.ValStackCount = GenLvalPrefix(e.LeftExpr, info);
            GenExpr(e.OperandExpr);
            if (used && !post) SaveValue(e.LeftExpr, info);
            GenStore(e.LeftExpr, true);
            if (info.Slot != null) { LoadSlot(info.Slot); FreeTemp(info.Slot); }
            // Property temporaries are released after the getter and the setter have both used
            // them.
            if (info.Temps != null) foreach (LOCSLOTINFO t in info.Temps) FreeTemp(t);
        }

        /// <summary>
        /// Conversion tables indexed by the target FundamentalType, covering the integral types up
        /// to the 8-byte ones.
        /// </summary>
        static readonly ILCODE[] conv = { ILCODE.ILLEGAL, ILCODE.CONV_I1, ILCODE.CONV_I2, ILCODE.CONV_I4, ILCODE.CONV_U1, ILCODE.CONV_U2, ILCODE.CONV_U4, ILCODE.CONV_I8, ILCODE.CONV_U8 };
        static readonly ILCODE[] convOvf = { ILCODE.ILLEGAL, ILCODE.CONV_OVF_I1, ILCODE.CONV_OVF_I2, ILCODE.CONV_OVF_I4, ILCODE.CONV_OVF_U1, ILCODE.CONV_OVF_U2, ILCODE.CONV_OVF_U4, ILCODE.CONV_OVF_I8, ILCODE.CONV_OVF_U8 };
        static readonly ILCODE[] convOvfUn = { ILCODE.ILLEGAL, ILCODE.CONV_OVF_I1_UN, ILCODE.CONV_OVF_I2_UN, ILCODE.CONV_OVF_I4_UN, ILCODE.CONV_OVF_U1_UN, ILCODE.CONV_OVF_U2_UN, ILCODE.CONV_OVF_U4_UN, ILCODE.CONV_OVF_I8_UN, ILCODE.CONV_OVF_U8_UN };

        /// <summary>
        /// Boxing and unboxing cover type parameters and changes between reference and
        /// non-reference types, pointers excepted. Reference to pointer is conv.i, and other
        /// non-reference sources go through GenNumConv. Reference to reference, and a box into a
        /// reference type, emit castclass only when REFCHECK is set.
        /// </summary>
        void GenCast(EXPRCAST c)
        {
            EXPR op = c.Operand;
            GenExpr(op);
            TYPESYM from = op.TypeSym, to = c.TypeSym;
            // The same type symbol needs no code.
            if (from == to) return;
            FUNDTYPE ff = from.FundamentalType(), ft = to.FundamentalType();
            if (ff == FUNDTYPE.VAR || ft == FUNDTYPE.VAR || (ff == FUNDTYPE.REF) != (ft == FUNDTYPE.REF) && ff != FUNDTYPE.PTR && ft != FUNDTYPE.PTR)
            {
                if (ff != FUNDTYPE.REF) Op(ILCODE.BOX, T(from));
                if (ft != FUNDTYPE.REF) { Op(ILCODE.UNBOX_ANY, T(to)); return; }
            }
            else if (ff == FUNDTYPE.REF && ft == FUNDTYPE.PTR) { Op(ILCODE.CONV_I); return; }
            else if (ff != FUNDTYPE.REF)
            {
                GenNumConv(ff, ft, (c.Flags & EXPRFLAG.CHECKOVERFLOW) != 0);
                return;
            }
            if ((c.Flags & EXPRFLAG.REFCHECK) != 0) Op(ILCODE.CASTCLASS, T(to));
        }

        /// <summary>
        /// Unsigned sources bound for a float first go through conv.r.un; native-int targets use
        /// conv.i or conv.u or their checked forms. Otherwise fits tells whether every source value
        /// fits the target. Checked conversions that may not fit use the overflow forms, taken from
        /// the _un table for unsigned sources; the others truncate or extend only where the stack
        /// value would change.
        /// </summary>
        void GenNumConv(FUNDTYPE ff, FUNDTYPE ft, bool chk)
        {
            if (ff == ft || !IsNumeric(ff) || !IsNumeric(ft)) return;
            bool un = IsUnsigned(ff);
            if (IsFloat(ft)) { if (un) Op(ILCODE.CONV_R_UN); Op(ft == FUNDTYPE.R4 ? ILCODE.CONV_R4 : ILCODE.CONV_R8); return; }
            if (ft == FUNDTYPE.PTR) { Op(chk ? (un ? ILCODE.CONV_OVF_U_UN : ILCODE.CONV_OVF_U) : un ? ILCODE.CONV_U : ILCODE.CONV_I); return; }
            if (ff == FUNDTYPE.PTR && Bytes(ft) == 8 && !chk) { Op(ft == FUNDTYPE.I8 ? ILCODE.CONV_I8 : ILCODE.CONV_U8); return; }
            // A native-int source otherwise behaves as an unsigned 8-byte value.
            if (ff == FUNDTYPE.PTR) ff = FUNDTYPE.U8;
            // An unsigned source fits an unsigned target of at least its size or a signed one
            // strictly larger; a signed source fits only signed targets at least as large; a float
            // source never fits.
            bool fits = !IsFloat(ff) && (un ? (IsUnsigned(ft) ? Bytes(ff) <= Bytes(ft) : Bytes(ff) < Bytes(ft)) : !IsUnsigned(ft) && Bytes(ff) <= Bytes(ft));
            // uint to long gives conv.u8, long to int unchecked gives conv.i4, and sbyte to byte
            // gives conv.u1 because the stack holds an int32 whose sign must go. int to uint gives
            // nothing unchecked, the bits being equal, and conv.ovf.u4 checked.
            if (chk && !fits) Op((un ? convOvfUn : convOvf)[(int)ft]);
            else if (IsFloat(ff) || Bytes(ft) < Bytes(ff) || Bytes(ft) < 4 && !fits) Op(conv[(int)ft]);
            else if (Bytes(ft) == 8 && Bytes(ff) < 8) Op(un ? ILCODE.CONV_U8 : ILCODE.CONV_I8);
        }

        /// <summary>
        /// Pushes the dimension sizes (the element count for a one-dimension list) and creates the
        /// array, which stays on the stack while it is filled.
        /// </summary>
        void GenArrInit(EXPRARRINIT a)
        {
            ARRAYSYM at = (ARRAYSYM)a.TypeSym;
            TYPESYM et = at.ElementTypeSym;
            FUNDTYPE ft = et.FundamentalType();
            List<EXPR> elems = Items(a.ArgumentsExpr).ToList();
            List<int> dims = a.DimSizes.Count > 0 ? a.DimSizes : new List<int> { elems.Count };
            foreach (int d in dims) LdcI4(d);
            if (at.Rank == 1) Op(ILCODE.NEWARR, T(et)); else Op(ILCODE.NEWOBJ, Compiler.Emitter.GetArrayMethod(at, ".ctor", cls, method));
            // Three or more constant elements of a numeric type from I1 to R8 are written
            // little-endian into a byte blob.
            if (ft >= FUNDTYPE.I1 && ft <= FUNDTYPE.R8 && elems.Count >= 3 && elems.All(x => x.Kind == EXPRKIND.CONSTANT))
            {
                // All constant primitives: the data goes to a field that InitializeArray copies.
                MemoryStream ms = new MemoryStream();
                BinaryWriter w = new BinaryWriter(ms);
                foreach (EXPRCONSTANT c in elems)
                {
                    CONSTVAL v = c.ConstVal;
                    switch (ft)
                    {
                        case FUNDTYPE.R4: w.Write((float)v.GetDouble()); break;
                        case FUNDTYPE.R8: w.Write(v.GetDouble()); break;
                        default:
                            long l = v.GetLong();
                            // Integral constants are written one byte at a time from the lowest,
                            // Bytes(ft) bytes each, so a short -2 becomes 0xFE followed by 0xFF.
                            for (int i = 0; i < Bytes(ft); i++) w.Write((byte)(l >> (8 * i)));
                            break;
                    }
                }
                // The array is duplicated so one copy remains after InitializeArray consumes the
                // other with the field token.
                Op(ILCODE.DUP);
                Op(ILCODE.LDTOKEN, Compiler.Emitter.GetGlobalFieldDef(ms.ToArray()));
                Op(ILCODE.CALL, typeof(System.Runtime.CompilerServices.RuntimeHelpers).GetMethod("InitializeArray"));
                return;
            }
            // Otherwise each element is stored one by one; zero and null elements are skipped,
            // since a new array is already zeroed.
            for (int i = 0; i < elems.Count; i++)
            {
                if (elems[i].IsZero(true)) continue;
                Op(ILCODE.DUP);
                // The flat index is split into one index per dimension, most significant first.
                // With dimensions {2, 3}, element 4 first divides size 6 down to 3, giving 4 / 3 =
                // 1 with rest 1, then 1 / 1 = 1, so [1, 1].
                for (int k = 0, rest = i, size = elems.Count; k < dims.Count; k++)
                {
                    size /= dims[k];
                    LdcI4(rest / size);
                    rest %= size;
                }
                GenExpr(elems[i]);
                if (at.Rank == 1) ElemOp(et, stelem, ILCODE.STELEM); else Op(ILCODE.CALL, Compiler.Emitter.GetArrayMethod(at, "Set", cls, method));
            }
        }

        // string.Concat of the operands: (string x 2..4), (object x 2..3) or an array of either.
        void GenConcat(EXPRCONCAT c)
        {
            List<EXPR> ops = Items(c.List).ToList();
            Type st = T(c.TypeSym);
            // All-string operands use the string overloads; any other operand makes the call take
            // objects, the base type of string, and value types are boxed.
            bool allStrings = ops.All(o => o.TypeSym == c.TypeSym);
            Type pt = allStrings ? st : st.BaseType;
            MethodInfo mi = ops.Count <= 4 ? st.GetMethod("Concat", Enumerable.Repeat(pt, ops.Count).ToArray()) : null;
            // Vararg overloads are not used. In that case, or with more than four operands, the
            // operands go into an array of strings or objects passed to the array overload.
            if (mi != null && (mi.CallingConvention & CallingConventions.VarArgs) == 0)
            {
                foreach (EXPR o in ops) GenConcatOperand(o);
                Op(ILCODE.CALL, mi);
                return;
            }
            LdcI4(ops.Count);
            Op(ILCODE.NEWARR, pt);
            for (int i = 0; i < ops.Count; i++)
            {
                Op(ILCODE.DUP);
                LdcI4(i);
                GenConcatOperand(ops[i]);
                Op(ILCODE.STELEM_REF);
            }
            Op(ILCODE.CALL, st.GetMethod("Concat", new[] { pt.MakeArrayType() }));
        }

        void GenConcatOperand(EXPR o)
        {
            GenExpr(o);
            if (FT(o) != FUNDTYPE.REF) Op(ILCODE.BOX, T(o.TypeSym));
        }

        /// <summary>
        /// With an operand, the variable is cleared in place with initobj and reloaded when the
        /// value is used. Without one, the type's default is pushed when used: null, a zero of the
        /// right width, or for structs and type parameters a temporary cleared with initobj and
        /// loaded.
        /// </summary>
        void GenZeroInit(EXPRZEROINIT z, bool used)
        {
            if (z.Operand != null)
            {
                GenAddr(z.Operand);
                Op(ILCODE.INITOBJ, T(z.Operand.TypeSym));
                if (used) GenExpr(z.Operand);
                return;
            }
            if (!used) return;
            switch (FT(z))
            {
                case FUNDTYPE.REF: Op(ILCODE.LDNULL); break;
                case FUNDTYPE.I8: case FUNDTYPE.U8: LdcI8(0); break;
                case FUNDTYPE.R4: Put(new ILInstruction_Single(ILCODE.LDC_R4, 0)); break;
                case FUNDTYPE.R8: Put(new ILInstruction_Double(ILCODE.LDC_R8, 0)); break;
                case FUNDTYPE.PTR: LdcI4(0); Op(ILCODE.CONV_U); break;
                case FUNDTYPE.STRUCT: case FUNDTYPE.VAR:
                    LOCSLOTINFO t = AllocTemp(T(z.TypeSym));
                    Op(ILCODE.LDLOCA, t.LocalBuilder);
                    Op(ILCODE.INITOBJ, T(z.TypeSym));
                    LoadSlot(t);
                    FreeTemp(t);
                    break;
                default: LdcI4(0); break;
            }
        }

        /// <summary>
        /// Both ranges depend on ILCODE order: BRFALSE to BLT_UN are the long conditional branches
        /// and BR comes right before them. Short forms are chosen only at emission and are not used
        /// as block exits.
        /// </summary>
        static bool IsCond(ILCODE c) => c >= ILCODE.BRFALSE && c <= ILCODE.BLT_UN;
        static bool IsJump(ILCODE c) => c >= ILCODE.BR && c <= ILCODE.BLT_UN || c == ILCODE.LEAVE;
        /// <summary>
        /// Blocks where a try, catch or finally begins or a try ends; threading and empty-block
        /// skipping stop at them.
        /// </summary>
        static bool IsBoundary(BBLOCK b) => b.StartsException || b.StartsCatch || b.StartsFinally || b.EndsException;
        /// <summary>
        /// A try counts as live when its first block is reachable.
        /// </summary>
        static bool Reachable(HANDLERINFO h) => h.TryBeginBBlock.Reachable;

        IEnumerable<BBLOCK> Blocks() { for (BBLOCK b = firstBB; b != null; b = b.Next) yield return b; }

        // Where a jump to d ends up: past empty blocks and jumps to jumps, without entering or leaving a try or handler.
        static BBLOCK Target(BBLOCK d)
        {
            // The walk stops at code, at a boundary, at a region change, or after 64 steps, which
            // ends a cycle of empty blocks jumping to each other.
            for (int n = 0; n < 64 && d.CurrentLength == 0 && !IsBoundary(d); n++)
            {
                BBLOCK to = d.ExitIL == ILCODE.next ? d.Next : d.ExitIL == ILCODE.BR ? d.JumpDestBBlock : null;
                if (to == null || to.Region != d.Region) break;
                d = to;
            }
            return d;
        }

        /// <summary>
        /// The first block after b that IsEmpty does not report, or that is a boundary; null at the
        /// end of the list.
        /// </summary>
        static BBLOCK NextCode(BBLOCK b)
        {
            BBLOCK d = b.Next;
            while (d != null && d.IsEmpty && !IsBoundary(d)) d = d.Next;
            return d;
        }

        /// <summary>
        /// Marks blocks reachable from the first one, then adds handlers: a catch or finally is
        /// entered only through exceptions, so it is marked when its try is reachable. This repeats
        /// until nothing changes, since a handler may contain tries. Boundary flags are set for
        /// live tries before threading, which must not cross them.
        /// </summary>
        void Optimize()
        {
            MARKREACHABLEINFO mark = new MARKREACHABLEINFO();
            // The loop runs until mark.Pop returns null.
            for (BBLOCK b = firstBB; b != null; b = mark.Pop()) mark.MarkAllReachableBB(b);
            for (bool more = true; more; )
            {
                more = false;
                foreach (HANDLERINFO h in tries)
                    for (HANDLERINFO c = h; c != null; c = c.Next)
                        if (Reachable(h) && !c.HandlerBeginBBlock.Reachable)
                        {
                            more = true;
                            for (BBLOCK b = c.HandlerBeginBBlock; b != null; b = mark.Pop()) mark.MarkAllReachableBB(b);
                        }
            }
            // Unreachable blocks stay in the list but are emptied.
            foreach (BBLOCK b in Blocks()) if (!b.Reachable) b.MakeEmpty();
            foreach (HANDLERINFO h in tries.Where(Reachable))
            {
                h.TryBeginBBlock.StartsException = h.HandlerEndBBlock.EndsException = true;
                for (HANDLERINFO c = h; c != null; c = c.Next)
                    if (c.IsTryCatch) c.HandlerBeginBBlock.StartsCatch = true; else c.HandlerBeginBBlock.StartsFinally = true;
            }
            // Threading runs only with /optimize. The leave rewrite below runs either way, after
            // threading, so redirected jumps are covered.
            if (Compiler.OptionManager.Optimize) Thread();
            // A conditional jump out of a try or handler: the opposite jump around a leave.
            foreach (BBLOCK b in Blocks().ToList())
                if (IsCond(b.ExitIL) && b.JumpDestBBlock.Region != b.Region)
                {
                    // Inside a try, "if (c) goto L" with L outside becomes "if (!c) goto N; leave
                    // L; N:", since a conditional branch cannot leave a protected region.
                    BBLOCK n = new BBLOCK { CodeList = new List<ILInstruction>(), Region = b.Region, Reachable = true, ExitIL = ILCODE.LEAVE, JumpDestBBlock = b.JumpDestBBlock, Next = b.Next };
                    b.Next = n;
                    b.FlipJump();
                    b.JumpDestBBlock = n.Next;
                }
        }

        // /optimize: jumps go straight to where they end up, a jump to the next block goes, and a conditional jump
        // over a jump is turned round.
        void Thread()
        {
            // Every jump and switch target is first redirected to the block it ends up at; then
            // the targets are flagged, so a block still jumped to is never removed below.
            foreach (BBLOCK b in Blocks())
            {
                if (IsJump(b.ExitIL)) b.JumpDestBBlock = Target(b.JumpDestBBlock);
                if (b.ExitIL == ILCODE.SWITCH) foreach (SWITCHDESTGOTO g in b.SwitchDest.BBlockList) g.DestBBlock = Target(g.DestBBlock);
            }
            foreach (BBLOCK b in Blocks())
            {
                if (IsJump(b.ExitIL)) b.JumpDestBBlock.IsDestination = true;
                if (b.ExitIL == ILCODE.SWITCH) foreach (SWITCHDESTGOTO g in b.SwitchDest.BBlockList) g.DestBBlock.IsDestination = true;
            }
            foreach (BBLOCK b in Blocks())
            {
                BBLOCK n = NextCode(b);
                // A jump to the code right after it, in the same region, becomes a fall-through.
                if (b.ExitIL == ILCODE.BR && b.JumpDestBBlock == n && n.Region == b.Region) b.ExitIL = ILCODE.next;
                else if (IsCond(b.ExitIL) && n != null && n.CurrentLength == 0 && n.ExitIL == ILCODE.BR && !n.IsDestination && !IsBoundary(n)
                    && n.Region == b.Region && NextCode(n) == b.JumpDestBBlock)
                {
                    // "if (c) goto L1; goto L2; L1:" becomes "if (!c) goto L2; L1:"
                    b.FlipJump();
                    b.JumpDestBBlock = n.JumpDestBBlock;
                    n.MakeEmpty();
                }
            }
        }

        // Bytes that ILGenerator adds before a block: the leave or endfinally closing the previous clause.
        Dictionary<BBLOCK, int> Prefixes()
        {
            Dictionary<BBLOCK, int> pre = new Dictionary<BBLOCK, int>();
            Action<BBLOCK, int> add = (b, n) => { int o; pre.TryGetValue(b, out o); pre[b] = o + n; };
            foreach (HANDLERINFO h in tries.Where(Reachable))
            {
                HANDLERINFO c = h;
                // Each handler begin counts 5 bytes for a long leave; the end of the try counts 5
                // after a catch or 1 for the endfinally after a finally or fault.
                for (; ; c = c.Next) { add(c.HandlerBeginBBlock, 5); if (c.Next == null) break; }
                add(h.HandlerEndBBlock, c.IsTryCatch ? 5 : 1);
            }
            return pre;
        }

        /// <summary>
        /// Size of the exit instruction: 5 bytes for a long jump and 2 for a short one, 5 plus 4
        /// per target for switch, 1 for ret or endfinally, and nothing for fall-through and stop.
        /// </summary>
        static int ExitSize(BBLOCK b)
        {
            if (IsJump(b.ExitIL)) return b.LargeJump ? 5 : 2;
            if (b.ExitIL == ILCODE.SWITCH) return 5 + 4 * b.SwitchDest.Count;
            return b.ExitIL == ILCODE.RET || b.ExitIL == ILCODE.ENDFINALLY ? 1 : 0;
        }

        /// <summary>
        /// Creates labels for every target, estimates offsets to choose short jumps, then replays
        /// the blocks in order. Exception blocks are closed and opened and labels marked before
        /// each block's code; the exit is emitted after it.
        /// </summary>
        void EmitBlocks()
        {
            Dictionary<BBLOCK, Label> labels = new Dictionary<BBLOCK, Label>();
            foreach (BBLOCK b in Blocks())
            {
                // Collects each jump and switch target once as a dictionary key; the labels are
                // defined in the next loop.
                if (IsJump(b.ExitIL)) labels[b.JumpDestBBlock] = default(Label);
                if (b.ExitIL == ILCODE.SWITCH) foreach (SWITCHDESTGOTO g in b.SwitchDest.BBlockList) labels[g.DestBBlock] = default(Label);
            }
            foreach (BBLOCK b in labels.Keys.ToList())
            {
                labels[b] = il.DefineLabel();
                // A label right before a try would share its address with the try's first instruction.
                BBLOCK n = b;
                while (n != null && n.IsEmpty && !IsBoundary(n)) n = n.Next;
                // curBB is pointed at b only so that Op puts a nop into it, which also counts in
                // the length used for offsets.
                if (n != null && n != b && n.StartsException) { curBB = b; Op(ILCODE.NOP); }
            }
            Dictionary<BBLOCK, int> pre = Prefixes();
            // Every jump starts long, the form that always reaches.
            foreach (BBLOCK b in Blocks()) b.LargeJump = true;
            // Short forms where they reach for sure: blocks only shrink, so a jump found short stays short.
            for (bool changed = true; changed; )
            {
                int off = 0, p;
                foreach (BBLOCK b in Blocks())
                {
                    if (pre.TryGetValue(b, out p)) off += p;
                    b.StartOffset = off;
                    off += b.CurrentLength + ExitSize(b);
                }
                changed = false;
                foreach (BBLOCK b in Blocks())
                    if (IsJump(b.ExitIL) && b.LargeJump)
                    {
                        int end = b.StartOffset + b.CurrentLength + 5, dest = b.JumpDestBBlock.StartOffset;
                        // Forward jumps are measured from the end of the long form: once this jump
                        // shrinks, the target moves 3 bytes closer and the short form ends 3 bytes
                        // earlier, so the distance is still dest - end. Backward targets do not
                        // move, so the distance is taken from the short form's end, end - 3.
                        int dist = dest - (dest > b.StartOffset ? end : end - 3);
                        // Clearing LargeJump also sets changed, so offsets are recomputed and
                        // further jumps may come into range.
                        if (dist >= sbyte.MinValue && dist <= sbyte.MaxValue) changed = !(b.LargeJump = false);
                    }
            }
            // Tries whose first block is unreachable get no exception block at all.
            List<HANDLERINFO> live = tries.Where(Reachable).ToList();
            bool atMark = false;    // a label or the end of a try is where the code ends
            foreach (BBLOCK b in Blocks())
            {
                // Exception blocks that end at this block are closed before any new ones open at
                // it.
                for (int i = live.Count - 1; i >= 0; i--) if (live[i].HandlerEndBBlock == b) { il.EndExceptionBlock(); atMark = true; }
                foreach (HANDLERINFO h in live)
                {
                    if (h.TryBeginBBlock == b) il.BeginExceptionBlock();
                    for (HANDLERINFO c = h; c != null; c = c.Next)
                        if (c.HandlerBeginBBlock == b)
                        {
                            if (c.IsTryCatch) il.BeginCatchBlock(T(c.TypeSym));
                            else if (c.IsTryFault) il.BeginFaultBlock();
                            else il.BeginFinallyBlock();
                        }
                }
                if (labels.ContainsKey(b)) { il.MarkLabel(labels[b]); atMark = true; }
                // Sequence points have size 0, so they do not count as code after a mark.
                foreach (ILInstruction ins in b.CodeList) { ins.Emit(il); atMark &= Size(ins) == 0; }
                ILCODE x = b.ExitIL;
                if (IsJump(x))
                {
                    // A plain jump into another region, such as one to returnBB or out of a try,
                    // is emitted as a leave.
                    if (x == ILCODE.BR && b.JumpDestBBlock.Region != b.Region) x = ILCODE.LEAVE;
                    // Short branches sit at a fixed offset from the long ones in ILCODE (BR_S to
                    // BLT_UN_S mirror BR to BLT_UN); leave has its own short code.
                    if (!b.LargeJump) x = x == ILCODE.LEAVE ? ILCODE.LEAVE_S : x - (ILCODE.BR - ILCODE.BR_S);
                    new ILInstruction_Label(x, labels[b.JumpDestBBlock]).Emit(il);
                }
                else if (x == ILCODE.SWITCH) new ILInstruction_LabelArray(x, b.SwitchDest.BBlockList.Select(g => labels[g.DestBBlock]).ToArray()).Emit(il);
                else if (x == ILCODE.RET || x == ILCODE.ENDFINALLY) new ILInstruction(x).Emit(il);
                atMark &= ExitSize(b) == 0;
            }
            // A label at the very end (the end of a try nothing follows) must still be inside the method.
            if (atMark) { il.Emit(OpCodes.Ldnull); il.Emit(OpCodes.Throw); }
        }

        // /debug: before the next instruction; emits no code.
        class SEQUENCEPOINT : ILInstruction
        {
            readonly ISymbolDocumentWriter doc;
            readonly int line, col;
            /// <summary>
            /// Uses ILLEGAL as its code, so Size counts it as zero bytes and it never moves
            /// offsets.
            /// </summary>
            internal SEQUENCEPOINT(ISymbolDocumentWriter doc, int line, int col) : base(ILCODE.ILLEGAL) { this.doc = doc; this.line = line; this.col = col; }
            /// <summary>
            /// The point covers one column at the statement's start.
            /// </summary>
            internal override void Emit(ILGenerator gen) { gen.MarkSequencePoint(doc, line, col, line, col + 1); }
        }
    }

    // In opcode.def order (unused and prefix codes left out), then pseudo codes.
    internal enum ILCODE
    {
        /// <summary>
        /// Code arithmetic relies on this order: LDARG_0 to LDARG_3, LDC_I4_M1 to LDC_I4_8, short
        /// branches parallel to long ones, and the LDFLD and LDSFLD groups. Names must equal the
        /// OpCodes field names in upper case for MakeOpMap to find them.
        /// </summary>
        NOP, LDARG_0, LDARG_1, LDARG_2, LDARG_3,
        LDARG_S, LDARGA_S, STARG_S, LDNULL, LDC_I4_M1, LDC_I4_0, LDC_I4_1,
        LDC_I4_2, LDC_I4_3, LDC_I4_4, LDC_I4_5, LDC_I4_6, LDC_I4_7, LDC_I4_8, LDC_I4_S, LDC_I4, LDC_I8, LDC_R4, LDC_R8,
        DUP, POP, CALL, RET, BR_S, BRFALSE_S, BRTRUE_S, BEQ_S, BGE_S, BGT_S, BLE_S, BLT_S, BNE_UN_S,
        BGE_UN_S, BGT_UN_S, BLE_UN_S, BLT_UN_S, BR, BRFALSE, BRTRUE, BEQ, BGE, BGT, BLE, BLT, BNE_UN, BGE_UN, BGT_UN,
        BLE_UN, BLT_UN, SWITCH, LDIND_I1, LDIND_U1, LDIND_I2, LDIND_U2, LDIND_I4, LDIND_U4, LDIND_I8, LDIND_I,
        LDIND_R4, LDIND_R8, LDIND_REF, STIND_REF, STIND_I1, STIND_I2, STIND_I4, STIND_I8, STIND_R4, STIND_R8, ADD, SUB,
        MUL, DIV, DIV_UN, REM, REM_UN, AND, OR, XOR, SHL, SHR, SHR_UN, NEG, NOT, CONV_I1, CONV_I2, CONV_I4, CONV_I8,
        CONV_R4, CONV_R8, CONV_U4, CONV_U8, CALLVIRT, LDOBJ, LDSTR, NEWOBJ, CASTCLASS, ISINST, CONV_R_UN,
        THROW, LDFLD, LDFLDA, STFLD, LDSFLD, LDSFLDA, STSFLD, STOBJ, CONV_OVF_I1_UN, CONV_OVF_I2_UN, CONV_OVF_I4_UN,
        CONV_OVF_I8_UN, CONV_OVF_U1_UN, CONV_OVF_U2_UN, CONV_OVF_U4_UN, CONV_OVF_U8_UN, CONV_OVF_I_UN, CONV_OVF_U_UN,
        BOX, NEWARR, LDLEN, LDELEMA, LDELEM_I1, LDELEM_U1, LDELEM_I2, LDELEM_U2, LDELEM_I4, LDELEM_U4, LDELEM_I8,
        LDELEM_I, LDELEM_R4, LDELEM_R8, LDELEM_REF, STELEM_I, STELEM_I1, STELEM_I2, STELEM_I4, STELEM_I8, STELEM_R4,
        STELEM_R8, STELEM_REF, LDELEM, STELEM, UNBOX_ANY, CONV_OVF_I1, CONV_OVF_U1, CONV_OVF_I2, CONV_OVF_U2,
        CONV_OVF_I4, CONV_OVF_U4, CONV_OVF_I8, CONV_OVF_U8, LDTOKEN, CONV_U2, CONV_U1,
        CONV_I, CONV_OVF_I, CONV_OVF_U, ADD_OVF, ADD_OVF_UN, MUL_OVF, MUL_OVF_UN, SUB_OVF, SUB_OVF_UN, ENDFINALLY,
        LEAVE, LEAVE_S, STIND_I, CONV_U, CEQ, CGT, CGT_UN, CLT, CLT_UN, LDFTN, LDVIRTFTN, LDARG, LDARGA,
        STARG, LDLOC, LDLOCA, STLOC, LOCALLOC, VOLATILE, INITOBJ, CONSTRAINED,
        RETHROW, SIZEOF,
        /// <summary>
        /// ILLEGAL has no opcode; next marks a fall-through exit and stop a block with no exit
        /// instruction.
        /// </summary>
        ILLEGAL, next, stop,
    }
}
