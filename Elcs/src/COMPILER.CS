using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Text;

namespace Elcs
{
    using Modifiers = System.Int32;

    internal class COMPILER
    {
        #region Private Constants and Fields

        #region Static Fields
        private static int[] relativeTimeInPhase = new[] { 12, 2, 1, 5, 1, 40, 15, 1 };

        internal static PortableExecutableKinds[] PlatformPEKind = 
        { 
            PortableExecutableKinds.ILOnly,
            PortableExecutableKinds.ILOnly | PortableExecutableKinds.Required32Bit,
            PortableExecutableKinds.ILOnly | PortableExecutableKinds.Required32Bit,
            PortableExecutableKinds.ILOnly | PortableExecutableKinds.Required32Bit,
            PortableExecutableKinds.ILOnly | PortableExecutableKinds.PE32Plus,
            PortableExecutableKinds.ILOnly | PortableExecutableKinds.PE32Plus 
        };

        internal static ImageFileMachine[] PlatformMachine =
        {
            ImageFileMachine.I386,
            ImageFileMachine.I386,
            ImageFileMachine.I386,
            ImageFileMachine.I386,
            ImageFileMachine.IA64,
            ImageFileMachine.AMD64
        };
        #endregion

        internal class AssemblyRefList
        {
            internal string NameRef;
            internal bool IsFriendAssemblyRefOnly;
            internal List<SYM> SymList = new List<SYM>();
        }
        
        private bool checkCLS = true;
        private bool noRelaxationsAttribute = true;
        private bool noRuntimeCompatibility = true;
        private bool wrapNonException = true;
        internal List<AssemblyRefList> ArlRefsToOutput = new List<AssemblyRefList>();
        private CCompileCallbackForward compileCallback = new CCompileCallbackForward();
        #endregion

        #region Protected Constants and Fields

        protected LSYMMGR localSymbolManager = new LSYMMGR();
        
        #endregion

        internal enum STAGE
        {
            BEGIN, PARSE, DECLARE, IMPORT,
            DEFINE, PREPARE, EMIT, INTERIORPARSE, COMPILE, BIND, SCAN,
            TRANSFORM, CODEGEN, EMITIL
        };

        internal COMPILER(CController controller, CNameManager manager)
        {
            Controller = controller;
            globalSymbolManager = new SYMMGR(Controller, this);
            CCSymbolTable = new NAMETABLE();
            OptionManager = Controller.OptionManager;
            nameManager = manager;
            Importer = new IMPORTER(this);
            FuncBRec = new FUNCBREC(this);
            ClsDeclRec = new CLSDREC(this);
            IlGenRec = new ILGENREC(this);
            Emitter = new EMITTER(this);
        }

        #region Properties

        public CNameManager NameManager
        {
            get { return nameManager; }
        }

        internal LSYMMGR LocalSymbolManager
        {
            get { return localSymbolManager; }
        }

        internal SYMMGR GlobalSymbolManager
        {
            get { return globalSymbolManager; }
        }

        public BSYMMGR MainSymbolManager
        {
            get { return globalSymbolManager; }
        }

        #region Private Constants and Fields
        private CNameManager nameManager;
        protected SYMMGR globalSymbolManager;
        #endregion

        #region Protected Constants and Fields

        protected PARENTSYM privExternAliasParentSym;
        
        #endregion

        internal IMPORTER Importer;

        internal NAMETABLE CCSymbolTable;

        internal PARENTSYM ExternAliasParentSym
        {
            get { return privExternAliasParentSym; }
        }


        internal EMITTER Emitter;
        public FUNCBREC FuncBRec;
        internal CLSDREC ClsDeclRec;
        internal ILGENREC IlGenRec;

        #region Private Constants and Fields

        private bool buildAssembly;

        #endregion

        internal bool IsFriendDeclared;

        internal int m_cnttnbUsage;

        internal OUTFILESYM CurrentOutfileSym;
        internal OUTFILESYM AssemblyOutfileSym;

        internal GLOBALATTRSYM AssemblyAttributes;
        internal GLOBALATTRSYM LastAssemblyAttributes;
        internal CAssemblyInitialAttributes AssemblyInitialAttributes;
        internal GLOBALATTRSYM UnknownGlobalAttributes;
        internal GLOBALATTRSYM LastUnknownGlobalAttributes;

        internal uint AssemblyID;

        internal int InputFileCount;
        internal int OutputFileCount;

        private bool isInited;
        private bool isCanceled;

        internal string DefaultOutputDirectory;

        internal CAsmLink Linker;
        internal int Suppress, Suppressed;  // errors held back while Suppress > 0 (FUNCBREC trying a lambda), and their count

        internal LOCATION Location;
        internal SYM StackOverflowLocation;
        internal CController Controller;
        internal COptionManager OptionManager;


        private CompilerPhaseEnum compilationPhase;

        private AggStateEnum aggStateMax;

        internal StringBuilder ErrorBuffer = new StringBuilder();

        internal int ErrorBufferStart
        {
            get
            {
                return ErrorBuffer.Length;
            }
        }

        internal bool CheckForCLS
        {
            get { return checkCLS; }
        }

        internal bool BuildAssembly
        {
            get { return buildAssembly; }
        }

        internal bool IsCanceled
        {
            get { return isCanceled; }
        }

        internal CompilerPhaseEnum CompilationPhase
        {
            get { return compilationPhase; }
        }

        internal AggStateEnum AggStateMax
        {
            get { return aggStateMax; }
        }

        internal CCompileCallbackForward CompileCallback
        {
            get { return compileCallback; }
        }

        internal void ReportStackOverflow()
        {
            SYM overflowLocation = StackOverflowLocation;

            if (overflowLocation != null)
            {
                INFILESYM overflowInfileSym = overflowLocation.GetSomeInputFile();
                if (overflowInfileSym != null)
                {
                    Error(new ERRLOC(overflowInfileSym, OptionManager.FullPaths),
                        CSCERRID.FTL_StackOverflow, new ErrArg(overflowLocation));
                }
                else
                {
                    Error(new ERRLOC(), CSCERRID.FTL_StackOverflow, new ErrArg(overflowLocation));
                }
            }
            else
            {
                Error(new ERRLOC(), CSCERRID.FTL_StackOverflow, new ErrArg(""));
            }
        }

        #endregion

        #region Private Constants and Fields

        private int sidLast;
        private int warningCount;
        private int errorCount;

        #endregion

        internal bool Init()
        {
            if (isInited)
                return false;

            bool succeeded = true;
            try
            {
                succeeded = InitWorker();
            }
            catch (Exception e)
            {
                Controller.ReportError(ERRORKIND.ERROR, e);
                return false;
            }

            return succeeded;
        }

        internal bool InitWorker()
        {
            // We are intited now
            //
            isInited = true;

            //ErrorBuffer
            InitErrorBuffer();

            Linker = new CAsmLink(Controller);
            Linker.Init();

            MainSymbolManager.Init();
            privExternAliasParentSym = MainSymbolManager.CreateGlobalSym(SYMKIND.SCOPESYM, NameManager.GetPredefinedName(PREDEFNAME.EXTERNALIASCONTAINER), null) as PARENTSYM;
            Importer.Init();

            // GetSearchPath
            //
            GetSearchPath();

            SetDefaultOutputDirectory(null);

            List<string[]> importList = OptionManager.ImportList;
            if (importList != null && importList.Count > 0)
            {
                for (int i = 0; i < importList.Count; i++)
                {
                    string[] fileDef = importList[i];
                    if ((fileDef != null) &&
                        (fileDef.Length == 2) &&
                        !String.IsNullOrEmpty(fileDef[1]))
                    {
                        INFILESYM infile = FindAndAddMetadataFile(fileDef[1], BSYMMGR.kaidNil, true);
                        if (infile != null)
                        {
                            if (!String.IsNullOrEmpty(fileDef[0]))
                            {
                                AddInfileToExternAliasWithErrors(infile, fileDef[0]);
                            }
                            else
                            {
                                infile.AddToAlias(BSYMMGR.kaidGlobal);
                                // Give ourselves a bit for this assembly id
                                // We always want to look in the assemblies added this way
                                MainSymbolManager.GlobalAssemblyBitset.SetBit(infile.GetAssemblyID());
                            }
                        }
                    }
                }
            }

            // -addmodule list
            //
            List<string> moduleList = OptionManager.ModuleList;
            if (moduleList != null && moduleList.Count > 0)
            {
                for (int i = 0; i < moduleList.Count; i++)
                {
                    FindAndAddMetadataFile(moduleList[i], BSYMMGR.kaidThisAssembly, false);
                }
            }

            return true;
        }

        internal void SetDefaultOutputDirectory(string dir)
        {
            DirectoryInfo dirInfo; Exception exception = null;
            FileAttributes unsupportedAttributes = FileAttributes.ReadOnly |
                                                   FileAttributes.Hidden |
                                                   FileAttributes.System;
            if (!String.IsNullOrEmpty(dir) &&
                IOUtil.CreateDirectoryInfo(dir, out dirInfo, out exception) &&
                dirInfo.Exists && ((dirInfo.Attributes & unsupportedAttributes) == 0))
            {
                DefaultOutputDirectory = dirInfo.FullName;
            }
            else
            {
                DefaultOutputDirectory = Directory.GetCurrentDirectory();
            }
        }

        internal void Term(bool normalTerm)
        {
            if (!isInited)
                return;

            isInited = false;

            Emitter.Term();

            Importer.Term();

            // Get rid of our symbol stuff
            MainSymbolManager.Term();

            if (libPathList != null)
                libPathList = null;

            if (Linker != null)
                Linker = null;

            // Get rid of the big ccsym tables
            //
            CCSymbolTable.ClearAll();

            // ErrorBuffer
            //
            if (ErrorBuffer != null)
                ErrorBuffer.Length = 0;
        }


        internal bool CleanUp(bool succeeded)
        {
            bool s = succeeded;
            if (succeeded)
            {
                if (GetFirstOutFile() == MainSymbolManager.MetadataFileRootSym
                    && GetFirstOutFile().NextOutputFile() == null)
                {
                    s = false;
                }
                else if (FAbortEarly(0, null))
                {
                    s = false;
                }
            }

            // Object cleanup after this point
            //
            Term(true);

            return s;
        }

        internal void InitErrorBuffer()
        {
            if (ErrorBuffer == null)
                ErrorBuffer = new StringBuilder();

            ErrorBuffer.Length = 0;
        }

        internal void ClearErrorBuffer()
        {
            ErrorBuffer.Length = 0;
        }

        internal void ResetErrorBuffer(int length)
        {
            if (length >= 0 && length < ErrorBuffer.Length)
            {
                ErrorBuffer.Length = length;
            }
        }

        internal string FlushErrorBuffer(int start, bool keep)
        {
            string str = "";
            try
            {
                str = ErrorBuffer.ToString().Substring(start);
                if (!keep)
                {
                    ErrorBuffer.Length = start;
                }
                if (!String.IsNullOrEmpty(str))
                {
                    CharUtil.ClobberBadChars(ref str);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            return str;
        }

        internal string FlushErrorBuffer(int start)
        {
            return FlushErrorBuffer(start, false);
        }

        internal void DiscardLocalState()
        {
            LocalSymbolManager.DestroyLocalSymbols();
            FuncBRec.DiscardLocalState();
        }

        internal void AddLocationToError(CError error, ERRLOC errLoc)
        {
            if (error == null || errLoc == null || string.IsNullOrEmpty(errLoc.SourceFileName))
                return;

            POSDATA start = new POSDATA();
            POSDATA end = new POSDATA();
            POSDATA mapStart = new POSDATA();
            POSDATA mapEnd = new POSDATA();

            if (errLoc.HasLocation)
            {
                start.LineIndex = errLoc.LineIndex;
                start.CharIndex = errLoc.CharIndex;

                end.LineIndex = errLoc.LineIndex;
                end.CharIndex = start.CharIndex + errLoc.Extent;

                if (errLoc.MappedLineIndex < 0)
                {
                    mapStart.SetUninitialized();
                    mapEnd.SetUninitialized();
                }
                else
                {
                    mapStart.LineIndex = errLoc.MappedLineIndex;
                    mapStart.CharIndex = errLoc.CharIndex;
                    mapEnd.LineIndex = errLoc.MappedLineIndex;
                    mapEnd.CharIndex = mapStart.CharIndex + errLoc.Extent;
                }
            }

            // The cserror's own display logic will take care of the mapped lines.
            //
            if (!error.AddLocation(
                    errLoc.SourceFileName, start, end,
                    errLoc.SourceMapFileName, mapStart, mapEnd))
            {
                Controller.OnCatastrophicError("CError.AddLocation");
            }
        }

        internal void AddRelatedSymLoc(CError err, SYM sym)
        {
            while (true)
            {
                switch (sym.Kind)
                {
                    case SYMKIND.NSSYM:
                        {
                            for (NSDECLSYM pdecl = ((NSSYM)sym).FirstDeclSym; pdecl != null; pdecl = pdecl.NextDeclSym)
                            {
                                AddRelatedSymLoc(err, pdecl);
                            }
                            return;
                        }

                    case SYMKIND.NSAIDSYM:
                        {
                            int assemblyID = ((NSAIDSYM)sym).GetAssemblyID();
                            for (NSDECLSYM pdecl = ((NSAIDSYM)sym).NamespaceSym.FirstDeclSym; pdecl != null; pdecl = pdecl.NextDeclSym)
                            {
                                if (pdecl.GetInputFile().InAlias(assemblyID))
                                    AddRelatedSymLoc(err, pdecl);
                            }
                            return;
                        }

                    case SYMKIND.AGGSYM:
                        {
                            AGGDECLSYM pdecl;

                            if (((AGGSYM)sym).IsUnresolved)
                            {
                                AddLocationToError(err, new ERRLOC(((AGGSYM)sym).AsUnresolved().ModuleErr.GetInputFile(), null, OptionManager.FullPaths));
                                return;
                            }

                            for (pdecl = ((AGGSYM)sym).FirstDeclSym; pdecl != null; pdecl = pdecl.NextDeclSym)
                            {
                                AddLocationToError(err, new ERRLOC(pdecl.GetInputFile(), pdecl.GetParseTree(), OptionManager.FullPaths));
                            }
                            return;
                        }

                    case SYMKIND.AGGTYPESYM:
                        sym = ((AGGTYPESYM)sym).GetAggregate();
                        continue;

                    case SYMKIND.TYVARSYM:
                        if (sym.GetParseTree() != null)
                        {
                            AddLocationToError(err, new ERRLOC(MainSymbolManager, sym.GetParseTree(), OptionManager.FullPaths));
                        }
                        else if (sym.ParentSym != null)
                        {
                            AddRelatedSymLoc(err, sym.ParentSym);
                        }
                        return;

                    case SYMKIND.LOCVARSYM:
                        return;

                    case SYMKIND.INFILESYM:
                        AddLocationToError(err, new ERRLOC(sym as INFILESYM, OptionManager.FullPaths));
                        return;

                    case SYMKIND.MODULESYM:
                        AddLocationToError(err, new ERRLOC(sym.GetInputFile(), OptionManager.FullPaths));
                        return;

                    case SYMKIND.NSDECLSYM:
                    case SYMKIND.AGGDECLSYM:
                    case SYMKIND.FWDAGGSYM:
                    case SYMKIND.MEMBVARSYM:
                    default:
                        if (sym.IsTYPESYM)
                        {
                            sym = (sym as TYPESYM).GetNakedAgg(false);
                            if (sym == null)
                                return;
                            continue;
                        }
                        AddLocationToError(err, new ERRLOC(sym.GetInputFile(), sym.GetParseTree(), OptionManager.FullPaths));
                        return;
                }
            }
        }

        internal void SubmitError(CError error)
        {
            if (error == null)
                return;
            if (Suppress > 0) { if (!error.WasWarning) Suppressed++; return; }

            //stack overflows need to be reported from the right place
            bool fFatalError = error.Kind == ERRORKIND.FATAL && error.ErrorID != CSCERRID.FTL_StackOverflow; //don't need to throw if called from stack overflow recovery

            // If there is a source location, may need to filter out warnings on per-file/pragma basis
            if (error.LocationCount > 0)
            {
                string filename = null;
                INFILESYM infile = null;
                POSDATA start, end;
                if (error.GetUnmappedLocationAt(0, out filename, out start, out end) && !string.IsNullOrEmpty(filename))
                {
                    infile = MainSymbolManager.FindInfileSym(filename);
                    if (infile != null &&
                        infile.SourceData != null &&
                        infile.SourceData.Module.IsWarningDisabled(error))
                    {
                        return; //filtered out
                    }
                }
            }

            Controller.SubmitError(error);

            if (fFatalError)
            {
                ThrowFatalException();
            }
        }

        internal CError MakeErrorLocArgs(ERRLOC errLoc, ERRORKIND errKind, string errText, Exception excp,
            CSCERRID csuId, ErrArg[] errArgs, bool warnOverride)
        {
            if (errArgs == null)
            {
                errArgs = new ErrArg[0];
            }

            string[] rgszText = new string[errArgs.Length];
            int[] rgiErr = new int[errArgs.Length];   //for each entry in the string array, the index of the corresponding ErrArg in errArgs.  -1 if not an Arg with location context.
            int cszText = 0;
            int cszTextUniq = 0;
            int ciErrUnique = 0;

            // for each error argument, get the corresponding string

            for (int iErr = 0; iErr < errArgs.Length; iErr++)
            {
                ErrArg errArg = errArgs[iErr];

                if ((errArg.ErrorArgumentFlags & ErrArgFlagsEnum.NoStr) == 0)
                {
                    string str = null;
                    int idErr = -1;

                    switch (errArg.ErrorArgumentKind)
                    {
                        case ErrArgKindEnum.Int:
                            str = errArg.Int.ToString();
                            break;

                        case ErrArgKindEnum.ResNo:
                            str = ErrId(errArg.ResNo);
                            break;

                        case ErrArgKindEnum.SymKind:
                            str = ErrSK(errArg.SymKind);
                            break;

                        case ErrArgKindEnum.AggKind:
                            str = ErrAggKind(errArg.AggKind);
                            break;

                        case ErrArgKindEnum.Sym:
                            str = ErrSym(errArg.Sym, null, true);
                            idErr = iErr;
                            break;

                        case ErrArgKindEnum.Name:
                            str = ErrName(errArg.Name);
                            break;

                        case ErrArgKindEnum.Str:
                            str = errArg.Str;
                            break;

                        case ErrArgKindEnum.PredefName:
                            str = ErrName(NameManager.GetPredefinedName(errArg.PredefinedName));
                            break;

                        case ErrArgKindEnum.NameNode:
                            str = ErrNameNode(errArg.BaseNode);
                            idErr = iErr;
                            break;

                        case ErrArgKindEnum.TypeNode:
                            str = ErrTypeNode(errArg.TypeNode.AsTYPEBASE);
                            idErr = iErr;
                            break;

                        case ErrArgKindEnum.Ptr:
                            str = errArg.Ptr.ToString();
                            break;

                        case ErrArgKindEnum.SymWithType:
                            SubstContext pctx = new SubstContext(
                                errArg.SymWithType.AggTypeSym, null, SubstTypeFlagsEnum.NormNone);

                            str = ErrSym(errArg.SymWithType.Sym, pctx, true);
                            idErr = iErr;
                            break;

                        case ErrArgKindEnum.MethWithInst:
                            SubstContext pctx2 = new SubstContext(
                                errArg.MethPropWithInst.AggTypeSym, errArg.MethPropWithInst.TypeArguments,
                                SubstTypeFlagsEnum.NormNone);

                            str = ErrSym(errArg.MethPropWithInst.Sym, pctx2, true);
                            idErr = iErr;
                            break;

                        default:
                            continue;
                    }

                    if ((errArg.ErrorArgumentFlags & ErrArgFlagsEnum.Unique) == 0)
                    {
                        idErr = -1;
                    }
                    else if (idErr >= 0)
                        ciErrUnique++;

                    rgszText[cszText] = str;
                    cszText++;

                    rgiErr[cszTextUniq] = idErr;
                    cszTextUniq++;
                }
            }

            // for each unique symbol, see if we need following location info
            //
            int cszUniq = cszText;  //local variable for count of strings (we shrink the array when need be).

            if (ciErrUnique > 1)
            {
                string[] rgszTextBak = new string[cszUniq];
                Array.Copy(rgszText, rgszTextBak, cszUniq);

                // for each unique symbol, see if we need following location info
                //
                for (int i = 0; i < cszUniq; i++)
                {
                    if (rgiErr[i] >= 0 && rgszTextBak[i] == rgszText[i])
                    {
                        ErrArg errArg = errArgs[rgiErr[i]];
                        SYM symErr = null;
                        BASENODE nodeErr = null;
                        bool isSource = false;
                        bool needLocation = false;

                        switch (errArg.ErrorArgumentKind)
                        {
                            case ErrArgKindEnum.Ptr:
                                continue;

                            case ErrArgKindEnum.Sym:
                                symErr = errArg.Sym;
                                break;

                            case ErrArgKindEnum.NameNode:
                                nodeErr = errArg.NameNode;
                                break;

                            case ErrArgKindEnum.TypeNode:
                                nodeErr = errArg.TypeNode;
                                break;

                            case ErrArgKindEnum.SymWithType:
                                symErr = errArg.SymWithType.Sym;
                                break;

                            case ErrArgKindEnum.MethWithInst:
                                symErr = errArg.MethPropWithInst.Sym;
                                break;

                            default:
                                continue;
                        }

                        // look through everything after the current entry
                        // only look at entries with Unique string text set

                        for (int j = i + 1; j < cszUniq; j++)
                        {
                            if (rgiErr[j] >= 0 &&
                                ((errArg.ErrorArgumentFlags & ErrArgFlagsEnum.Unique) != 0) &&
                                (string.Compare(rgszText[i], rgszText[j]) == 0))
                            {
                                if (rgszTextBak[j] != rgszText[j])
                                {
                                    needLocation = true;
                                }
                                else
                                {
                                    ErrArg errArg2 = errArgs[rgiErr[j]];
                                    SYM symErr2 = null;
                                    BASENODE nodeErr2 = null;

                                    switch (errArg2.ErrorArgumentKind)
                                    {
                                        case ErrArgKindEnum.Ptr:
                                            continue;

                                        case ErrArgKindEnum.Sym:
                                            symErr2 = errArg2.Sym;
                                            break;

                                        case ErrArgKindEnum.NameNode:
                                            nodeErr2 = errArg2.NameNode;
                                            break;

                                        case ErrArgKindEnum.TypeNode:
                                            nodeErr2 = errArg2.TypeNode;
                                            break;

                                        case ErrArgKindEnum.SymWithType:
                                            symErr2 = errArg2.SymWithType.Sym;
                                            break;

                                        case ErrArgKindEnum.MethWithInst:
                                            symErr2 = errArg2.MethPropWithInst.Sym;
                                            break;

                                        default:
                                            continue;
                                    }

                                    if (symErr2 != symErr || nodeErr2 != nodeErr || needLocation)
                                    {
                                        rgszTextBak[j] = ErrStrWithLoc(rgszText[j], symErr2, nodeErr2, out isSource);
                                        if (isSource)
                                            errArg2.ErrorArgumentFlags |= ErrArgFlagsEnum.Ref;

                                        needLocation = true;
                                    }
                                }
                            }
                        }
                        if (needLocation)
                        {
                            rgszTextBak[i] = ErrStrWithLoc(rgszText[i], symErr, nodeErr, out isSource);
                            if (isSource)
                                errArg.ErrorArgumentFlags |= ErrArgFlagsEnum.Ref;
                        }
                    }
                }
                rgszText = rgszTextBak;
            }

            ErrArg[] errArray = new ErrArg[rgszText.Length];
            for (int i = 0; i < rgszText.Length; i++)
            {
                errArray[i] = new ErrArg(rgszText[i]);
            }

            CError errObj;

            if (!string.IsNullOrEmpty(errText))
            {
                if (!Controller.CreateError(errKind, errText, out errObj))
                    return null;
            }
            else if (excp != null)
            {
                if (!Controller.CreateError(errKind, excp, out errObj))
                    return null;
            }
            else
            {
                if (!Controller.CreateError(csuId, errArray, out errObj, warnOverride))
                    return null;
            }

            AddLocationsToCError(errObj, errLoc, errArgs);

            return errObj;
        }

        internal void AddLocationsToCError(CError errObj, ERRLOC errLoc, ErrArg[] errArgs)
        {
            if (errObj == null)
                return;

            // The single locus for a CSError
            //
            if (errLoc != null)
                AddLocationToError(errObj, errLoc);

            // For each error argument that is a "location" ref, add it as an
            // additional location.
            //
            if (errArgs == null || errArgs.Length == 0)
                return;

            for (int i = 0; i < errArgs.Length; i++)
            {
                ErrArg errorArgument = errArgs[i];

                if ((errorArgument.ErrorArgumentFlags & ErrArgFlagsEnum.Ref) != 0)
                {
                    switch ((errorArgument).ErrorArgumentKind)
                    {
                        case ErrArgKindEnum.Sym:
                            AddRelatedSymLoc(errObj, errorArgument.Sym);
                            break;

                        case ErrArgKindEnum.LocNode:
                            AddLocationToError(errObj, new ERRLOC(MainSymbolManager, errorArgument.LocNode, OptionManager.FullPaths));
                            break;

                        case ErrArgKindEnum.NameNode:
                            AddLocationToError(errObj, new ERRLOC(MainSymbolManager, errorArgument.NameNode, OptionManager.FullPaths));
                            break;

                        case ErrArgKindEnum.TypeNode:
                            AddLocationToError(errObj, new ERRLOC(MainSymbolManager, errorArgument.TypeNode, OptionManager.FullPaths));
                            break;

                        case ErrArgKindEnum.SymWithType:
                            AddRelatedSymLoc(errObj, errorArgument.SymWithType.Sym);
                            break;

                        case ErrArgKindEnum.MethWithInst:
                            AddRelatedSymLoc(errObj, errorArgument.MethPropWithInst.Sym);
                            break;
                    }
                }
            }
        }

        internal CError MakeErrorTreeArgs(BASENODE node, ERRORKIND errKind, string errText, Exception excp, CSCERRID id, params ErrArg[] args)
        {
            if (node != null)
            {
                ERRLOC errLoc = new ERRLOC(MainSymbolManager, node, OptionManager.FullPaths);

                return MakeErrorLocArgs(errLoc, errKind, errText, excp, id, args, false);
            }
            else
            {
                return MakeErrorLocArgs(null, errKind, errText, excp, id, args, false);
            }
        }

        internal CError MakeError(BASENODE tree, CSCERRID id, params ErrArg[] args)
        {
            return MakeErrorTreeArgs(tree, ERRORKIND.NONE, null, null, id, args);
        }

        internal CError MakeError(ERRLOC loc, CSCERRID id, params ErrArg[] args)
        {
            return MakeErrorLocArgs(loc, ERRORKIND.NONE, null, null, id, args, false);
        }

        public virtual void ErrorLocArgs(ERRLOC loc, CSCERRID id, params ErrArg[] args)
        {
            SubmitError(MakeErrorLocArgs(loc, ERRORKIND.NONE, null, null, id, args, false));
        }

        internal void ErrorTreeArgs(BASENODE node, CSCERRID id, params ErrArg[] args)
        {
            SubmitError(MakeErrorTreeArgs(node, ERRORKIND.NONE, null, null, id, args));
        }

        internal void Error(BASENODE node, CSCERRID id, params ErrArg[] args)
        {
            ErrorTreeArgs(node, id, args);
        }

        internal void Error(ERRLOC loc, CSCERRID id, params ErrArg[] args)
        {
            ErrorLocArgs(loc, id, args);
        }

        internal void Error(CSCERRID id, params ErrArg[] args)
        {
            ErrorLocArgs(null, id, args);
        }

        internal void Error(ERRLOC loc, ERRORKIND kind, Exception excp, params ErrArg[] errArgs)
        {
            SubmitError(MakeErrorLocArgs(loc, kind, null, excp, CSCERRID.Invalid, errArgs, false));
        }

        internal void Error(BASENODE node, ERRORKIND kind, Exception excp, params ErrArg[] errArgs)
        {
            if (node != null)
            {
                ERRLOC loc = new ERRLOC(MainSymbolManager, node, OptionManager.FullPaths);
                Error(loc, kind, excp);
            }
            else
            {
                Error(kind, excp);
            }
        }

        internal void Error(ERRORKIND kind, Exception excp)
        {
            Error((ERRLOC)null, kind, excp);
        }

        internal void Error(ERRLOC loc, ERRORKIND kind, string msg, params ErrArg[] errArgs)
        {
            SubmitError(MakeErrorLocArgs(loc, kind, msg, null, CSCERRID.Invalid, errArgs, false));
        }

        internal void Error(BASENODE node, ERRORKIND kind, string msg, params ErrArg[] errArgs)
        {
            if (node != null)
            {
                ERRLOC loc = new ERRLOC(MainSymbolManager, node, OptionManager.FullPaths);
                Error(loc, kind, msg, errArgs);
            }
            else
            {
                Error(kind, msg);
            }
        }

        internal void Error(ERRORKIND kind, string msg)
        {
            Error((ERRLOC)null, kind, msg);
        }

        internal void ErrorRef(BASENODE tree, CSCERRID id, params ErrArgRef[] args)
        {
            ErrorTreeArgs(tree, id, args);
        }

        internal void ErrAppendString(string str)
        {
            if (str == null)
                return;

            ErrorBuffer.Append(str);
        }

        internal void ErrAppendChar(char ch)
        {
            ErrorBuffer.Append(ch);
        }

        internal void ErrAppendPrintf(string format, params object[] args)
        {
            ErrorBuffer.AppendFormat(format, args);
        }

        internal void ErrAppendId(ResNo resNo)
        {
            string str;
            Exception exception = null;
            if (CResources.GetString(resNo, out str, out exception) && !String.IsNullOrEmpty(str))
            {
                ErrorBuffer.Append(str);
            }
            else
            {
                ErrorBuffer.AppendFormat("{0}", resNo);
            }
        }

        /// <remarks>
        /// Explicitly defining CSCERRID as the type of the argument in order to use overloading
        ///  to access different localized string resources depending on the type.
        /// </remarks>
        internal void ErrAppendId(CSCERRID eid)
        {
            ErrAppendId(CSCErrorInfo.Manager.GetResourceNumber(eid));
        }
        #region COMPILER.ErrAppendSym members
        internal void ErrAppendSym(SYM sym, SubstContext context, bool fArgs)
        {
            if (sym.IsTYPESYM && context != null)
            {
                if (!context.FNop())
                {
                    sym = MainSymbolManager.SubstType(sym as TYPESYM, context);
                }
                context = null;
            }

            switch (sym.Kind)
            {
                case SYMKIND.NSDECLSYM:
                    ErrAppendSym(((NSDECLSYM)sym).NamespaceSym, null, true);
                    break;

                case SYMKIND.EXTERNALIASSYM:
                    ErrAppendName(sym.Name);
                    break;

                case SYMKIND.ALIASSYM:
                    ErrAppendName(sym.Name);
                    break;

                case SYMKIND.GLOBALATTRSYM:
                    ErrAppendName(sym.Name);
                    break;

                case SYMKIND.AGGDECLSYM:
                    ErrAppendSym(((AGGDECLSYM)sym).AggSym, context, true);
                    break;

                case SYMKIND.AGGSYM:
                    {
                        // If there's a nice name, use that.
                        string niceAggName = BSYMMGR.GetNiceName(sym as AGGSYM);
                        if (niceAggName != null)
                        {
                            ErrAppendString(niceAggName);
                            return;
                        }

                        ErrAppendParentSym(sym, context);
                        ErrAppendName(sym.Name);
                        ErrAppendTypeParameters(((AGGSYM)sym).TypeVariables, context, true);
                        break;
                    }

                case SYMKIND.AGGTYPESYM:
                    {
                        // If there's a nice name, use that.
                        string niceAggName = BSYMMGR.GetNiceName(((AGGTYPESYM)sym).GetAggregate());
                        if (niceAggName != null)
                        {
                            ErrAppendString(niceAggName);
                        }
                        else
                        {
                            if (((AGGTYPESYM)sym).OuterTypeSym != null)
                            {
                                ErrAppendSym(((AGGTYPESYM)sym).OuterTypeSym, context, true);
                                ErrAppendChar('.');
                            }
                            else
                            {
                                ErrAppendParentSym(((AGGTYPESYM)sym).GetAggregate(), context);
                            }
                            ErrAppendName(((AGGTYPESYM)sym).GetAggregate().Name);
                        }
                        ErrAppendTypeParameters(((AGGTYPESYM)sym).TypeArguments, context, true);
                        break;
                    }

                case SYMKIND.METHSYM:
                    ErrAppendMethod(sym as METHSYM, context, fArgs);
                    break;

                case SYMKIND.PROPSYM:
                    ErrAppendProperty(sym as PROPSYM, context);
                    break;

                case SYMKIND.EVENTSYM:
                    ErrAppendEvent(sym as EVENTSYM, context);
                    break;

                case SYMKIND.NSAIDSYM:
                case SYMKIND.NSSYM:
                    if (sym.Kind == SYMKIND.NSAIDSYM)
                    {
                        int assemblyId = ((NSAIDSYM)sym).GetAssemblyID();
                        sym = ((NSAIDSYM)sym).NamespaceSym;
                        if (assemblyId != BSYMMGR.kaidGlobal)
                        {
                            ErrAppendSym(MainSymbolManager.GetSymForAid(assemblyId), null, true);
                            if (sym == MainSymbolManager.RootNamespaceSym)
                            {
                                break;
                            }
                            ErrAppendChar(':');
                            ErrAppendChar(':');
                        }
                    }
                    if (sym == MainSymbolManager.RootNamespaceSym)
                    {
                        ErrAppendId(ResNo.CSCSTR_GlobalNamespace);
                    }
                    else
                    {
                        ErrAppendParentSym(sym, null);
                        ErrAppendName(sym.Name);
                    }
                    break;

                case SYMKIND.MEMBVARSYM:
                    ErrAppendParentSym(sym, context);
                    ErrAppendName(sym.Name);
                    break;

                case SYMKIND.TYVARSYM:
                    if (sym.Name == null)
                    {
                        if ((sym as TYVARSYM).IsMethodTypeVariable)
                            ErrAppendChar('!');

                        ErrAppendChar('!');
                        ErrAppendPrintf("{0:d}", (sym as TYVARSYM).TotalIndex);
                    }
                    else
                    {
                        ErrAppendName(sym.Name);
                    }
                    break;

                case SYMKIND.INFILESYM:
                case SYMKIND.MODULESYM:
                case SYMKIND.OUTFILESYM:
                case SYMKIND.LOCVARSYM:
                case SYMKIND.LABELSYM:
                    ErrAppendName(sym.Name);
                    break;

                case SYMKIND.ERRORSYM:
                    if (sym.ParentSym != null)
                    {
                        ErrAppendParentSym(sym, context);
                        ErrAppendName(((ERRORSYM)sym).ErrorName);
                        ErrAppendTypeParameters(((ERRORSYM)sym).TypeArguments, context, true);
                    }
                    else
                    {
                        ErrAppendId(ResNo.CSCSTR_ERRORSYM);
                    }
                    break;

                case SYMKIND.NULLSYM:
                    ErrAppendId(ResNo.CSCSTR_NULL);
                    break;

                case SYMKIND.ANONMETHSYM:
                    ErrAppendId(ResNo.CSCSTR_AnonMethod);
                    break;

                case SYMKIND.LAMBDAEXPRSYM:
                    ErrAppendId(ResNo.CSCSTR_LambdaExpression);
                    break;

                case SYMKIND.METHGRPSYM:
                    ErrAppendId(ResNo.CSCSTR_MethodGroup);
                    break;

                case SYMKIND.ARRAYSYM:
                    {
                        TYPESYM pts = sym as TYPESYM;
                        for (; pts != null && pts.IsARRAYSYM; pts = ((ARRAYSYM)pts).ElementTypeSym);
                        if (pts == null)
                            break;
                        ErrAppendSym(pts, context, true);
                        pts = sym as TYPESYM;
                        while (pts != null && pts.IsARRAYSYM)
                        {
                            int rank = ((ARRAYSYM)pts).Rank;
                            ErrAppendChar('[');
                            if (rank > 1)
                                ErrAppendChar('*');

                            for (int i = rank; i > 1; i--)
                            {
                                ErrAppendChar(',');
                                ErrAppendChar('*');
                            }
                            ErrAppendChar(']');

                            pts = ((ARRAYSYM)pts).ElementTypeSym;
                        }
                        break;
                    }

                case SYMKIND.VOIDSYM:
                    ErrAppendName(NameManager.KeywordName(TOKENID.VOID));
                    break;

                case SYMKIND.PARAMMODSYM:
                    if (((PARAMMODSYM)sym).IsRef)
                    {
                        ErrAppendString("ref ");
                    }
                    else
                    {
                        ErrAppendString("out ");
                    }
                    ErrAppendSym(((PARAMMODSYM)sym).ParamTypeSym, context, true);
                    break;

                case SYMKIND.MODOPTTYPESYM:
                    ErrAppendSym(((MODOPTTYPESYM)sym).BaseTypeSym, context, true);
                    break;

                case SYMKIND.PTRSYM:
                    ErrAppendSym(((PTRSYM)sym).BaseTypeSym, context, true);
                    ErrAppendChar('*');
                    break;

                case SYMKIND.NUBSYM:
                    ErrAppendSym(((NUBSYM)sym).BaseTypeSym, context, true);
                    ErrAppendChar('?');
                    break;

                case SYMKIND.FWDAGGSYM:
                case SYMKIND.FAKEMETHSYM:
                case SYMKIND.UNITSYM:
                default:
                    break;
            }
        }
        #endregion

        internal void ErrAppendName(string name)
        {
            if (name == NameManager.GetPredefinedName(PREDEFNAME.INDEXERINTERNAL))
            {
                ErrAppendString("this");
            }
            else
            {
                ErrAppendString(name);
            }
        }

        internal void ErrAppendNameNode(BASENODE name)
        {
            NAMENODE lhs;

            if (name.PrevNode != null && name.PrevNode.AsANYNAME != null)
            {
                lhs = name.PrevNode.AsANYNAME;
                ErrAppendNameNode(lhs);

                if (lhs.Kind == NODEKIND.ALIASNAME)
                {
                    //Note that we use :: here because we want to wrap the error
                    //back in the way that it was earlier.  Alias names are
                    //the only thing in the language that use ::
                    ErrorBuffer.Append("::");
                }
                else
                {
                    ErrorBuffer.Append('.');
                }
            }

            switch (name.Kind)
            {
                case NODEKIND.NAME:
                    ErrAppendName(name.AsSingleName.Name);
                    break;
                case NODEKIND.ALIASNAME:
                    ErrAppendName(name.AsSingleName.Name);
                    break;
                case NODEKIND.GENERICNAME:
                    ErrAppendName(name.AsANYNAME.Name);
                    ErrAppendString("<...>");
                    break;
                case NODEKIND.OPENNAME:
                    ErrAppendName(((OPENNAMENODE)name).Name);
                    ErrAppendChar('<');
                    int count = ((OPENNAMENODE)name).CountOfBlankParameters;
                    while (--count > 0)
                    {
                        ErrAppendChar(',');
                    }
                    ErrAppendChar('>');
                    break;
                case NODEKIND.DOT:
                    BASENODE lhs2 = name.AsDOT.Operand1;
                    while (lhs2.Kind == NODEKIND.DOT)
                    {
                        lhs2 = lhs2.AsDOT.Operand1;
                    }

                    if (lhs2.AsANYNAME.Name != NameManager.GetPredefinedName(PREDEFNAME.EMPTY))
                    {
                        ErrAppendNameNode(lhs2.AsANYNAME);
                    }
                    do
                    {
                        lhs2 = lhs2.ParentNode;
                        if (lhs2.IsDoubleColon)
                        {
                            ErrAppendString("::");
                        }
                        else
                        {
                            ErrAppendChar('.');
                        }
                        ErrAppendNameNode(lhs2.AsDOT.Operand2);
                    } while (lhs2 != name);
                    break;
                default:
                    DebugUtil.VsFail("Bad node");
                    break;
            }
        }

        internal void ErrAppendParamList(TypeArray types, bool isVarargs, bool isParamArray)
        {
            if (types == null)
                return;

            for (int i = 0; i < types.Count; i++)
            {
                if (i > 0)
                    ErrAppendString(", ");

                if (isParamArray && i == types.Count - 1)
                    ErrAppendString("params ");

                ErrAppendSym(types[i], null, true);
            }
            if (isVarargs)
            {
                if (types.Count != 0)
                    ErrAppendString(", ");

                ErrAppendString("...");
            }
        }

        internal void ErrAppendTypeNode(TYPEBASENODE type)
        {
            switch (type.Kind)
            {
                case NODEKIND.NAMEDTYPE:
                    ErrAppendNameNode(((NAMEDTYPENODE)type).NameNode);
                    break;
                case NODEKIND.PREDEFINEDTYPE:
                    ErrAppendString(BSYMMGR.GetNiceName(((PREDEFINEDTYPENODE)type).Type));
                    break;
                case NODEKIND.ARRAYTYPE:
                    ErrAppendTypeNode(((ARRAYTYPENODE)type).ElementTypeNode);
                    ErrAppendChar('[');
                    for (int dim = ((ARRAYTYPENODE)type).Dimensions; --dim > 0; )
                    {
                        ErrAppendChar(',');
                    }
                    ErrAppendChar(']');
                    break;
                case NODEKIND.OPENTYPE:
                    ErrAppendNameNode(((OPENTYPENODE)type).NameNode);
                    break;
                case NODEKIND.POINTERTYPE:
                    ErrAppendTypeNode(((POINTERTYPENODE)type).ElementTypeNode);
                    ErrAppendChar('*');
                    break;
                case NODEKIND.NULLABLETYPE:
                    ErrAppendChar('?');
                    break;
            }
        }

        internal string ErrStrWithLoc(string strBase, SYM sym, BASENODE node, out bool isSource)
        {
            isSource = false;
            if (node == null)
            {
                if (sym == null)
                    return strBase;
                node = sym.GetSomeParseTree();
            }

            ERRLOC errLoc;

            if (node == null)
            {
                INFILESYM infileSym = sym.GetSomeInputFile();
                if (infileSym == null)
                    return strBase;
                errLoc = new ERRLOC(infileSym, OptionManager.FullPaths);
            }
            else
            {
                errLoc = new ERRLOC(MainSymbolManager, node, OptionManager.FullPaths);
                isSource = true;
            }

            int startIndexBuffer = ErrorBufferStart;

            ErrAppendString(strBase);
            ErrAppendString(" [");
            ErrAppendString(errLoc.SourceMapFileName);
            if (errLoc.MappedLineIndex >= 0)
            {
                ErrAppendPrintf("{0:d}", errLoc.MappedLineIndex + 1);
            }
            ErrAppendChar(']');

            return FlushErrorBuffer(startIndexBuffer);
        }

        internal void ErrAppendParentSym(SYM sym, SubstContext context)
        {
            if (sym == null)
                return;
            PARENTSYM parentSym = sym.ParentSym;
            if (parentSym == null)
                return;

            if (parentSym.IsNSAIDSYM)
            {
                int assemblyId = ((NSAIDSYM)parentSym).GetAssemblyID();
                parentSym = ((NSAIDSYM)parentSym).NamespaceSym;

                if (assemblyId != BSYMMGR.kaidGlobal)
                {
                    ErrAppendSym(MainSymbolManager.GetSymForAid(assemblyId), null, true);
                    ErrAppendChar(':');
                    ErrAppendChar(':');
                }
            }

            if (parentSym == MainSymbolManager.RootNamespaceSym)
                return;

            // substitute for the type variables (but not in namespaces!)
            if (context != null && !context.FNop())
            {
                if (parentSym is AGGSYM && ((AGGSYM)parentSym).AllTypeVariables.Count > 0)
                {
                    parentSym = MainSymbolManager.SubstType(((AGGSYM)parentSym).GetThisType(), context);
                }
            }

            ErrAppendSym(parentSym, null, true);
            ErrAppendChar('.');
        }

        internal void ErrAppendMethodParentSym(METHSYM sym, SubstContext context, out TypeArray substMethTyParams)
        {
            substMethTyParams = null;
            ErrAppendParentSym(sym, context);
        }

        internal void ErrAppendTypeParameters(TypeArray types, SubstContext context, bool forClass)
        {
            if (types != null && types.Count > 0)
            {
                ErrAppendChar('<');
                ErrAppendSym(types[0], context, true);
                for (int i = 1; i < types.Count; i++)
                {
                    ErrAppendString(",");
                    ErrAppendSym(types[i], context, true);
                }
                ErrAppendChar('>');
            }
        }

        internal void ErrAppendMethod(METHSYM methSym, SubstContext context, bool fArgs)
        {
            SYM errorSym = null;

            if (methSym.IsExplicitImplementation && methSym.SlotSymWithType.Sym != null)
            {
                ErrAppendParentSym(methSym, context);
                errorSym = MainSymbolManager.SubstType(
                    methSym.SlotSymWithType.AggTypeSym, context);

                SubstContext subContext = new SubstContext(
                    errorSym as AGGTYPESYM, null, SubstTypeFlagsEnum.NormNone);
                ErrAppendSym(methSym.SlotSymWithType.Sym, subContext, fArgs);
            }
            else if (methSym.IsPropertyAccessor)
            {
                PROPSYM propSym = methSym.PropertySym;
                ErrAppendSym(propSym, context, true);
                if (propSym.GetMethodSym == methSym)
                {
                    ErrAppendString(".get");
                }
                else
                {
                    ErrAppendString(".set");
                }
            }
            else if (methSym.IsEventAccessor)
            {
                EVENTSYM eventSym = methSym.EventSym;
                ErrAppendSym(eventSym, context, true);
                if (eventSym.AddMethodSym == methSym)
                {
                    ErrAppendString(".add");
                }
                else
                {
                    ErrAppendString(".remove");
                }
            }
            else
            {
                TypeArray substMethTypeParams = null;
                ErrAppendMethodParentSym(methSym, context, out substMethTypeParams);
                if (methSym.IsCtor)
                {
                    ErrAppendName(methSym.ClassSym.Name);
                }
                else if (methSym.IsDtor)
                {
                    ErrAppendChar('~');
                    ErrAppendName(methSym.ClassSym.Name);
                }
                else if (methSym.IsConversionOperator)
                {
                    ErrAppendString(methSym.IsImplicit ? "implicit" : "explicit");
                    ErrAppendString(" operator ");
                    ErrAppendSym(methSym.ReturnTypeSym, context, true);
                }
                else if (methSym.IsOperator)
                {
                    ErrAppendString("operator ");
                    string tokenText = CParser.GetTokenInfo(
                        CParser.GetOperatorInfo(ClsDeclRec.OperatorOfName(methSym.Name)).TokenID)
                        .Text;
                    if (tokenText[0] == 0)
                    {
                        if (methSym.Name == NameManager.GetPredefinedName(PREDEFNAME.OPEQUALS))
                        {
                            tokenText = "equals";
                        }
                        else
                        {
                            tokenText = "compare";
                        }
                    }
                    ErrAppendString(tokenText);
                }
                else if (methSym.IsExplicitImplementation)
                {
                    if (methSym.ExpImplErrorSym != null)
                    {
                        ErrAppendSym(methSym.ExpImplErrorSym, context, fArgs);
                    }
                    else
                    {
                        ErrAppendNameNode((methSym.ParseTreeNode as METHODNODE).NameNode);
                    }
                }
                else
                {
                    ErrAppendName(methSym.Name);
                }
                if (substMethTypeParams == null)
                {
                    ErrAppendTypeParameters(methSym.TypeVariables, context, false);
                }
                if (fArgs)
                {
                    ErrAppendChar('(');
                    if (!CheckBogusNoEnsure(methSym))
                        ErrAppendParamList(MainSymbolManager.SubstTypeArray(methSym.ParameterTypes, context), methSym.IsVarargs, methSym.IsParameterArray);
                    ErrAppendChar(')');
                }
            }
        }

        internal void ErrAppendIndexer(INDEXERSYM indexer, SubstContext pctx)
        {
            ErrAppendString("this[");
            ErrAppendParamList(MainSymbolManager.SubstTypeArray(indexer.ParameterTypes, pctx), false, indexer.IsParameterArray);
            ErrAppendChar(']');
        }

        internal void ErrAppendProperty(PROPSYM propSym, SubstContext context)
        {
            ErrAppendParentSym(propSym, context);
            if (propSym.IsExplicitImplementation && propSym.SlotSymWithType.Sym != null)
            {
                SubstContext pctx = new SubstContext(
                    MainSymbolManager.SubstType(propSym.SlotSymWithType.AggTypeSym, context) as AGGTYPESYM, null, SubstTypeFlagsEnum.NormNone);

                ErrAppendSym(propSym.SlotSymWithType.Sym, pctx, true);
            }
            else if (propSym.IsExplicitImplementation)
            {
                if (propSym.ExpImplErrorSym != null)
                {
                    ErrAppendSym(propSym.ExpImplErrorSym, context, false);
                }
                else
                {
                    ErrAppendNameNode(propSym.ParseTreeNode.AsANYPROPERTY.NameNode);
                }
                if (propSym.IsIndexer)
                {
                    ErrAppendChar('.');
                    ErrAppendIndexer(propSym.AsINDEXERSYM, context);
                }
            }
            else if (propSym.IsIndexer)
            {
                ErrAppendIndexer(propSym.AsINDEXERSYM, context);
            }
            else
            {
                ErrAppendName(propSym.Name);
            }
        }

        internal void ErrAppendEvent(EVENTSYM sym, SubstContext context)
        {
            ErrAppendParentSym(sym, context);
            if (sym.SlotEventWithType.Sym != null && sym.IsExpImpl)
            {
                SubstContext pctx = new SubstContext(
                    MainSymbolManager.SubstType(sym.SlotEventWithType.AggTypeSym, context) as AGGTYPESYM, null, SubstTypeFlagsEnum.NormNone);

                ErrAppendSym(sym.SlotEventWithType.EventSym, pctx, true);
            }
            else if (sym.IsExpImpl)
            {
                ErrAppendNameNode(((PROPERTYNODE)sym.ParseTreeNode).NameNode);
            }
            else
            {
                ErrAppendName(sym.Name);
            }
        }

        internal string ErrId(CSCERRID id)
        {
            return id.ToString();
        }

        internal string ErrId(ResNo resNo)
        {
            string errorStringResource; Exception exception = null;
            if (CResources.GetString(resNo, out errorStringResource, out exception))
            {
                return errorStringResource;
            }
            return String.Format("{0}", resNo);
        }

        internal string ErrSym(SYM sym, SubstContext context, bool fArgs)
        {
            int startIndexBuffer = ErrorBufferStart;
            ErrAppendSym(sym, context, fArgs);
            return FlushErrorBuffer(startIndexBuffer);
        }

        internal string ErrName(string name)
        {
            int startIndexBuffer = ErrorBufferStart;
            ErrAppendName(name);
            return FlushErrorBuffer(startIndexBuffer);
        }

        internal string ErrNameNode(BASENODE node)
        {
            int startIndexBuffer = ErrorBufferStart;
            ErrAppendNameNode(node);
            return FlushErrorBuffer(startIndexBuffer);
        }

        internal string ErrSK(SYMKIND sk)
        {
            ResNo ids;
            string errorStringResourceToReturn;
            switch (sk)
            {
                case SYMKIND.METHSYM:
                    ids = ResNo.CSCSTR_SK_METHOD;
                    break;

                case SYMKIND.NUBSYM:
                case SYMKIND.AGGSYM:
                case SYMKIND.AGGTYPESYM:
                    ids = ResNo.CSCSTR_SK_CLASS;
                    break;

                case SYMKIND.NSSYM:
                    ids = ResNo.CSCSTR_SK_NAMESPACE;
                    break;

                case SYMKIND.MEMBVARSYM:
                    ids = ResNo.CSCSTR_SK_FIELD;
                    break;

                case SYMKIND.LOCVARSYM:
                    ids = ResNo.CSCSTR_SK_VARIABLE;
                    break;

                case SYMKIND.PROPSYM:
                    ids = ResNo.CSCSTR_SK_PROPERTY;
                    break;

                case SYMKIND.EVENTSYM:
                    ids = ResNo.CSCSTR_SK_EVENT;
                    break;

                case SYMKIND.TYVARSYM:
                    ids = ResNo.CSCSTR_SK_TYVAR;
                    break;

                case SYMKIND.ALIASSYM:
                    ids = ResNo.CSCSTR_SK_ALIAS;
                    break;

                case SYMKIND.EXTERNALIASSYM:
                    ids = ResNo.CSCSTR_SK_EXTERNALIAS;
                    break;

                case SYMKIND.NSAIDSYM:
                    DebugUtil.VsFail("Illegal sk");
                    ids = ResNo.CSCSTR_SK_ALIAS;
                    break;

                default:
                    DebugUtil.VsFail("impossible sk");
                    ids = ResNo.CSCSTR_AK_UNKNOWN;
                    break;
            }

            Exception exception = null;
            if (CResources.GetString(ids, out errorStringResourceToReturn, out exception))
            {
                return errorStringResourceToReturn;
            }
            else
            {
                return null;
            }
        }

        internal string ErrAggKind(AggKindEnum ak)
        {
            ResNo ids;

            switch (ak)
            {
                case AggKindEnum.Class:
                    ids = ResNo.CSCSTR_AK_CLASS;
                    break;

                case AggKindEnum.Delegate:
                    ids = ResNo.CSCSTR_AK_DELEGATE;
                    break;

                case AggKindEnum.Interface:
                    ids = ResNo.CSCSTR_AK_INTERFACE;
                    break;

                case AggKindEnum.Struct:
                    ids = ResNo.CSCSTR_AK_STRUCT;
                    break;

                case AggKindEnum.Enum:
                    ids = ResNo.CSCSTR_AK_ENUM;
                    break;

                default:
                    ids = ResNo.CSCSTR_AK_UNKNOWN;
                    break;
            }
            return ErrId(ids);
        }

        internal string ErrTypeNode(TYPEBASENODE type)
        {
            int startIndexBuffer = ErrorBufferStart;
            ErrAppendTypeNode(type);
            return FlushErrorBuffer(startIndexBuffer);
        }

        internal string ErrAccess(ACCESS acc)
        {
            StringBuilder buffer;
            switch (acc)
            {
                case ACCESS.PUBLIC:
                    return CParser.GetTokenInfo(TOKENID.PUBLIC).Text;

                case ACCESS.PROTECTED:
                    return CParser.GetTokenInfo(TOKENID.PROTECTED).Text;

                case ACCESS.INTERNAL:
                    return CParser.GetTokenInfo(TOKENID.INTERNAL).Text;

                case ACCESS.INTERNALPROTECTED:
                    buffer = new StringBuilder();
                    buffer.Append(CParser.GetTokenInfo(TOKENID.PROTECTED).Text).Append(' ')
                          .Append(CParser.GetTokenInfo(TOKENID.INTERNAL).Text);
                    return buffer.ToString();

                case ACCESS.PRIVATE:
                    return CParser.GetTokenInfo(TOKENID.PRIVATE).Text;
            }

            return string.Empty;
        }

        internal void NotifyHostOfBinaryFile(string filename)
        {
            // we do not support wrapping or notification of compiler outputs, all outputs are
            // handled by the shell
        }

        internal void NotifyHostOfMetadataFile(string filename)
        {
            // we do not support wrapping or notification of compiler outputs, all outputs are
            // handled by the shell
        }

        internal bool FAbortEarly(int prevCount, CErrorSuppression pes)
        {
            return prevCount != ErrorCount() || isCanceled;
        }

        internal bool FAbortCodeGen(int prevCount)
        {
            return !(prevCount == ErrorCount());
        }

        internal bool FAbortOutFile()
        {
            return !(Controller.CountOfReportedErrors == 0);
        }

        internal int ErrorCount()
        {
            return Controller.CountOfReportedErrors - Controller.CountOfWarnsReportedAsErrors;
        }

        internal bool GetCheckedMode()
        {
            return OptionManager.CheckOverflow;
        }

        internal bool Compile(CCompileProgress progressSink)
        {
            bool s = false;
            try
            {
                CompileAll(progressSink);
                s = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                s = CleanUp(s);
            }
            return s;
        }

        internal bool ReportCompileProgress(CCompileProgress progressSink, int iFile, int iFileCount)
        {
            return ReportProgress(progressSink, COMPILE_PHASE_ENUM.COMPILE,
                                  iFile, iFileCount);
        }

        internal void PrepareAggregate(AGGSYM cls)
        {
            ClsDeclRec.PrepareAggregate(cls);
        }

        #region COMPILER.IsBuildingMSCORLIB members
        /// <summary>
        /// Is the output file being mscorlib.dll.
        /// </summary>
        internal bool IsBuildingMSCORLIB()
        {
            return GetReqPredefAgg(PREDEFTYPE.OBJECT, false).IsSource;
        }
        #endregion

        internal bool CheckForValidIdentifier(string str, bool isPreprocessorString, BASENODE tree, CSCERRID id, ErrArg errArg)
        {
            if (str == null
                || !NameManager.IsValidIdentifier(str, OptionManager.LangVersion, isPreprocessorString ?
                    CheckIdentifierFlagsEnum.Simple : CheckIdentifierFlagsEnum.Full))
            {
                Error(tree, id, errArg);
                return false;
            }
            return true;
        }

        internal DirectoryInfo CorSystemDirectoryInfo
        {
            get { return corSystemDirectoryInfo; }
        }

        internal string CorSystemDirectoryName
        {
            get
            {
                if (corSystemDirectoryInfo == null)
                    return null;

                return corSystemDirectoryInfo.FullName;
            }
        }

        internal List<DirectoryInfo> LibPathList
        {
            get
            {
                return libPathList;
            }
        }

        #region CorSystemDirectory member

        private DirectoryInfo corSystemDirectoryInfo;

        internal DirectoryInfo GetCorSystemDirectory()
        {
            Exception ex;
            if ((corSystemDirectoryInfo == null))
            {
                if (!IOUtil.CreateDirectoryInfo(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(typeof(object)).Location), out corSystemDirectoryInfo, out ex))
                {
                    string explanation = null;
                    if (ex != null)
                    {
                        explanation = ex.Message;
                    }
                    else
                    {
                        explanation = "internal compiler error";
                    }
                    corSystemDirectoryInfo = null;
                    Error(CSCERRID.ERR_CantGetCORSystemDir, new ErrArg(explanation));
                }
            }
            return corSystemDirectoryInfo;
        }

        #endregion

        private List<DirectoryInfo> libPathList = new List<DirectoryInfo>();

        internal OUTFILESYM GetFirstOutFile()
        {
            return MainSymbolManager.FileRootSym.FirstChildSym as OUTFILESYM;
        }

        internal OUTFILESYM GetManifestOutFile()
        {
            if (BuildAssembly)
            {
                for (OUTFILESYM outFileSym = GetFirstOutFile(); outFileSym != null; outFileSym = outFileSym.NextOutputFile())
                {
                    if (outFileSym.IsManifest)
                        return outFileSym;
                }
            }

            return null;
        }

        internal bool AddInputSet(CInputSet inputSet)
        {
            try
            {
                return AddInputSetWorker(inputSet);
            }
            catch (CSException csException)
            {
                Error(ERRORKIND.ERROR, csException);
            }
            return false;
        }

        internal bool AddInputSetWorker(CInputSet inputSet)
        {
            if ((inputSet.SourceFileDictionary.Count == 0) &&
                    string.IsNullOrEmpty(inputSet.OutputFileName))        //if we have source files, or if this is a netmodule, save the error for later
            {
                Error(CSCERRID.ERR_OutputNeedsName);
                return false;
            }

            OUTFILESYM outFileSym = null;
            INFILESYM infileSym = null;
            RESFILESYM resFileSym = null;

            outFileSym = GlobalSymbolManager.CreateOutFile(inputSet.OutputFileName, inputSet.Target, inputSet.MainClassName, inputSet.Win32ResourceFileInfo, inputSet.Win32IconFileInfo, inputSet.PDBFileName);
            outFileSym.SetFileInfo(inputSet.OutputFileInfo);
            outFileSym.ImageBaseAddress = inputSet.ImageBaseAddress;
            outFileSym.FileAlignment = inputSet.FileAlignment;
            buildAssembly |= outFileSym.IsManifest;
            outFileSym.SetModuleID(MainSymbolManager.AllocateAssemblyID(outFileSym));

            Dictionary<string, CSourceFileInfo> sourceFileDictionary = inputSet.SourceFileDictionary.Dictionary;
            foreach (KeyValuePair<string, CSourceFileInfo> entry in sourceFileDictionary)
            {
                infileSym = GlobalSymbolManager.CreateSourceFile(entry.Value.SearchName, outFileSym);
                if (infileSym != null)
                {
                    infileSym.SetFileInfo(entry.Value.FileInfo);
                }
            }

            Dictionary<string, CResourceFileInfo> resourceFileDictionary = inputSet.ResourceFileDictionary.Dictionary;
            foreach (KeyValuePair<string, CResourceFileInfo> entry in resourceFileDictionary)
            {
                string logicalFileName = entry.Value.LogicalName;
                if (string.IsNullOrEmpty(logicalFileName))
                {
                    logicalFileName = entry.Value.FileInfo.Name;
                }
                if (entry.Value.Embed)
                {
                    resFileSym = GlobalSymbolManager.CreateEmbeddedResourceFile(entry.Value.FileInfo, logicalFileName, entry.Value.Access);
                    if (resFileSym != null)
                    {
                        resFileSym.IsEmbedded = true;
                    }
                }
                else
                {
                    OUTFILESYM resourceFileHolderSym = GlobalSymbolManager.CreateOutFile(entry.Value.SearchName, TargetType.None, null, null, null, null);
                    resourceFileHolderSym.IsResource = true;
                    resFileSym = GlobalSymbolManager.CreateSeparateResourceFile(entry.Value.FileInfo, resourceFileHolderSym, logicalFileName, entry.Value.Access);
                    if (resFileSym != null)
                    {
                        resFileSym.IsEmbedded = false;
                    }
                }

                if (resFileSym == null)
                {
                    Error(CSCERRID.ERR_ResourceNotUnique, new ErrArg(entry.Value.LogicalName));
                }
            }
            return true;
        }

        internal INFILESYM FindAndAddMetadataFile(string file, int assemblyId, bool useFullName)
        {
            FileInfo fileInfo = null;
            INFILESYM infileSym = null;

            if (!OptionManager.NoStdLib)
            {
                // The standard libraries are added by AddStandardMetadata.
                string shortName = Path.GetFileName(file).ToLower();
                if (shortName == "mscorlib.dll" || shortName == "system.dll" || shortName == "system.core.dll")
                {
                    return null;
                }
            }

            if (SearchPathDual(GetSearchPath(), file, out fileInfo)
                || FindSpecialMetadataFile(file, out fileInfo))
            {
                string fileName = useFullName ? fileInfo.FullName : fileInfo.Name;
                if (fileName != null)
                {
                    infileSym = AddOneMetadataFile(fileName, assemblyId);
                    infileSym.SetFileInfo(fileInfo);

                    return infileSym;
                }
            }

            if (fileInfo != null && fileInfo.Attributes != (FileAttributes)(-1) && (fileInfo.Attributes & FileAttributes.Directory) != 0)
            {
                Error(CSCERRID.ERR_CantIncludeDirectory, new ErrArg(file));
            }
            else
            {
                //always report an error if we can't find a file
                Error(CSCERRID.ERR_NoMetadataFile, new ErrArg(file));
            }
            return null;
        }
        /// <summary>
        /// Searches all known system assemblies for a file by file name. 
        /// Used to resolve implicit references to such files (e.g. these assemblies
        ///  may not actually be installed at that path).
        /// </summary>
        private bool FindSpecialMetadataFile(string fileName, out FileInfo fileInfo)
        {
            fileInfo = null;
            if (String.IsNullOrEmpty(fileName)) return false;

            Assembly containingAssembly = null;
            switch (fileName.ToLower())
            {
                // Accessibility.dll
                case "accessibility.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(Accessibility.IAccessible));    // Accessibility.IAccessible
                    break;

                // Microsoft.Vsa.dll
                case "microsoft.vsa.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(Microsoft.Vsa.IVsaEngine));    // Microsoft.Vsa.IVsaEngine
                    break;

                // System.Configuration.dll
                case "system.configuration.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Configuration.Configuration));    // System.Configuration.Configuration
                    break;

                // System.Configuration.Install.dll
                case "system.configuration.install.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Configuration.Install.Installer));   // System.Configuration.Install.Installer
                    break;

                // System.Core.dll
                case "system.core.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Linq.Enumerable));    // System.Linq.Enumerable
                    break;

                // System.Data.dll
                case "system.data.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Data.DataTable));    // System.Data.DataTable
                    break;

                // System.Data.DataSetExtensions.dll
                case "system.data.datasetextensions.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Data.DataTableExtensions));    // System.Data.DataTableExtensions
                    break;

                // System.Data.Linq.dll
                case "system.data.linq.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Data.Linq.DataContext));    // System.Data.Linq.DataContext
                    break;

                // System.Data.OracleClient.dll
                case "system.data.oracleclient.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Data.OracleClient.OracleConnection));    // System.Data.OracleClient.OracleConnection
                    break;

                // System.Deployment.dll
                case "system.deployment.dll":
                    containingAssembly = Type.GetType("System.Deployment.Application.DeploymentServiceCom, System.Deployment, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")?.Assembly;
                    break;

                // System.DirectoryServices.dll
                case "system.directoryservices.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.DirectoryServices.DirectoryEntry));    // System.DirectoryServices.DirectoryEntry
                    break;

                // System.dll
                case "system.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Text.RegularExpressions.Regex));    // System.Text.RegularExpressions.Regex
                    break;

                // System.Drawing.Design.dll
                case "system.drawing.design.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Drawing.Design.BitmapEditor));    // System.Drawing.Design.BitmapEditor
                    break;

                // System.Drawing.dll
                case "system.drawing.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Drawing.Bitmap));    // System.Drawing.Bitmap
                    break;

                // System.EnterpriseServices.dll
                case "system.enterpriseservices.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.EnterpriseServices.ServiceDomain));    // System.EnterpriseServices.ServiceDomain
                    break;

                // System.Management.dll
                case "system.management.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Management.ManagementClass));    // System.Management.ManagementClass
                    break;

                // System.Messaging.dll
                case "system.messaging.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Messaging.Message));    // System.Messaging.Message
                    break;

                // System.Runtime.Serialization.dll
                case "system.runtime.serialization.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Runtime.Serialization.XmlObjectSerializer));    // System.Runtime.Serialization.XmlObjectSerializer
                    break;

                // System.Runtime.Serialization.Formatters.Soap.dll
                case "system.runtime.serialization.formatters.soap.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Runtime.Serialization.Formatters.Soap.SoapFormatter));    // System.Runtime.Serialization.Formatters.Soap.SoapFormatter
                    break;

                // System.ServiceModel.dll
                case "system.servicemodel.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.ServiceModel.ServiceHost));    // System.ServiceModel.ServiceHost
                    break;

                // System.ServiceModel.Web.dll
                case "system.servicemodel.web.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.ServiceModel.Web.WebServiceHost));    // System.ServiceModel.Web.WebServiceHost
                    break;

                // System.ServiceProcess.dll
                case "system.serviceprocess.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.ServiceProcess.ServiceController));    // System.ServiceProcess.ServiceController
                    break;

                // System.Transactions.dll
                case "system.transactions.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Transactions.Transaction));    // System.Transactions.Transaction
                    break;

                // System.Web.dll
                case "system.web.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Web.HttpApplication));    // System.Web.HttpApplication
                    break;

                // System.Web.Mobile.dll
                case "system.web.mobile.dll":
                    containingAssembly = Type.GetType("System.Web.Mobile.MobileCapabilities, System.Web.Mobile, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")?.Assembly;
                    break;

                // System.Web.RegularExpressions.dll
                case "system.web.regularexpressions.dll":
                    containingAssembly = Type.GetType("System.Web.RegularExpressions.TagRegex, System.Web.RegularExpressions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")?.Assembly;
                    break;

                // System.Web.Services.dll
                case "system.web.services.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Web.Services.WebService));    // System.Web.Services.WebService
                    break;

                // System.Windows.Forms.dll
                case "system.windows.forms.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Windows.Forms.Form));    // System.Windows.Forms.Form
                    break;

                // System.Workflow.Activities.dll
                case "system.workflow.activities.dll":
                    containingAssembly = Type.GetType("System.Workflow.Activities.WorkflowRole, System.Workflow.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")?.Assembly;
                    break;

                // System.Workflow.ComponentModel.dll
                case "system.workflow.componentmodel.dll":
                    containingAssembly = Type.GetType("System.Workflow.ComponentModel.CompositeActivity, System.Workflow.ComponentModel, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")?.Assembly;
                    break;

                // System.Workflow.Runtime.dll
                case "system.workflow.runtime.dll":
                    containingAssembly = Type.GetType("System.Workflow.Runtime.WorkflowRuntime, System.Workflow.Runtime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")?.Assembly;
                    break;

                // System.Xml.dll
                case "system.xml.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Xml.XmlDocument));    // System.Xml.XmlDocument
                    break;

                // System.Xml.Linq.dll
                case "system.xml.linq.dll":
                    containingAssembly = Assembly.GetAssembly(typeof(System.Xml.Linq.XDocument));    // System.Xml.Linq.XDocument
                    break;

                // Assemblies that are not found by 'SearchPathDual'
                case "system.design.dll":
                case "system.runtime.remoting.dll":
                case "system.security.dll":
                case "system.web.extensions.design.dll":
                case "system.web.extensions.dll":
                    break;

                default:
                    return false;
            }

            // If above assemblies could be found, return file info
            if (containingAssembly != null)
            {
                Exception exception;
                if (IOUtil.CreateFileInfo(containingAssembly.Location, out fileInfo, out exception))
                {
                    return true;
                }
            }
            return false;
        }


        internal INFILESYM AddOneMetadataFile(string file, int assemblyId)
        {
            return GlobalSymbolManager.CreateMetadataFile(file, assemblyId, MainSymbolManager.MetadataFileRootSym);
        }

        internal void AddStandardMetadata()
        {
            FileInfo fileInfo;

            Exception exception = null;
            CSCERRID errId = CSCERRID.ERR_NoStdLib;
            bool found;

            if (OptionManager.NoStdLib)
                return;

            // MSCORLIB
            if (!IOUtil.CreateFileInfo(
                Assembly.GetAssembly(typeof(Object)).Location,
                out fileInfo, out exception) ||
                fileInfo == null || string.IsNullOrEmpty(fileInfo.Name))
            {
                Error(errId, new ErrArg("mscorlib.dll"));
                return;
            }

            INFILESYM fileSym = AddOneMetadataFile(fileInfo.FullName, BSYMMGR.kaidNil);
            if (fileSym != null)
            {
                fileSym.SetFileInfo(fileInfo);
                fileSym.AddToAlias(BSYMMGR.kaidGlobal);
                MainSymbolManager.MsCorLibSym = fileSym;
                //give ourselves a bit for this assembly id
                //we always want to look in the kaidGlobal assembly
                MainSymbolManager.GlobalAssemblyBitset.SetBit(fileSym.GetAssemblyID());
            }

            // SYSTEM.DLL
            found = true;
            try
            {
                if (!IOUtil.CreateFileInfo(
                    Assembly.GetAssembly(typeof(System.Text.RegularExpressions.Regex)).Location,
                    out fileInfo, out exception))
                {
                    string altFilePath = Path.Combine(fileInfo.DirectoryName, "system.dll");
                    found = IOUtil.CreateFileInfo(altFilePath, out fileInfo, out exception);
                }
            }
            catch (Exception)
            {
                found = false;
            }
            if (!found)
            {
                Error(errId, new ErrArg("system.dll"));
                return;
            }

            fileSym = AddOneMetadataFile(fileInfo.FullName, BSYMMGR.kaidNil);
            if (fileSym != null)
            {
                fileSym.SetFileInfo(fileInfo);
                fileSym.AddToAlias(BSYMMGR.kaidGlobal);
                MainSymbolManager.SystemDllSym = fileSym;
                //give ourselves a bit for this assembly id
                //we always want to look in the kaidGlobal assembly
                MainSymbolManager.GlobalAssemblyBitset.SetBit(fileSym.GetAssemblyID());
            }

            // SYSTEM.CORE.DLL
            found = true;
            try
            {
                if (!IOUtil.CreateFileInfo(
                    Assembly.GetAssembly(typeof(System.Linq.Enumerable)).Location,
                    out fileInfo, out exception))
                {
                    string altFilePath = Path.Combine(fileInfo.DirectoryName, "system.core.dll");
                    found = IOUtil.CreateFileInfo(altFilePath, out fileInfo, out exception);
                }
            }
            catch (Exception)
            {
                found = false;
            }
            if (!found)
            {
                Error(errId, new ErrArg("system.core.dll"));
                return;
            }

            fileSym = AddOneMetadataFile(fileInfo.FullName, BSYMMGR.kaidNil);
            if (fileSym != null)
            {
                fileSym.SetFileInfo(fileInfo);
                fileSym.AddToAlias(BSYMMGR.kaidGlobal);
                MainSymbolManager.SystemCoreDllSym = fileSym;
                //give ourselves a bit for this assembly id
                //we always want to look in the kaidGlobal assembly
                MainSymbolManager.GlobalAssemblyBitset.SetBit(fileSym.GetAssemblyID());
            }
        }

        internal void AddInfileToExternAliasWithErrors(INFILESYM infile, string alias)
        {
            string aliasName = alias;

            NameManager.AddString(aliasName);
            if (!NameManager.IsValidIdentifier(alias, LangVersionEnum.Default, CheckIdentifierFlagsEnum.Simple))
            {
                Error(new ERRLOC(), CSCERRID.ERR_BadExternIdentifier, new ErrArg(alias));
            }
            else if (aliasName == NameManager.GetPredefinedName(PREDEFNAME.GLOBAL))
            {
                Error(new ERRLOC(), CSCERRID.ERR_GlobalExternAlias);
            }
            else
            {
                AddInfileToExternAlias(infile, aliasName);
            }
        }

        internal void AddInfileToExternAlias(INFILESYM infile, string aliasName)
        {
            SYM sym = null;
            EXTERNALIASSYM externalAliasSym = null;
            sym = LookupGlobalSym(aliasName, ExternAliasParentSym, SYMBMASK.EXTERNALIASSYM);
            if (sym != null)
            {
                externalAliasSym = sym as EXTERNALIASSYM;
            }
            if (externalAliasSym == null)
            {
                externalAliasSym = MainSymbolManager.CreateGlobalSym(SYMKIND.EXTERNALIASSYM, aliasName, ExternAliasParentSym) as EXTERNALIASSYM;
                externalAliasSym.SetAssemblyID(MainSymbolManager.AllocateAssemblyID(externalAliasSym));
                externalAliasSym.NsAidSym = MainSymbolManager.GetRootNsAid(externalAliasSym.GetAssemblyID());
            }

            //check to see if we already have this infile for this external alias
            if (!externalAliasSym.InFileList.Contains(infile))
            {
                MainSymbolManager.AddToGlobalSymList(infile, externalAliasSym.InFileList);
                infile.AddToAlias(externalAliasSym.GetAssemblyID());

                //give ourselves a bit for this assembly id
                externalAliasSym.AssembliesBitset.SetBit(infile.GetAssemblyID());
            }
        }

        #region CLS checks

        internal bool ScanAttributesForCLS(GLOBALATTRSYM attrSym, ref GLOBALATTRSYM clsAttrSym, ref bool isCLS)
        {
            if (attrSym != null)
            {
                FuncBRec.SetUnsafe(false);
                EarlyGlobalAttrBind.Compile(this, attrSym);
                FuncBRec.ResetUnsafe();
            }

            for (; attrSym != null; attrSym = attrSym.NextAttributeSym)
            {
                if (attrSym.HasCLSAttribute)
                {
                    isCLS = attrSym.IsCLS;
                    clsAttrSym = attrSym;
                    return true;
                }
            }

            isCLS = false;
            clsAttrSym = null;
            return false;
        }

        internal bool AllowCLSErrors()
        {
            return !FEncBuild();
        }

        internal bool IsCLSAccessible(AGGSYM contextSym, TYPESYM typeSym)
        {
            if (contextSym == null || !typeSym.IsAGGTYPESYM)
                return true;

            AGGSYM aggSym = typeSym.GetAggregate();
            if (aggSym.Access != ACCESS.PROTECTED && aggSym.Access != ACCESS.INTERNALPROTECTED)
                return true;

            AGGTYPESYM outerTypeSym = (typeSym as AGGTYPESYM).OuterTypeSym;
            if (outerTypeSym.AllTypeArguments.Count <= 0)
                return true;

            AGGSYM outerAggSym = outerTypeSym.GetAggregate();
            while (contextSym != null)
            {
                if (contextSym == outerAggSym)
                {
                    return MainSymbolManager.SubstEqualTypeArrays(contextSym.AllTypeVariables, outerTypeSym.AllTypeArguments, null);
                }

                AGGTYPESYM baseTypeSym = contextSym.GetThisType().FindBaseType(outerAggSym);
                if (baseTypeSym != null)
                {
                    return MainSymbolManager.SubstEqualTypeArrays(baseTypeSym.AllTypeArguments, outerTypeSym.AllTypeArguments, null);
                }

                if (contextSym.ParentSym == null || !contextSym.ParentSym.IsAGGSYM)
                    return false;

                contextSym = contextSym.ParentSym as AGGSYM;
            }
            return false;
        }

        internal bool IsCLS_Type(SYM contextSym, TYPESYM typeSym)
        {
            if (typeSym.IsQSimpleType() || typeSym.IsPTRSYM)
                return false;

            if (typeSym.IsPredefined())
            {
                return typeSym.GetPredefType() != PREDEFTYPE.REFANY &&
                    typeSym.GetPredefType() != PREDEFTYPE.UINTPTR;
            }

            if (typeSym.IsARRAYSYM)
                return IsCLS_Type(contextSym, (typeSym as ARRAYSYM).ElementTypeSym);

            if (typeSym.IsPARAMMODSYM)
                return IsCLS_Type(contextSym, (typeSym as PARAMMODSYM).ParamTypeSym);

            if (typeSym.IsVOIDSYM)
                return true;

            if (typeSym.IsNUBSYM)
                return IsCLS_Type(contextSym, (typeSym as NUBSYM).BaseTypeSym);

            if (contextSym != null && contextSym.IsAGGSYM && !IsCLSAccessible(contextSym as AGGSYM, typeSym))
                return false;

            if (typeSym.IsAGGTYPESYM)
            {
                AGGTYPESYM aggTypeSym = typeSym as AGGTYPESYM;
                for (int i = 0; i < aggTypeSym.TypeArguments.Count; i++)
                {
                    if (!IsCLS_Type(contextSym, aggTypeSym.TypeArguments[i]))
                        return false;
                }
                return CheckSymForCLS(aggTypeSym.GetAggregate(), false);
            }

            return CheckSymForCLS(typeSym, false);
        }

        internal bool CheckSymForCLS(SYM sym, bool FailIfCantBeDeclared)
        {
            if (sym.IsERRORSYM || sym.IsVOIDSYM)
                return true;

            if (sym.IsNSDECLSYM)
            {
                INFILESYM infileSym = sym.GetInputFile();
                return infileSym.HasCLSAttribute && infileSym.IsCLS;
            }

            if (sym.IsAGGSYM)
            {
                EnsureState(sym as AGGSYM, AggStateEnum.DefinedMembers);
                if (FailIfCantBeDeclared && !CanAggSymBeDeclared(sym as AGGSYM))
                    return false;
                EnsureState(sym as AGGSYM, AggStateEnum.Prepared);
            }

            if (sym.HasCLSAttribute)
                return sym.IsCLS;

            PARENTSYM parentSym;
            if (sym.IsAGGSYM)
            {
                parentSym = (sym as AGGSYM).FirstDeclSym.ParentDeclSym;
            }
            else if (sym.IsAGGDECLSYM)
            {
                parentSym = (sym as AGGDECLSYM).AggSym;
            }
            else
            {
                parentSym = sym.ParentSym;
            }
            return CheckSymForCLS(parentSym, FailIfCantBeDeclared);
        }

        #endregion

        internal bool EmitRelaxations()
        {
            return noRelaxationsAttribute && buildAssembly;
        }

        internal void SuppressRelaxations()
        {
            noRelaxationsAttribute = false;
        }

        internal bool EmitRuntimeCompatibility()
        {
            return noRuntimeCompatibility && GetOptPredefType(PREDEFTYPE.RUNTIMECOMPATIBILITY, true) != null;
        }

        internal void SuppressRuntimeCompatibility()
        {
            noRuntimeCompatibility = false;
        }

        internal bool WrapNonExceptionThrows()
        {
            return wrapNonException && GetOptPredefType(PREDEFTYPE.RUNTIMECOMPATIBILITY, true) != null;
        }

        internal void SuppressWrapNonExceptionThrows()
        {
            wrapNonException = false;
        }

        internal void RecordAssemblyRefToOutput(string nameRef, SYM infileSym, bool isFriendAssemblyRef)
        {
            if (infileSym == null)
                return;

            AssemblyRefList refList = null;
            for (int i = 0; i < ArlRefsToOutput.Count; i++)
            {
                AssemblyRefList item = ArlRefsToOutput[i];
                if (string.Compare(nameRef, item.NameRef, true) == 0)
                {
                    refList = item;
                    break;
                }
            }

            if (refList == null)
            {
                refList = new AssemblyRefList();
                refList.NameRef = nameRef;
                refList.IsFriendAssemblyRefOnly = isFriendAssemblyRef;
                ArlRefsToOutput.Add(refList);
            }
            else
            {
                refList.IsFriendAssemblyRefOnly &= isFriendAssemblyRef;
            }

            if (!refList.SymList.Contains(infileSym))
            {
                refList.SymList.Add(infileSym);
            }
        }

        internal void MarkUsedFriendAssemblyRef(INFILESYM infileSym)
        {
            infileSym.FriendAccessUsed = true;
        }

        #region Aggregate states

        internal void ForceAggStates(TYPESYM typeSym, AggStateEnum minState)
        {
            switch (typeSym.Kind)
            {
                case SYMKIND.ARRAYSYM:
                case SYMKIND.PTRSYM:
                case SYMKIND.PINNEDSYM:
                case SYMKIND.PARAMMODSYM:
                case SYMKIND.MODOPTTYPESYM:
                    EnsureState(typeSym.ParentSym as TYPESYM, minState);
                    break;

                case SYMKIND.NUBSYM:
                    AGGTYPESYM aggTypeSym = (typeSym as NUBSYM).GetAggTypeSym();
                    if (aggTypeSym != null)
                    {
                        EnsureState(aggTypeSym, minState);
                    }
                    break;

                case SYMKIND.AGGTYPESYM:
                    EnsureState((typeSym as AGGTYPESYM).GetAggregate(), minState);
                    break;

                case SYMKIND.ERRORSYM:
                    if (typeSym.ParentSym.IsTYPESYM)
                    {
                        EnsureState(typeSym.ParentSym as TYPESYM, minState);
                    }
                    break;

                case SYMKIND.TYVARSYM:
                    if (typeSym.ParentSym != null)
                    {
                        EnsureState(
                            typeSym.ParentSym.IsAGGSYM ?
                                typeSym.ParentSym as AGGSYM :
                                (typeSym.ParentSym as METHSYM).ClassSym,
                            minState);
                    }
                    if (TypeArray.Size((typeSym as TYVARSYM).BoundArray) > 0)
                    {
                        EnsureState((typeSym as TYVARSYM).BoundArray, minState);
                    }
                    break;

                default:
                    break;
            }
            ComputeAggState(typeSym);
        }

        private void ForceAggStates(TypeArray typeArray, AggStateEnum minState)
        {
            for (int i = 0; i < typeArray.Count; i++)
            {
                EnsureState(typeArray[i], minState);
            }
            ComputeAggState(typeArray);
        }

        internal void ForceAggStates(AGGSYM aggSym, AggStateEnum minState)
        {
            if (aggSym.IsSource)
                return;

            if (aggSym.IsUnresolved)
            {
                UndeclarableType(aggSym.AsUnresolved());
                return;
            }

            if (minState <= AggStateEnum.Inheritance)
            {
                DebugUtil.VsVerify(ClsDeclRec.ResolveInheritanceRec(aggSym), "ResolveInheritanceRec failed ForceAggStates!");
                return;
            }

            if (minState <= AggStateEnum.Bounds)
            {
                DebugUtil.VsVerify(ClsDeclRec.ResolveInheritanceRec(aggSym), "ResolveInheritanceRec failed ForceAggStates!");
                Importer.DefineBounds(aggSym);
                return;
            }

            if (minState <= AggStateEnum.DefinedMembers)
            {
                Importer.DefineImportedType(aggSym);
                return;
            }

            PrepareAggregate(aggSym);
        }

        internal bool IsBelow(TYPESYM typeSym, AggStateEnum minState)
        {
            return typeSym.AggState < minState;
        }

        internal bool IsBelow(TypeArray typeArray, AggStateEnum minState)
        {
            return typeArray.AggState < minState;
        }

        internal bool IsBelow(AGGSYM aggSym, AggStateEnum minState)
        {
            return aggSym.AggState < minState;
        }

        internal AggStateEnum EnsureState(TYPESYM typeSym, AggStateEnum minState)
        {
            if (minState > AggStateMax)
                minState = AggStateMax;

            if (IsBelow(typeSym, minState))
                ForceAggStates(typeSym, minState);

            return typeSym.AggState;
        }

        internal AggStateEnum EnsureState(TypeArray typeArray, AggStateEnum minState)
        {
            if (minState > AggStateMax)
                minState = AggStateMax;

            if (IsBelow(typeArray, minState))
                ForceAggStates(typeArray, minState);

            return typeArray.AggState;
        }

        internal AggStateEnum EnsureState(AGGSYM aggSym, AggStateEnum minState)
        {
            if (minState > AggStateMax)
                minState = AggStateMax;

            if (IsBelow(aggSym, minState))
                ForceAggStates(aggSym, minState);

            return aggSym.AggState;
        }

        internal void ComputeAggState(TYPESYM typeSym)
        {
            switch (typeSym.Kind)
            {
                case SYMKIND.VOIDSYM:
                case SYMKIND.NULLSYM:
                case SYMKIND.UNITSYM:
                case SYMKIND.ANONMETHSYM:
                case SYMKIND.METHGRPSYM:
                case SYMKIND.IMPLICITTYPESYM:
                case SYMKIND.IMPLICITLYTYPEDARRAYSYM:
                    typeSym.AggState = AggStateEnum.Compiled;
                    return;

                case SYMKIND.ARRAYSYM:
                case SYMKIND.PTRSYM:
                case SYMKIND.PINNEDSYM:
                case SYMKIND.PARAMMODSYM:
                case SYMKIND.MODOPTTYPESYM:
                    typeSym.AggState = (typeSym.ParentSym as TYPESYM).AggState;
                    return;

                case SYMKIND.NUBSYM:
                    {
                        AGGTYPESYM aggTypeSym = (typeSym as NUBSYM).GetAggTypeSym();
                        if (aggTypeSym != null)
                        {
                            typeSym.AggState = aggTypeSym.AggState;
                            return;
                        }
                        typeSym.AggState = AggStateEnum.Compiled;
                        return;
                    }

                case SYMKIND.AGGTYPESYM:
                    {
                        AGGTYPESYM aggTypeSym = typeSym as AGGTYPESYM;
                        AGGSYM aggSym = aggTypeSym.GetAggregate();
                        if (aggSym.AggState > aggTypeSym.AggState)
                        {
                            aggTypeSym.ConstraintsChecked = false;
                            aggTypeSym.HasConstraintError = false;
                        }
                        aggTypeSym.AggState = aggSym.AggState;
                        return;
                    }

                case SYMKIND.ERRORSYM:
                    {
                        if (typeSym.ParentSym == null)
                        {
                            typeSym.AggState = AggStateEnum.Compiled;
                            return;
                        }
                        ERRORSYM errorSym = typeSym as ERRORSYM;
                        if (errorSym.ParentSym.IsTYPESYM)
                        {
                            errorSym.AggState = (errorSym.ParentSym as TYPESYM).AggState;
                            return;
                        }
                        errorSym.AggState = AggStateEnum.Compiled;
                        return;
                    }

                case SYMKIND.TYVARSYM:
                    {
                        if (typeSym.ParentSym == null)
                        {
                            typeSym.AggState = AggStateEnum.Compiled;
                            return;
                        }
                        TYVARSYM tyVarSym = typeSym as TYVARSYM;
                        TypeArray boundArray = tyVarSym.BoundArray;
                        tyVarSym.AggState = AggStateEnum.Compiled;
                        if (boundArray == null)
                        {
                            if (tyVarSym.AggState > AggStateEnum.Declared)
                            {
                                tyVarSym.AggState = AggStateEnum.Declared;
                            }
                        }
                        else
                        {
                            if (boundArray.Count == 0)
                            {
                                boundArray.AggState = AggStateEnum.Compiled;
                                return;
                            }
                            if (tyVarSym.AggState > boundArray.AggState)
                            {
                                tyVarSym.AggState = boundArray.AggState;
                            }
                        }
                        return;
                    }

                default:
                    return;
            }
        }

        internal void ComputeAggState(TypeArray typeArray)
        {
            if (typeArray == null)
                return;

            typeArray.AggState = AggStateEnum.Compiled;
            for (int i = 0; i < typeArray.Count; i++)
            {
                TYPESYM typeSym = typeArray[i];
                if (typeArray.AggState > typeSym.AggState)
                {
                    typeArray.AggState = typeSym.AggState;
                }
            }
        }

        #endregion

        #region Lookup

        internal SYM LookupGlobalSym(string name, PARENTSYM parentSym, SYMBMASK mask)
        {
            if (parentSym.IsNSSYM &&
                (parentSym as NSSYM).AnyTypesUnloaded() &&
                (mask & SYMBMASK.AGGSYM) != 0 &&
                compilationPhase > CompilerPhaseEnum.ImportTypes)
            {
                Importer.LoadTypesInNsAid(parentSym as NSSYM, BSYMMGR.kaidNil, null);
            }
            return MainSymbolManager.LookupGlobalSymCore(name, parentSym, mask);
        }

        internal SYM LookupInBagAid(string name, BAGSYM bagSym, int arity, int assemblyId, SYMBMASK mask)
        {
            if (!bagSym.InAlias(assemblyId))
                return null;

            if (bagSym.IsNSSYM &&
                (bagSym as NSSYM).AnyTypesUnloaded() &&
                (mask & SYMBMASK.AGGSYM) != 0 &&
                compilationPhase > CompilerPhaseEnum.ImportTypes)
            {
                EnsureTypesInNsAid(name, bagSym as NSSYM, arity, assemblyId);
            }

            for (SYM sym = MainSymbolManager.LookupGlobalSymCore(name, bagSym, mask); sym != null; sym = sym.NextSameNameSym)
            {
                if ((sym.Mask & mask) == 0)
                    continue;

                switch (sym.Kind)
                {
                    case SYMKIND.AGGSYM:
                        if ((sym as AGGSYM).InAlias(assemblyId))
                            return sym;
                        break;

                    case SYMKIND.NSSYM:
                        if ((sym as NSSYM).InAlias(assemblyId))
                            return sym;
                        break;

                    case SYMKIND.FWDAGGSYM:
                        if ((sym as FWDAGGSYM).InAlias(assemblyId))
                            return sym;
                        break;

                    default:
                        return sym;
                }
            }
            return null;
        }

        internal SYM LookupNextInAid(SYM sym, int assemblyId, SYMBMASK mask)
        {
            while ((sym = sym.NextSameNameSym) != null)
            {
                if ((sym.Mask & mask) == 0)
                    continue;

                switch (sym.Kind)
                {
                    case SYMKIND.AGGSYM:
                        if ((sym as AGGSYM).InAlias(assemblyId))
                            return sym;
                        break;

                    case SYMKIND.NSSYM:
                        if ((sym as NSSYM).InAlias(assemblyId))
                            return sym;
                        break;

                    case SYMKIND.FWDAGGSYM:
                        if ((sym as FWDAGGSYM).InAlias(assemblyId))
                            return sym;
                        break;

                    default:
                        return sym;
                }
            }
            return null;
        }

        #endregion

        #region Inheritance and bounds

        internal void SetBaseType(AGGSYM aggSym, AGGTYPESYM baseAggTypeSym)
        {
            aggSym.BaseClassSym = baseAggTypeSym;
        }

        internal void SetIfaces(AGGSYM aggSym, TypeArray ifaceArray)
        {
            TypeArray ifaces = MainSymbolManager.AllocParams(ifaceArray);
            TypeArray allIfaces;

            if (ifaces.Count == 0)
            {
                allIfaces = ifaces;
            }
            else if (aggSym.AllTypeVariables.Count == 0)
            {
                allIfaces = MainSymbolManager.BuildIfacesAll(
                    aggSym,
                    ifaces.List.ConvertAll<AGGTYPESYM>(SystemConverter.TypeSymToAggTypeSym),
                    null);
            }
            else
            {
                BSYMMGR.UnifyContext unifyContext = new BSYMMGR.UnifyContext(aggSym.AllTypeVariables, BSYMMGR.EmptyTypeArray);
                allIfaces = MainSymbolManager.BuildIfacesAll(
                    aggSym,
                    ifaces.List.ConvertAll<AGGTYPESYM>(SystemConverter.TypeSymToAggTypeSym),
                    unifyContext);
            }

            aggSym.Interfaces = ifaces;
            aggSym.AllInterfaces = allIfaces;
        }

        internal void SetIfaces(AGGSYM aggSym, AGGTYPESYM[] ifaceArray)
        {
            SetIfaces(aggSym, new TypeArray(ifaceArray));
        }

        internal void SetBounds(TYVARSYM typeVarSym, TypeArray boundArray, bool reset)
        {
            List<TYPESYM> bounds = new List<TYPESYM>();

            for (int i = 0; i < boundArray.Count; i++)
            {
                if (boundArray[i].IsPredefType(PREDEFTYPE.OBJECT))
                    continue;

                bool found = false;
                for (int j = bounds.Count - 1; j >= 0; j--)
                {
                    if (bounds[j] == boundArray[i])
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    bounds.Add(boundArray[i]);
                }
            }

            if (bounds.Count < boundArray.Count)
            {
                boundArray = MainSymbolManager.AllocParams(bounds);
            }
            typeVarSym.SetBounds(boundArray);
        }

        internal bool ResolveBounds(TYVARSYM tyVarSym, bool inherited)
        {
            if (tyVarSym.FResolved())
                return true;

            if (tyVarSym.IsResolving)
                return false;

            tyVarSym.IsResolving = true;

            bool hasValueBound = false;
            TypeArray boundArray = tyVarSym.BoundArray;
            AGGTYPESYM baseClassSym = GetReqPredefType(PREDEFTYPE.OBJECT, false);
            TYPESYM absoluteBaseSym = baseClassSym;
            int ifaceCount = 0;
            List<TYPESYM> bounds = new List<TYPESYM>();

            for (int i = 0; i < boundArray.Count; i++)
            {
                TYPESYM boundSym = boundArray[i];
                AGGTYPESYM boundBaseClassSym = null;
                TYPESYM boundAbsoluteSym = null;

                switch (boundSym.Kind)
                {
                    case SYMKIND.AGGTYPESYM:
                        switch (boundSym.GetAggregate().AggKind)
                        {
                            case AggKindEnum.Interface:
                                ifaceCount += (boundSym as AGGTYPESYM).GetIfacesAll().Count + 1;
                                bounds.Add(boundSym);
                                continue;

                            case AggKindEnum.Class:
                            case AggKindEnum.Delegate:
                                boundBaseClassSym = boundSym as AGGTYPESYM;
                                boundAbsoluteSym = boundBaseClassSym;
                                break;

                            case AggKindEnum.Struct:
                                boundBaseClassSym = GetReqPredefType(PREDEFTYPE.VALUE, false);
                                boundAbsoluteSym = boundSym;
                                break;

                            case AggKindEnum.Enum:
                                boundBaseClassSym = GetReqPredefType(PREDEFTYPE.ENUM, false);
                                boundAbsoluteSym = boundSym;
                                break;

                            default:
                                boundAbsoluteSym = boundSym;
                                break;
                        }
                        break;

                    case SYMKIND.TYVARSYM:
                        TYVARSYM boundTyVarSym = boundSym as TYVARSYM;
                        if (!ResolveBounds(boundTyVarSym, inherited))
                        {
                            ErrorRef(null, CSCERRID.ERR_CircularConstraint,
                                new ErrArgRef(boundTyVarSym), new ErrArgRef(tyVarSym));
                            continue;
                        }
                        if (boundTyVarSym.HasValueConstraint())
                        {
                            if (!inherited)
                            {
                                ErrorRef(null, CSCERRID.ERR_ConWithValCon,
                                    new ErrArgRef(tyVarSym), new ErrArgRef(boundTyVarSym));
                                continue;
                            }
                            hasValueBound = true;
                        }
                        ifaceCount += boundTyVarSym.AllInterfaces.Count;
                        boundBaseClassSym = boundTyVarSym.BaseClassSym;
                        boundAbsoluteSym = boundTyVarSym.AbsoluteBaseTypeSym;
                        break;

                    case SYMKIND.NUBSYM:
                        boundBaseClassSym = GetReqPredefType(PREDEFTYPE.VALUE, false);
                        boundAbsoluteSym = boundSym;
                        break;

                    case SYMKIND.ARRAYSYM:
                        boundBaseClassSym = GetReqPredefType(PREDEFTYPE.ARRAY, false);
                        boundAbsoluteSym = boundSym;
                        break;

                    default:
                        boundAbsoluteSym = boundSym;
                        break;
                }

                bounds.Add(boundSym);

                if (!IsBaseType(absoluteBaseSym, boundAbsoluteSym))
                {
                    if (!IsBaseType(boundAbsoluteSym, absoluteBaseSym))
                    {
                        Error(CSCERRID.ERR_BaseConstraintConflict,
                            new ErrArg(tyVarSym), new ErrArg(boundAbsoluteSym), new ErrArg(absoluteBaseSym));
                    }
                    else if (boundBaseClassSym == null || IsBaseType(boundBaseClassSym, baseClassSym))
                    {
                        absoluteBaseSym = boundAbsoluteSym;
                        if (boundBaseClassSym != null)
                        {
                            baseClassSym = boundBaseClassSym;
                        }
                    }
                }
                else if (boundBaseClassSym != null)
                {
                    IsBaseType(baseClassSym, boundBaseClassSym);
                }
            }

            if (bounds.Count < boundArray.Count)
            {
                boundArray = MainSymbolManager.AllocParams(bounds);
                tyVarSym.SetBounds(boundArray);
            }

            tyVarSym.SetBaseTypes(absoluteBaseSym, baseClassSym);

            if (hasValueBound || absoluteBaseSym.IsValueType())
            {
                tyVarSym.HasValueBound = true;
            }

            if (absoluteBaseSym.IsReferenceType())
            {
                if (!absoluteBaseSym.IsPredefined())
                {
                    tyVarSym.HasReferenceBound = true;
                }
                else
                {
                    PREDEFTYPE predefType = absoluteBaseSym.GetPredefType();
                    tyVarSym.HasReferenceBound =
                        predefType != PREDEFTYPE.OBJECT &&
                        predefType != PREDEFTYPE.VALUE &&
                        predefType != PREDEFTYPE.ENUM;
                }
            }

            TypeArray allIfaces;
            if (ifaceCount > 0)
            {
                List<AGGTYPESYM> ifaceList = new List<AGGTYPESYM>();

                for (int i = boundArray.Count - 1; i >= 0; i--)
                {
                    TYPESYM boundSym = boundArray[i];
                    TypeArray boundIfaces;

                    if (boundSym.IsAGGTYPESYM)
                    {
                        AGGTYPESYM aggTypeSym = boundSym as AGGTYPESYM;
                        if (!aggTypeSym.GetAggregate().IsInterface || BSYMMGR.FindAts(aggTypeSym, ifaceList))
                            continue;
                        boundIfaces = aggTypeSym.GetIfacesAll();
                    }
                    else if (boundSym.IsTYVARSYM)
                    {
                        boundIfaces = (boundSym as TYVARSYM).AllInterfaces;
                    }
                    else
                    {
                        continue;
                    }

                    for (int j = boundIfaces.Count - 1; j >= 0; j--)
                    {
                        AGGTYPESYM ifaceSym = boundIfaces[j] as AGGTYPESYM;
                        if (!BSYMMGR.FindAts(ifaceSym, ifaceList))
                        {
                            ifaceList.Insert(0, ifaceSym);
                        }
                    }

                    if (boundSym.IsAGGTYPESYM)
                    {
                        ifaceList.Insert(0, boundSym as AGGTYPESYM);
                    }
                }

                allIfaces = MainSymbolManager.AllocParams(
                    ifaceList.ConvertAll<TYPESYM>(SystemConverter.AggTypeSymToTypeSym));
            }
            else
            {
                allIfaces = BSYMMGR.EmptyTypeArray;
            }

            tyVarSym.AllInterfaces = allIfaces;
            tyVarSym.IsResolving = false;
            tyVarSym.AggState = AggStateEnum.None;
            ComputeAggState(tyVarSym);
            return true;
        }

        internal bool IsBaseAggregate(AGGSYM derivedSym, AGGSYM baseSym)
        {
            EnsureState(derivedSym, AggStateEnum.Inheritance);
            EnsureState(baseSym, AggStateEnum.Inheritance);

            if (derivedSym == baseSym)
                return true;

            if (baseSym.IsInterface)
            {
                for (; derivedSym != null; derivedSym = derivedSym.GetBaseAgg())
                {
                    for (int i = 0; i < derivedSym.AllInterfaces.Count; i++)
                    {
                        AGGTYPESYM ifaceSym = derivedSym.AllInterfaces[i] as AGGTYPESYM;
                        if (ifaceSym.GetAggregate() == baseSym)
                            return true;
                    }
                }
                return false;
            }

            while (derivedSym.BaseClassSym != null)
            {
                derivedSym = derivedSym.BaseClassSym.GetAggregate();
                if (derivedSym == baseSym)
                    return true;
            }
            return false;
        }

        internal bool IsBaseType(AGGTYPESYM derivedAggTypeSym, AGGTYPESYM baseAggTypeSym)
        {
            EnsureState(derivedAggTypeSym, AggStateEnum.Inheritance);
            EnsureState(baseAggTypeSym, AggStateEnum.Inheritance);

            if (derivedAggTypeSym == baseAggTypeSym || baseAggTypeSym.IsPredefType(PREDEFTYPE.OBJECT))
                return true;

            if (baseAggTypeSym.GetAggregate().IsInterface)
            {
                for (; derivedAggTypeSym != null; derivedAggTypeSym = derivedAggTypeSym.GetBaseClass())
                {
                    TypeArray ifaces = derivedAggTypeSym.GetIfacesAll();
                    for (int i = 0; i < ifaces.Count; i++)
                    {
                        if (ifaces[i] as AGGTYPESYM == baseAggTypeSym)
                            return true;
                    }
                }
                return false;
            }

            while ((derivedAggTypeSym = derivedAggTypeSym.GetBaseClass()) != null)
            {
                if (derivedAggTypeSym == baseAggTypeSym)
                    return true;
            }
            return false;
        }

        internal bool IsBaseType(TYPESYM derivedTypeSym, TYPESYM baseTypeSym)
        {
            while (true)
            {
                EnsureState(derivedTypeSym, AggStateEnum.Inheritance);
                EnsureState(baseTypeSym, AggStateEnum.Inheritance);

                switch (derivedTypeSym.Kind)
                {
                    case SYMKIND.AGGTYPESYM:
                        if (derivedTypeSym == baseTypeSym)
                            return true;
                        return baseTypeSym.IsAGGTYPESYM &&
                            IsBaseType(derivedTypeSym as AGGTYPESYM, baseTypeSym as AGGTYPESYM);

                    case SYMKIND.TYVARSYM:
                        {
                            if (derivedTypeSym == baseTypeSym || baseTypeSym.IsPredefType(PREDEFTYPE.OBJECT))
                                return true;

                            TypeArray boundArray = (derivedTypeSym as TYVARSYM).BoundArray;
                            for (int i = 0; i < boundArray.Count; i++)
                            {
                                if (IsBaseType(boundArray[i], baseTypeSym))
                                    return true;
                            }
                            return false;
                        }

                    case SYMKIND.NUBSYM:
                        if (derivedTypeSym == baseTypeSym)
                            return true;
                        derivedTypeSym = (derivedTypeSym as NUBSYM).GetAggTypeSym();
                        if (derivedTypeSym == null)
                            return false;
                        continue;

                    case SYMKIND.ARRAYSYM:
                        if (derivedTypeSym == baseTypeSym)
                            return true;

                        if ((derivedTypeSym as ARRAYSYM).Rank == 1 &&
                            baseTypeSym.IsInterfaceType() &&
                            (baseTypeSym as AGGTYPESYM).AllTypeArguments.Count == 1)
                        {
                            AGGSYM listAggSym = GetOptPredefAgg(PREDEFTYPE.G_ILIST, false);
                            if (listAggSym != null &&
                                IsBaseAggregate(listAggSym, (baseTypeSym as AGGTYPESYM).GetAggregate()))
                            {
                                derivedTypeSym = (derivedTypeSym as ARRAYSYM).ElementTypeSym;
                                baseTypeSym = (baseTypeSym as AGGTYPESYM).AllTypeArguments[0];
                                if (derivedTypeSym == baseTypeSym)
                                    return true;
                                if (!derivedTypeSym.IsReferenceType())
                                    return false;
                                continue;
                            }
                        }

                        if (baseTypeSym.IsARRAYSYM)
                        {
                            if ((derivedTypeSym as ARRAYSYM).Rank != (baseTypeSym as ARRAYSYM).Rank)
                                return false;
                            derivedTypeSym = (derivedTypeSym as ARRAYSYM).ElementTypeSym;
                            baseTypeSym = (baseTypeSym as ARRAYSYM).ElementTypeSym;
                            if (!derivedTypeSym.IsReferenceType())
                                return false;
                            continue;
                        }

                        derivedTypeSym = GetReqPredefType(PREDEFTYPE.ARRAY, false);
                        continue;

                    default:
                        return false;
                }
            }
        }

        #endregion

        internal bool CheckBogus(SYM sym)
        {
            bool undeclared = false;
            if (sym == null)
                return false;
            if (sym.HasBogus)
                return sym.IsBogus;
            return CheckBogusCore(sym, aggStateMax < AggStateEnum.Prepared, ref undeclared);
        }

        internal bool CheckBogusNoEnsure(SYM sym)
        {
            bool undeclared = false;
            if (sym == null)
                return false;
            if (sym.HasBogus)
                return sym.IsBogus;
            return CheckBogusCore(sym, true, ref undeclared);
        }

        internal bool CheckBogusCore(SYM sym, bool noEnsure, ref bool undeclared)
        {
            if (sym == null)
                return false;

            if (sym.HasBogus)
                return sym.IsBogus;

            bool isBogus = false;
            bool isUndeclared = false;

            switch (sym.Kind)
            {
                case SYMKIND.METHSYM:
                case SYMKIND.FAKEMETHSYM:
                case SYMKIND.PROPSYM:
                    METHPROPSYM methPropSym = sym as METHPROPSYM;
                    isBogus = CheckBogusCore(methPropSym.ReturnTypeSym, noEnsure, ref isUndeclared);
                    if (methPropSym.ParameterTypes != null)
                    {
                        for (int i = 0; !isBogus && i < methPropSym.ParameterTypes.Count; i++)
                        {
                            isBogus |= CheckBogusCore(methPropSym.ParameterTypes[i], noEnsure, ref isUndeclared);
                        }
                    }
                    else
                    {
                        isUndeclared = true;
                    }
                    break;

                case SYMKIND.ARRAYSYM:
                case SYMKIND.PTRSYM:
                case SYMKIND.PINNEDSYM:
                case SYMKIND.PARAMMODSYM:
                case SYMKIND.MODOPTTYPESYM:
                case SYMKIND.NUBSYM:
                    isBogus = CheckBogusCore(sym.ParentSym as TYPESYM, noEnsure, ref isUndeclared);
                    break;

                case SYMKIND.EVENTSYM:
                    isBogus = CheckBogusCore((sym as EVENTSYM).TypeSym, noEnsure, ref isUndeclared);
                    break;

                case SYMKIND.MEMBVARSYM:
                    isBogus = CheckBogusCore((sym as VARSYM).TypeSym, noEnsure, ref isUndeclared);
                    break;

                case SYMKIND.AGGTYPESYM:
                    AGGTYPESYM aggTypeSym = sym as AGGTYPESYM;
                    isBogus = CheckBogusCore(aggTypeSym.GetAggregate(), noEnsure, ref isUndeclared);
                    for (int i = 0; !isBogus && i < aggTypeSym.AllTypeArguments.Count; i++)
                    {
                        isBogus |= CheckBogusCore(aggTypeSym.AllTypeArguments[i], noEnsure, ref isUndeclared);
                    }
                    break;

                case SYMKIND.AGGSYM:
                    if (!noEnsure)
                    {
                        EnsureState(sym as AGGSYM, AggStateEnum.Prepared);
                    }
                    isUndeclared = !(sym as AGGSYM).IsPrepared;
                    isBogus = sym.HasBogus && sym.IsBogus;
                    break;

                default:
                    sym.SetBogus(false);
                    break;
            }

            if (!isUndeclared || isBogus)
            {
                sym.SetBogus(isBogus);
            }
            undeclared |= isUndeclared;

            return sym.HasBogus && sym.IsBogus;
        }

        internal void ReportStaticClassError(BASENODE tree, SYM context, TYPESYM type, CSCERRID err)
        {
            if (context != null)
            {
                Error(tree, err, new ErrArg(type), new ErrArgRef(context));
            }
            else
            {
                Error(tree, err, new ErrArg(type));
            }
        }

        internal bool CheckForStaticClass(BASENODE tree, SYM context, TYPESYM type, CSCERRID err)
        {
            if (!type.IsStaticClass())
                return false;

            ReportStaticClassError(tree, context, type, err);
            return true;
        }

        #region Predefined types

        internal AGGSYM GetReqPredefAgg(PREDEFTYPE pt, bool ensureState)
        {
            AGGSYM aggSym = MainSymbolManager.GetReqPredefAgg(pt);
            if (ensureState && aggSym != null && !aggSym.IsSource)
            {
                EnsureState(aggSym, AggStateEnum.Prepared);
            }
            return aggSym;
        }

        internal AGGTYPESYM GetReqPredefType(PREDEFTYPE pt, bool ensureState)
        {
            AGGSYM aggSym = MainSymbolManager.GetReqPredefAgg(pt);
            if (aggSym == null)
            {
                DebugUtil.VsFail("Required predef type missing");
                return null;
            }
            AGGTYPESYM aggTypeSym = aggSym.GetThisType();
            if (ensureState && !aggSym.IsSource)
            {
                EnsureState(aggTypeSym, AggStateEnum.Prepared);
            }
            return aggTypeSym;
        }

        internal AGGSYM GetOptPredefAgg(PREDEFTYPE pt, bool ensureState)
        {
            AGGSYM aggSym = MainSymbolManager.GetOptPredefAgg(pt);
            if (ensureState && aggSym != null && !aggSym.IsSource)
            {
                EnsureState(aggSym, AggStateEnum.Prepared);
            }
            return aggSym;
        }

        internal AGGTYPESYM GetOptPredefType(PREDEFTYPE predefType, bool ensureState)
        {
            AGGSYM aggSym = MainSymbolManager.GetOptPredefAgg(predefType);
            if (aggSym == null)
                return null;

            AGGTYPESYM aggTypeSym = aggSym.GetThisType();
            if (ensureState && !aggSym.IsSource)
            {
                EnsureState(aggTypeSym, AggStateEnum.Prepared);
            }
            return aggTypeSym;
        }

        internal AGGSYM GetOptPredefAggErr(PREDEFTYPE pt, bool ensureState)
        {
            AGGSYM aggSym = MainSymbolManager.GetOptPredefAgg(pt);
            if (aggSym == null)
            {
                MainSymbolManager.ReportMissingPredefTypeError(pt);
                return null;
            }
            if (ensureState && !aggSym.IsSource)
            {
                EnsureState(aggSym, AggStateEnum.Prepared);
            }
            return aggSym;
        }

        internal AGGTYPESYM GetOptPredefTypeErr(PREDEFTYPE predefType, bool ensureState)
        {
            AGGSYM aggSym = MainSymbolManager.GetOptPredefAgg(predefType);
            if (aggSym == null)
            {
                MainSymbolManager.ReportMissingPredefTypeError(predefType);
                return null;
            }
            AGGTYPESYM aggTypeSym = aggSym.GetThisType();
            if (ensureState && !aggSym.IsSource)
            {
                EnsureState(aggTypeSym, AggStateEnum.Prepared);
            }
            return aggTypeSym;
        }

        #endregion

        internal bool CanAggSymBeDeclared(AGGSYM sym)
        {
            if (sym.IsPrepared)
                return true;
            if (sym.HasParseTree)
                return true;
            if (sym.IsSource)
                return true;
            if (sym.Type != null)
                return true;
            return false;
        }

        internal void UndeclarableType(UNRESAGGSYM unresAggSym)
        {
            if (!unresAggSym.SuppressError)
            {
                LOCATION location = Location;
                BASENODE node = null;
                INFILESYM infileSym = null;

                if (Location != null)
                {
                    while (location != null &&
                        location.GetFile() != null &&
                        !location.GetFile().IsSource)
                    {
                        location = location.PreviousLocation;
                    }
                    if (location != null)
                    {
                        node = location.GetNode();
                        infileSym = location.GetFile();
                    }
                }

                CError error = MakeError(
                    (node != null && infileSym != null) ? node : null,
                    CSCERRID.ERR_NoTypeDef,
                    new ErrArgRef(unresAggSym),
                    new ErrArg(unresAggSym.AssemblyName));

                SYM prevSym = null;
                for (LOCATION loc = Location; loc != location; loc = loc.PreviousLocation)
                {
                    SYM sym = loc.GetSymbol();
                    if (sym != null && sym != prevSym)
                    {
                        prevSym = sym;
                        if (prevSym != unresAggSym)
                        {
                            AddRelatedSymLoc(error, sym);
                        }
                    }
                }
                SubmitError(error);
            }

            unresAggSym.AggState = AggStateEnum.PreparedMembers;
            unresAggSym.AggKind = AggKindEnum.Class;

            if (!unresAggSym.IsPredefAgg(PREDEFTYPE.OBJECT))
            {
                SetBaseType(unresAggSym, GetReqPredefType(PREDEFTYPE.OBJECT, false));
                SetIfaces(unresAggSym, new AGGTYPESYM[0]);
            }
        }

        internal static PREDEFTYPE GetPredefIndex(TYPESYM typeSym)
        {
            if (typeSym.IsPTRSYM)
                return PREDEFTYPE.UINTPTR;

            if (typeSym.IsAGGTYPESYM && typeSym.IsPredefined())
            {
                PREDEFTYPE predefType = typeSym.GetPredefType();
                if (typeSym.IsSimpleType() ||
                    predefType == PREDEFTYPE.INTPTR ||
                    predefType == PREDEFTYPE.UINTPTR)
                {
                    return predefType;
                }
            }
            return PREDEFTYPE.UNDEFINED;
        }

        internal bool FCanLift()
        {
            return GetOptPredefAgg(PREDEFTYPE.G_OPTIONAL, false) != null;
        }

        #region Compilation

        internal void CompileAll(CCompileProgress progressSink)
        {
            SetLocation(STAGE.BEGIN);

            OUTFILESYM outfileSym = null;
            SourceOutFileIterator outfileIterator = new SourceOutFileIterator();
            SourceFileIterator infileIterator = new SourceFileIterator();
            INFILESYM infileSym = null;
            Exception excp = null;

            CurrentOutfileSym = null;
            AssemblyID = AssemblyUtil.AssemblyIsUBM;
            CErrorSuppression errorSuppression = new CErrorSuppression();

            if (!AllowCLSErrors())
            {
                checkCLS = false;
            }

            compilationPhase = CompilerPhaseEnum.Init;
            int errorCountPrev = ErrorCount();
            isCanceled = false;

            if (OptionManager.ModuleAssemblyName != null && BuildAssembly)
            {
                Error(CSCERRID.ERR_AssemblyNameOnNonModule);
                return;
            }

            AddStandardMetadata();

            // Declare all types.
            compilationPhase = CompilerPhaseEnum.DeclareTypes;
            DeclareTypes(progressSink);
            ReportProgress(progressSink, COMPILE_PHASE_ENUM.DECLARETYPES, 1, 1);
            if (FAbortEarly(errorCountPrev, errorSuppression))
                return;

            // Import the types of the metadata files.
            SetLocation(STAGE.PARSE);
            compilationPhase = CompilerPhaseEnum.ImportTypes;
            Importer.ImportAllTypes();
            ReportProgress(progressSink, COMPILE_PHASE_ENUM.IMPORTTYPES, 1, 1);
            if (FAbortEarly(errorCountPrev, errorSuppression))
                return;

            compilationPhase = CompilerPhaseEnum.InitPredefTypes;
            if (!MainSymbolManager.InitPredefinedTypes())
                return;
            if (FAbortEarly(errorCountPrev, errorSuppression))
                return;

            compilationPhase = CompilerPhaseEnum.ResolveInheritance;
            aggStateMax = AggStateEnum.Inheritance;
            ResolveInheritanceHierarchy();
            MainSymbolManager.InitAuxiliaryTypes();

            compilationPhase = CompilerPhaseEnum.DefineBounds;
            aggStateMax = AggStateEnum.Bounds;
            DefineBounds();
            OptionManager.AddAssemblyAttributes(this);

            compilationPhase = CompilerPhaseEnum.DefineMembers;
            DefineMembers();
            ReportProgress(progressSink, COMPILE_PHASE_ENUM.DEFINE, 1, 1);

            compilationPhase = CompilerPhaseEnum.EvalConstants;
            AssemblyInitialAttributes = new CAssemblyInitialAttributes();
            EvaluateConstants();
            if (FAbortEarly(errorCountPrev, errorSuppression))
                return;

            // Prepare the namespaces of the source files.
            compilationPhase = CompilerPhaseEnum.Prepare;
            int fileCount = 0;
            infileSym = infileIterator.Reset(this);
            while (infileSym != null)
            {
                SetLocation(STAGE.PREPARE);
                SetLocation(infileSym);
                if (infileSym.RootNsDeclSym != null)
                {
                    ClsDeclRec.PrepareNamespace(infileSym.RootNsDeclSym);
                }
                if (ReportProgress(progressSink, COMPILE_PHASE_ENUM.PREPARE, ++fileCount, InputFileCount))
                    return;
                infileSym = infileIterator.Next();
            }

            compilationPhase = CompilerPhaseEnum.PostPrepare;
            aggStateMax = AggStateEnum.Compiled;
            CheckForTypeErrors();
            if (FAbortEarly(errorCountPrev, errorSuppression))
                return;

            if (FEncBuild())
                return;

            outfileSym = outfileIterator.Reset(this);
            while (outfileSym != null)
            {
                Emitter.FindEntryPoint(outfileSym);
                if (outfileSym.IsUnnamed)
                {
                    GlobalSymbolManager.SetOutFileName(outfileSym.FirstInFileSym());
                }
                outfileSym = outfileIterator.Next();
            }
            if (FAbortEarly(errorCountPrev, errorSuppression))
                return;

            AssemblyOutfileSym = GetManifestOutFile();
            if (AssemblyOutfileSym == null)
            {
                AssemblyOutfileSym = new SourceOutFileIterator().Reset(this);
            }
            AssemblyOutfileSym.FileID = 0;
            AssemblyOutfileSym.AssemblyBuilderFlags =
                AssemblyFlagsEnum.NoRefHash |
                AssemblyFlagsEnum.NoDupTypeCheck |
                AssemblyFlagsEnum.DupeCheckTypeFwds;

            OUTFILESYM manifestOutfileSym = AssemblyOutfileSym;
            for (OUTFILESYM file = GetFirstOutFile(); file != null; file = file.NextOutputFile())
            {
                if (file.Target == TargetType.Module)
                {
                    file.BeginModuleOutputFile(this, manifestOutfileSym);
                }
                else if (file.IsManifest)
                {
                    file.BeginAssemblyOutputFile(this);
                    manifestOutfileSym = file;

                    Dictionary<SecurityAction, PermissionSet> permissionSets = new Dictionary<SecurityAction, PermissionSet>();
                    GlobalAttrBind.Compile(this, AssemblyOutfileSym, AssemblyAttributes, false, permissionSets);

                    PermissionSet requiredPermissions;
                    PermissionSet optionalPermissions;
                    PermissionSet refusedPermissions;
                    permissionSets.TryGetValue(SecurityAction.RequestMinimum, out requiredPermissions);
                    permissionSets.TryGetValue(SecurityAction.RequestOptional, out optionalPermissions);
                    permissionSets.TryGetValue(SecurityAction.RequestRefuse, out refusedPermissions);

                    if (!file.DefineAssembly(
                            OptionManager,
                            AssemblyInitialAttributes,
                            requiredPermissions,
                            optionalPermissions,
                            refusedPermissions,
                            out excp))
                    {
                        Error(ERRORKIND.ERROR, excp);
                    }
                    file.CreateManifestModuleBuilder();
                }
            }

            if (BuildAssembly)
            {
                if (Linker.SetAssemblyFile(AssemblyOutfileSym.AssemblyBuilderEx))
                {
                    Linker.SetPEKind(
                        PlatformPEKind[(int)OptionManager.Platform],
                        PlatformMachine[(int)OptionManager.Platform]);

                    InFileIterator moduleIterator = new InFileIterator();
                    INFILESYM moduleSym = moduleIterator.Reset(MainSymbolManager.MetadataFileRootSym);
                    while (moduleSym != null)
                    {
                        if (moduleSym.IsModule && Linker.AddImport(moduleSym))
                        {
                            CModuleEx moduleEx = moduleSym.ModuleEx;
                            if (moduleEx != null)
                            {
                                if (moduleEx.SetImageToAssemblyBuilder(AssemblyOutfileSym.AssemblyBuilderEx, false))
                                {
                                    foreach (AGGSYM aggSym in moduleEx.AggSymList)
                                    {
                                        moduleEx.ReplaceReflectionInfo(aggSym);
                                    }
                                }
                            }
                            else
                            {
                                Error(CSCERRID.ERR_ALinkFailed, new ErrArg(moduleSym.Name));
                            }
                        }
                        moduleSym = moduleIterator.Next();
                    }

                    if (IsFriendDeclared && !Linker.EmitInternalExportedTypes())
                    {
                        Error(CSCERRID.ERR_ALinkFailed, new ErrArg("EmitInternalExportedTypes"));
                    }
                }
                else
                {
                    Error(CSCERRID.ERR_ALinkFailed, new ErrArg(AssemblyOutfileSym.Name));
                }
            }

            if (FAbortEarly(errorCountPrev, errorSuppression))
                return;

            // Emit the type and member tokens.
            compilationPhase = CompilerPhaseEnum.CompileMembers;
            Emitter.AllocTypeMemberMap();

            outfileIterator.Reset(this);
            if ((outfileSym = AssemblyOutfileSym) == null)
            {
                outfileSym = outfileIterator.Current;
                outfileIterator.Next();
            }

            InFileIterator fileIterator = new InFileIterator();
            fileCount = 0;
            do
            {
                SetLocation(STAGE.EMIT);
                CurrentOutfileSym = outfileSym;
                Emitter.BeginOutputFile(outfileSym);

                errorCountPrev = ErrorCount();
                EmitTokens(outfileSym);
                if (errorCountPrev != ErrorCount())
                    return;

                if (outfileIterator.Current != null)
                {
                    outfileSym = outfileIterator.Next();
                }
            } while (outfileSym != null);

            if (AssemblyOutfileSym != null)
            {
                GlobalAttrBind.Compile(this, AssemblyOutfileSym, AssemblyAttributes, false, null);
                foreach (OUTFILESYM f in SourceOutFileIterator.OutFiles(this)) GlobalAttrBind.Compile(this, f, f.AttributesSym, true, null);
                UnknownAttrBind.Compile(this, UnknownGlobalAttributes);
                if (BuildAssembly)
                {
                    FAbortEarly(0, new CErrorSuppression());
                }
            }

            // Compile the namespaces.
            outfileIterator.Reset(this);
            if ((outfileSym = AssemblyOutfileSym) == null)
            {
                outfileSym = outfileIterator.Current;
                outfileIterator.Next();
            }

            fileCount = 0;
            do
            {
                SetLocation(STAGE.COMPILE);
                CurrentOutfileSym = outfileSym;

                infileSym = fileIterator.Reset(outfileSym);
                while (infileSym != null)
                {
                    SetLocation(infileSym);
                    if (infileSym.RootNsDeclSym != null)
                    {
                        ClsDeclRec.CompileNamespace(infileSym.RootNsDeclSym);
                    }
                    if (ReportCompileProgress(progressSink, ++fileCount, InputFileCount))
                        return;
                    infileSym = fileIterator.Next();
                }

                if (outfileIterator.Current != null)
                {
                    outfileSym = outfileIterator.Next();
                }
            } while (outfileSym != null);

            // Create the types and end the output files.
            outfileIterator.Reset(this);
            if ((outfileSym = AssemblyOutfileSym) == null)
            {
                outfileSym = outfileIterator.Current;
                outfileIterator.Next();
            }

            fileCount = 0;
            do
            {
                CurrentOutfileSym = outfileSym;

                infileSym = fileIterator.Reset(outfileSym);
                while (infileSym != null)
                {
                    SetLocation(infileSym);
                    if (infileSym.RootNsDeclSym != null)
                    {
                        ClsDeclRec.CreateTypesInNamespace(infileSym.RootNsDeclSym);
                    }
                    if (ReportCompileProgress(progressSink, ++fileCount, InputFileCount))
                        return;
                    infileSym = fileIterator.Next();
                }

                outfileSym.SetEntryPoint();
                Emitter.CreateGlobalType();
                Emitter.EndOutputFile(!FAbortOutFile());

                if (outfileSym != AssemblyOutfileSym)
                {
                    outfileSym.EndAssemblyOutputFile(!FAbortOutFile());
                    if (ReportProgress(progressSink, COMPILE_PHASE_ENUM.WRITEOUTPUT, 1, 1))
                        return;
                }

                if (outfileIterator.Current != null)
                {
                    outfileSym = outfileIterator.Next();
                }
            } while (outfileSym != null);

            if (ErrorCount() == 0)
            {
                PostCompileChecks();
            }

            if (AssemblyOutfileSym != null)
            {
                CAssemblyBuilderEx assemblyBuilder = AssemblyOutfileSym.AssemblyBuilderEx;
                CurrentOutfileSym = AssemblyOutfileSym;

                if (ErrorCount() == 0)
                {
                    for (outfileSym = GetFirstOutFile(); outfileSym != null; outfileSym = outfileSym.NextOutputFile())
                    {
                        for (RESFILESYM resfileSym = outfileSym.FirstResourceFileSym(); resfileSym != null; resfileSym = resfileSym.NextResfile())
                        {
                            assemblyBuilder.AddResource(resfileSym);
                        }
                    }
                    AssemblyOutfileSym.DefineUnmanagedEmbeddedResource();
                }

                if (BuildAssembly && !Linker.PreCloseAssembly(AssemblyID))
                {
                    Error(CSCERRID.ERR_ALinkFailed, new ErrArg("Linker.PreCloseAssembly"));
                }

                AssemblyOutfileSym.EndAssemblyOutputFile(!FAbortOutFile());
                if (ReportProgress(progressSink, COMPILE_PHASE_ENUM.WRITEOUTPUT, 1, 1))
                    return;

                if (!FAbortEarly(0, new CErrorSuppression()) && !Linker.CloseAssembly(AssemblyID))
                {
                    Error(CSCERRID.ERR_ALinkCloseFailed, new ErrArg("Linker.CloseAssembly"));
                }
            }
            else
            {
                for (outfileSym = GetFirstOutFile(); outfileSym != null; outfileSym = outfileSym.NextOutputFile())
                {
                    for (RESFILESYM resfileSym = outfileSym.FirstResourceFileSym(); resfileSym != null; resfileSym = resfileSym.NextResfile())
                    {
                        Error(CSCERRID.ERR_CantRefResource, new ErrArg(resfileSym.Name));
                    }
                }
            }

            ReportProgress(progressSink, COMPILE_PHASE_ENUM.WRITEINCFILE, 1, 1);
        }

        internal void ParseOneFile(INFILESYM infile)
        {
            CSourceModule sourceModule = null;
            CSourceData sourceData = null;

            SetLocation(STAGE.PARSE);
            SetLocation(infile);

            sourceModule = Controller.GetSourceModule(infile.FileInfo, OptionManager.GenerateDebugInfo);
            sourceData = sourceModule.GetSourceData(true);
            if (sourceData == null)
            {
                Controller.ReportError(
                    ERRORKIND.ERROR,
                    String.Format("ParseOneFile: Failed to create a SourceData of {0}.", infile.Name));
                return;
            }

            BASENODE topNode;
            sourceData.ParseTopLevel(out topNode);
            Controller.ReportErrors(sourceData.GetErrors(ERRORCATEGORY.TOKENIZATION));
            Controller.ReportErrors(sourceData.GetErrors(ERRORCATEGORY.TOPLEVELPARSE));

            infile.NamespaceNode = topNode as NAMESPACENODE;
            infile.SourceData = sourceData;
        }

        internal void DeclareOneFile(INFILESYM infile)
        {
            ParseOneFile(infile);
            if (infile.NamespaceNode != null)
            {
                SetLocation(infile);
                SetLocation(STAGE.DECLARE);
                ClsDeclRec.DeclareInputfile(infile.NamespaceNode, infile);
            }
        }

        internal void ResolveInheritanceHierarchy()
        {
            AGGSYM objectAggSym = GetReqPredefAgg(PREDEFTYPE.OBJECT, false);
            if (objectAggSym.Interfaces == null)
            {
                objectAggSym.Interfaces = BSYMMGR.EmptyTypeArray;
                objectAggSym.AllInterfaces = BSYMMGR.EmptyTypeArray;
            }
            objectAggSym.AggState = AggStateEnum.Inheritance;

            SourceFileIterator infileIterator = new SourceFileIterator();
            for (INFILESYM infileSym = infileIterator.Reset(this); infileSym != null; infileSym = infileIterator.Next())
            {
                SetLocation(STAGE.DEFINE);
                SetLocation(infileSym);
                if (infileSym.RootNsDeclSym != null)
                {
                    ClsDeclRec.ResolveInheritance(infileSym.RootNsDeclSym);
                }
            }
        }

        internal void DefineBounds()
        {
            SourceFileIterator infileIterator = new SourceFileIterator();
            for (INFILESYM infileSym = infileIterator.Reset(this); infileSym != null; infileSym = infileIterator.Next())
            {
                SetLocation(STAGE.DEFINE);
                SetLocation(infileSym);
                if (infileSym.RootNsDeclSym != null)
                {
                    ClsDeclRec.DefineBounds(infileSym.RootNsDeclSym);
                }
            }
        }

        internal void CheckForTypeErrors()
        {
            SourceFileIterator infileIterator = new SourceFileIterator();
            for (INFILESYM infileSym = infileIterator.Reset(this); infileSym != null; infileSym = infileIterator.Next())
            {
                SetLocation(STAGE.DEFINE);
                SetLocation(infileSym);
                if (infileSym.RootNsDeclSym != null)
                {
                    ClsDeclRec.CheckForTypeErrors(infileSym.RootNsDeclSym);
                }
            }
        }

        internal void DefineMembers()
        {
            ClsDeclRec.DefineObject();

            SourceFileIterator infileIterator = new SourceFileIterator();
            infileIterator.Reset(this);
            while (infileIterator.Current != null)
            {
                INFILESYM infileSym = infileIterator.Current;
                if (infileSym.NamespaceNode != null)
                {
                    SetLocation(infileSym);
                    DefineOneFile(infileSym);
                }
                infileIterator.Next();
            }

            aggStateMax = AggStateEnum.DefinedMembers;

            AGGSYM aggSym;
            if ((aggSym = GetOptPredefAgg(PREDEFTYPE.ATTRIBUTEUSAGE, false)) != null)
                EnsureState(aggSym, AggStateEnum.DefinedMembers);
            if ((aggSym = GetOptPredefAgg(PREDEFTYPE.OBSOLETE, false)) != null)
                EnsureState(aggSym, AggStateEnum.DefinedMembers);
            if ((aggSym = GetOptPredefAgg(PREDEFTYPE.CONDITIONAL, false)) != null)
                EnsureState(aggSym, AggStateEnum.DefinedMembers);
            if ((aggSym = GetOptPredefAgg(PREDEFTYPE.CLSCOMPLIANT, false)) != null)
                EnsureState(aggSym, AggStateEnum.DefinedMembers);
            if ((aggSym = GetOptPredefAgg(PREDEFTYPE.LINQ_ENUMERABLE, false)) != null)
                EnsureState(aggSym, AggStateEnum.DefinedMembers);
        }

        internal void DefineOneFile(INFILESYM infileSym)
        {
            if (infileSym.IsDefined)
                return;

            SetLocation(STAGE.DEFINE);
            SetLocation(infileSym);
            if (infileSym.RootNsDeclSym != null)
            {
                ClsDeclRec.DefineNamespace(infileSym.RootNsDeclSym);
            }
            infileSym.IsDefined = true;
        }

        internal void EvaluateConstants()
        {
            SourceFileIterator infileIterator = new SourceFileIterator();
            infileIterator.Reset(this);
            while (infileIterator.Current != null)
            {
                INFILESYM infileSym = infileIterator.Current;
                if (infileSym.NamespaceNode != null && !infileSym.AreConstsEvaled)
                {
                    SetLocation(infileSym);
                    AggIterator aggIterator = new AggIterator();
                    for (AGGSYM aggSym = aggIterator.Reset(infileSym); aggSym != null; aggSym = aggIterator.Next())
                    {
                        ClsDeclRec.EvaluateConstants(aggSym);
                    }
                    infileSym.AreConstsEvaled = true;
                }
                infileIterator.Next();
            }
            CheckCLS();
        }

        internal void CheckCLS()
        {
            checkCLS = false;
            if (!AllowCLSErrors())
                return;

            SYM firstCLSSym = null;
            bool isCLS = false;
            GLOBALATTRSYM clsAttrSym = null;

            bool hasCLSAttribute = ScanAttributesForCLS(AssemblyAttributes, ref clsAttrSym, ref isCLS);
            firstCLSSym = clsAttrSym;
            if (hasCLSAttribute)
            {
                checkCLS = true;
            }

            SourceOutFileIterator outfileIterator = new SourceOutFileIterator();
            InFileIterator infileIterator = new InFileIterator();
            INFILESYM infileSym;

            if (!hasCLSAttribute)
            {
                for (infileSym = infileIterator.Reset(MainSymbolManager.MetadataFileRootSym); infileSym != null; infileSym = infileIterator.Next())
                {
                    if (infileSym.IsModule && infileSym.HasCLSAttribute)
                    {
                        if (firstCLSSym == null || (!isCLS && infileSym.IsCLS))
                        {
                            firstCLSSym = infileSym;
                        }
                        hasCLSAttribute = true;
                        isCLS = infileSym.IsCLS;
                        break;
                    }
                }
            }
            if (hasCLSAttribute)
            {
                checkCLS = true;
            }

            for (OUTFILESYM outfileSym = outfileIterator.Reset(this); outfileSym != null; outfileSym = outfileIterator.Next())
            {
                bool isModuleCLS = false;
                GLOBALATTRSYM moduleAttrSym = null;
                bool moduleHasCLSAttribute = ScanAttributesForCLS(outfileSym.AttributesSym, ref moduleAttrSym, ref isModuleCLS);

                if (hasCLSAttribute && moduleHasCLSAttribute && isModuleCLS != isCLS)
                {
                    CError error = MakeError(moduleAttrSym.ParseTreeNode, CSCERRID.WRN_CLS_NotOnModules2);
                    if (firstCLSSym.IsINFILESYM)
                    {
                        AddLocationToError(error, new ERRLOC(firstCLSSym as INFILESYM, OptionManager.FullPaths));
                    }
                    else
                    {
                        AddLocationToError(error, new ERRLOC(MainSymbolManager, (firstCLSSym as GLOBALATTRSYM).ParseTreeNode, OptionManager.FullPaths));
                    }
                    SubmitError(error);
                }
                else if (!hasCLSAttribute && moduleHasCLSAttribute)
                {
                    Error(moduleAttrSym.ParseTreeNode, CSCERRID.WRN_CLS_NotOnModules);
                }

                if (hasCLSAttribute)
                {
                    outfileSym.HasCLSAttribute = true;
                    outfileSym.IsCLS = isCLS;
                    for (infileSym = infileIterator.Reset(outfileSym); infileSym != null; infileSym = infileIterator.Next())
                    {
                        infileSym.HasCLSAttribute = true;
                        infileSym.IsCLS = isCLS;
                    }
                }
            }

            for (infileSym = infileIterator.Reset(MainSymbolManager.MetadataFileRootSym); infileSym != null; infileSym = infileIterator.Next())
            {
                if (!infileSym.IsModule)
                    continue;

                if (checkCLS)
                {
                    if (infileSym.HasCLSAttribute || infileSym.HasModuleCLSAttribute)
                    {
                        if (isCLS != infileSym.IsCLS)
                        {
                            CError error = MakeError(new ERRLOC(infileSym, OptionManager.FullPaths), CSCERRID.WRN_CLS_NotOnModules2);
                            if (firstCLSSym.IsINFILESYM)
                            {
                                AddLocationToError(error, new ERRLOC(firstCLSSym as INFILESYM, OptionManager.FullPaths));
                            }
                            else
                            {
                                AddLocationToError(error, new ERRLOC(MainSymbolManager, (firstCLSSym as GLOBALATTRSYM).ParseTreeNode, OptionManager.FullPaths));
                            }
                            SubmitError(error);
                        }
                    }
                    else
                    {
                        Error(new ERRLOC(infileSym, OptionManager.FullPaths), CSCERRID.WRN_CLS_ModuleMissingCLS);
                    }
                }
                else if (infileSym.HasModuleCLSAttribute)
                {
                    Error(new ERRLOC(infileSym, OptionManager.FullPaths), CSCERRID.WRN_CLS_NotOnModules);
                }

                infileSym.HasCLSAttribute = hasCLSAttribute;
                infileSym.IsCLS = isCLS;
            }
        }

        internal void PostCompileChecks()
        {
            SourceFileIterator infileIterator = new SourceFileIterator();
            bool checkFriendAccess = IsFriendDeclared || !BuildAssembly;

            for (INFILESYM infileSym = infileIterator.Reset(this); infileSym != null; infileSym = infileIterator.Next())
            {
                AggIterator aggIterator = new AggIterator();
                for (AGGSYM aggSym = aggIterator.Reset(infileSym); aggSym != null; aggSym = aggIterator.Next())
                {
                    if (aggSym.HasExternReference)
                        continue;

                    bool aggHasExternalAccess = checkFriendAccess ?
                        aggSym.HasExternalOrFriendAccess() :
                        aggSym.HasExternalAccess();

                    for (SYM childSym = aggSym.FirstChildSym; childSym != null; childSym = childSym.NextSym)
                    {
                        if (!childSym.IsMEMBVARSYM)
                            continue;

                        MEMBVARSYM fieldSym = childSym as MEMBVARSYM;
                        if (fieldSym.IsConst)
                            continue;

                        bool fieldHasExternalAccess = (aggHasExternalAccess && checkFriendAccess) ?
                            fieldSym.HasExternalOrFriendAccess() :
                            fieldSym.HasExternalAccess();
                        if (fieldHasExternalAccess)
                            continue;

                        if (!fieldSym.IsReferenced && fieldSym.Access == ACCESS.PRIVATE)
                        {
                            if (!fieldSym.IsEvent)
                            {
                                ErrorRef(null,
                                    fieldSym.IsAssigned ? CSCERRID.WRN_UnreferencedFieldAssg : CSCERRID.WRN_UnreferencedField,
                                    new ErrArgRef(fieldSym));
                            }
                            else
                            {
                                ErrorRef(null, CSCERRID.WRN_UnreferencedEvent, new ErrArgRef(fieldSym));
                            }
                        }
                        else if (!fieldSym.IsAssigned && !fieldSym.IsEvent)
                        {
                            string defaultValue;
                            if (fieldSym.TypeSym.IsNumericType() || fieldSym.TypeSym.IsEnumType())
                            {
                                defaultValue = "0";
                            }
                            else if (fieldSym.TypeSym.IsPredefType(PREDEFTYPE.BOOL))
                            {
                                defaultValue = "false";
                            }
                            else if (fieldSym.TypeSym.FundamentalType() == FUNDTYPE.REF)
                            {
                                defaultValue = "null";
                            }
                            else
                            {
                                defaultValue = "";
                            }
                            ErrorRef(null, CSCERRID.WRN_UnassignedInternalField,
                                new ErrArgRef(fieldSym), new ErrArgRef(defaultValue));
                        }
                    }
                }
            }

            if (BuildAssembly && ArlRefsToOutput != null)
            {
                string outputName;
                AssemblyName assemblyName = Importer.GetOutputAssemblyName(AssemblyOutfileSym, out outputName);
                foreach (AssemblyRefList refList in ArlRefsToOutput)
                {
                    Importer.ConfirmMatchesThisAssembly(
                        assemblyName,
                        outputName,
                        refList.NameRef,
                        refList.SymList,
                        refList.IsFriendAssemblyRefOnly);
                }
            }
        }

        internal void EmitTokens(OUTFILESYM outfileSym)
        {
            InFileIterator infileIterator = new InFileIterator();
            INFILESYM infileSym;
            int errorCountPrev = ErrorCount();

            for (infileSym = infileIterator.Reset(outfileSym); infileSym != null; infileSym = infileIterator.Next())
            {
                SetLocation(infileSym);
                if (infileSym.RootNsDeclSym != null)
                {
                    ClsDeclRec.EmitTypedefsNamespace(infileSym.RootNsDeclSym);
                }
            }

            if (FAbortEarly(errorCountPrev, new CErrorSuppression()))
                return;

            for (infileSym = infileIterator.Reset(outfileSym); infileSym != null; infileSym = infileIterator.Next())
            {
                SetLocation(infileSym);
                if (infileSym.RootNsDeclSym != null)
                {
                    ClsDeclRec.EmitBasesNamespace(infileSym.RootNsDeclSym);
                }
            }

            for (infileSym = infileIterator.Reset(outfileSym); infileSym != null; infileSym = infileIterator.Next())
            {
                SetLocation(infileSym);
                if (infileSym.RootNsDeclSym != null)
                {
                    ClsDeclRec.EmitMemberdefsNamespace(infileSym.RootNsDeclSym);
                }
            }
        }

        internal void DeclareTypes(CCompileProgress progressSink)
        {
            int fileCount = 0;
            SourceFileIterator infileIterator = new SourceFileIterator();
            infileIterator.Reset(this);
            while (infileIterator.Current != null)
            {
                DeclareOneFile(infileIterator.Current);
                if (ReportProgress(progressSink, COMPILE_PHASE_ENUM.DECLARETYPES, ++fileCount, InputFileCount))
                    return;
                infileIterator.Next();
            }
        }

        internal void SetDispenserOptions()
        {
        }

        internal void AddAssemblyAttribute(GLOBALATTRSYM attrSym)
        {
            if (attrSym == null)
                return;

            if (AssemblyAttributes == null)
            {
                AssemblyAttributes = attrSym;
                LastAssemblyAttributes = attrSym;
            }
            else
            {
                LastAssemblyAttributes.NextAttributeSym = attrSym;
                LastAssemblyAttributes = attrSym;
            }
            attrSym.NextAttributeSym = null;
        }

        internal bool ReportProgress(CCompileProgress progressSink, COMPILE_PHASE_ENUM phase, int itemsComplete, int itemsTotal)
        {
            if (progressSink == null)
                return false;

            bool cancel = false;
            int totalTime = 0;
            int completedTime = 0;

            for (int i = 0; i < relativeTimeInPhase.Length; i++)
            {
                totalTime += 1024 * relativeTimeInPhase[i];
                if (i < (int)phase)
                {
                    completedTime += 1024 * relativeTimeInPhase[i];
                }
            }

            if (itemsTotal > 0)
            {
                try
                {
                    completedTime += 1024 * itemsComplete / itemsTotal * relativeTimeInPhase[(int)phase];
                }
                catch (IndexOutOfRangeException)
                {
                }
            }

            cancel = progressSink.ReportProgress("", totalTime - completedTime, totalTime) > 0;
            if (cancel && !isCanceled)
            {
                Error(new ERRLOC(), CSCERRID.ERR_CompileCancelled);
                isCanceled = true;
            }
            return isCanceled;
        }

        internal void EnsureTypesInNsAid(NSSYM nsSym, int assemblyId)
        {
            SYM aidSym;
            INFILESYM infileSym = null;

            switch (assemblyId)
            {
                case BSYMMGR.kaidThisAssembly:
                    if (!nsSym.TypesUnloaded(assemblyId))
                        return;
                    break;

                case BSYMMGR.kaidGlobal:
                    if (!nsSym.AnyTypesUnloaded(MainSymbolManager.GlobalAssemblyBitset))
                        return;
                    break;

                default:
                    aidSym = MainSymbolManager.GetSymForAid(assemblyId);
                    if (aidSym == null)
                        return;
                    if (aidSym.IsINFILESYM)
                    {
                        if (!nsSym.TypesUnloaded(assemblyId))
                            return;
                        infileSym = aidSym as INFILESYM;
                    }
                    else if (aidSym.IsEXTERNALIASSYM &&
                        !nsSym.AnyTypesUnloaded((aidSym as EXTERNALIASSYM).AssembliesBitset))
                    {
                        return;
                    }
                    break;
            }
            Importer.LoadTypesInNsAid(nsSym, assemblyId, infileSym);
        }

        internal void EnsureTypesInNsAid(string name, NSSYM nsSym, int arity, int assemblyId)
        {
            SYM aidSym;
            INFILESYM infileSym = null;

            switch (assemblyId)
            {
                case BSYMMGR.kaidThisAssembly:
                    if (!nsSym.TypesUnloaded(assemblyId))
                        return;
                    break;

                case BSYMMGR.kaidGlobal:
                    if (!nsSym.AnyTypesUnloaded(MainSymbolManager.GlobalAssemblyBitset))
                        return;
                    break;

                default:
                    aidSym = MainSymbolManager.GetSymForAid(assemblyId);
                    if (aidSym == null)
                        return;
                    if (aidSym.IsINFILESYM)
                    {
                        if (!nsSym.TypesUnloaded(assemblyId))
                            return;
                        infileSym = aidSym as INFILESYM;
                    }
                    else if (aidSym.IsEXTERNALIASSYM &&
                        !nsSym.AnyTypesUnloaded((aidSym as EXTERNALIASSYM).AssembliesBitset))
                    {
                        return;
                    }
                    break;
            }
            Importer.LoadTypesInNsAid(name, nsSym, arity, assemblyId, infileSym);
        }

        internal void ThrowFatalException()
        {
            throw new CSException();
        }

        #endregion

        #region Search path

        internal List<DirectoryInfo> GetSearchPath()
        {
            DirectoryInfo dirInfo = null;
            Exception excp = null;

            if (libPathList == null)
            {
                libPathList = new List<DirectoryInfo>();
            }

            if (libPathList.Count == 0)
            {
                // current directory
                string currentDir = Directory.GetCurrentDirectory();
                if (!String.IsNullOrEmpty(currentDir))
                {
                    if (IOUtil.CreateDirectoryInfo(currentDir, out dirInfo, out excp) && dirInfo.Exists)
                    {
                        libPathList.Add(dirInfo);
                    }
                    else if (excp != null)
                    {
                        Controller.ReportError(ERRORKIND.ERROR, excp);
                    }
                    else
                    {
                        Controller.OnCatastrophicError(currentDir);
                    }
                }

                // system directory
                DirectoryInfo corSystemDir = GetCorSystemDirectory();
                if (corSystemDir != null && !String.IsNullOrEmpty(corSystemDir.FullName))
                {
                    libPathList.Add(corSystemDir);
                }

                // /lib option and additional paths
                List<string> optionLibPaths = OptionManager.LibPathList;
                if (optionLibPaths == null)
                {
                    optionLibPaths = new List<string>();
                }
                if (Config.AdditionalLibPaths.Length > 0)
                {
                    optionLibPaths.AddRange(Config.AdditionalLibPaths);
                }
                for (int i = 0; i < optionLibPaths.Count; i++)
                {
                    if (IOUtil.CreateDirectoryInfo(optionLibPaths[i], out dirInfo, out excp) &&
                        dirInfo != null &&
                        dirInfo.Exists)
                    {
                        libPathList.Add(dirInfo);
                    }
                }

                // LIB environment variable
                string libEnv = Environment.GetEnvironmentVariable("LIB");
                if (!String.IsNullOrEmpty(libEnv))
                {
                    string[] libDirs = libEnv.Split(';', Path.PathSeparator);
                    if (libDirs != null && libDirs.Length > 0)
                    {
                        for (int i = 0; i < libDirs.Length; i++)
                        {
                            if (IOUtil.CreateDirectoryInfo(libDirs[i], out dirInfo, out excp) &&
                                dirInfo != null &&
                                dirInfo.Exists)
                            {
                                libPathList.Add(dirInfo);
                            }
                        }
                    }
                }
            }
            return libPathList;
        }

        internal static bool IsValidInputFile(FileInfo fi)
        {
            if (fi == null)
                return false;

            if (!fi.Exists ||
                (fi.Attributes & FileAttributes.Compressed) != 0 ||
                (fi.Attributes & FileAttributes.Directory) != 0 ||
                (fi.Attributes & FileAttributes.Encrypted) != 0)
            {
                return false;
            }
            return true;
        }

        internal static bool IsValidInputFile(string file)
        {
            FileInfo fileInfo;
            Exception exception = null;
            return IOUtil.CreateFileInfo(file, out fileInfo, out exception) && IsValidInputFile(fileInfo);
        }

        internal static bool SearchPathDual(List<DirectoryInfo> dirs, string file, out FileInfo fileInfo)
        {
            fileInfo = null;
            Exception exception = null;

            if (String.IsNullOrEmpty(file))
                return false;

            if (IOUtil.CreateFileInfo(file, out fileInfo, out exception) && IsValidInputFile(fileInfo))
                return true;

            StringBuilder pathBuilder = new StringBuilder();
            foreach (DirectoryInfo dirInfo in dirs)
            {
                if (dirInfo == null || !dirInfo.Exists || String.IsNullOrEmpty(dirInfo.FullName))
                    continue;

                pathBuilder.Length = 0;
                pathBuilder.Append(dirInfo.FullName);
                if (pathBuilder[pathBuilder.Length - 1] != Path.DirectorySeparatorChar)
                {
                    pathBuilder.Append(Path.DirectorySeparatorChar);
                }
                pathBuilder.Append(file);

                if (IOUtil.CreateFileInfo(pathBuilder.ToString(), out fileInfo, out exception) && IsValidInputFile(fileInfo))
                    return true;
            }
            return false;
        }

        #endregion

        internal bool FEncBuild()
        {
            return false;
        }

        internal void RecordEncMethRva(METHSYM meth, ulong rva)
        {
        }

        #region Location

        internal void SetLocation(LOCATION loc)
        {
            if (Location == null)
            {
                Location = loc;
                Location.PreviousLocation = null;
                return;
            }
            loc.PreviousLocation = Location;
            Location = loc;
        }

        internal void SetLocation(SYM sym)
        {
            SetLocation(new SYMLOCATION(sym));
        }

        internal void SetLocation(BASENODE node)
        {
            SetLocation(new NODELOCATION(node));
        }

        internal void SetLocation(INFILESYM file)
        {
            SetLocation(new FILELOCATION(file));
        }

        internal void SetLocation(STAGE stage)
        {
            SetLocation(new STAGELOCATION(stage));
        }

        internal LOCATION PopLocation()
        {
            if (Location != null)
            {
                LOCATION loc = Location;
                Location = loc.PreviousLocation;
                return loc;
            }
            return null;
        }

        [System.Diagnostics.Conditional("DEBUG")]
        internal void DebugLocations()
        {
            int count = 0;
            for (LOCATION loc = Location; loc != null; loc = loc.PreviousLocation)
            {
                count++;
            }
            Console.WriteLine("Locations : {0}", count);
        }

        #endregion
    }
}
