/*
 * Holds the compiler's command-line options and fills them from arguments. ExpandArgs first
 * replaces each @file argument with the arguments read from that file, recursively; ProcessArgs
 * then walks the result, sending plain names and wildcards to AddSourceFiles and /res and /linkres
 * to AddResource, and storing everything else either here or on the CInputSet.
 * AddAssemblyAttributes runs later, once the manifest output file exists.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Elcs
{
    internal enum LangVersionEnum { Default, ISO_1, ISO_2 }

    internal enum TargetType { Exe, WinExe, Library, Module, None }

    // Indexes COMPILER.PlatformPEKind and PlatformMachine.
    internal enum PlatformEnum { AnyCPU = 0, X86 = 1, Itanium = 4, X64 = 5 }

    [Flags]
    internal enum CompilerCreationFlags { NONE = 0 }

    internal class COptionManager
    {
        /// <summary>
        /// Boolean switches start false and are set by the /name, /name+ and /name- forms in
        /// ProcessArgs.
        /// </summary>
        internal bool NoStdLib, Unsafe, CheckOverflow, GenerateDebugInfo, Optimize, FullPaths, WarnAsError, DelaySign;
        internal int WarningLevel = 4;
        internal LangVersionEnum LangVersion;
        internal PlatformEnum Platform;
        internal string ModuleAssemblyName, KeyFile, KeyContainer;
        internal List<string[]> ImportList = new List<string[]>();     // { alias or "", file } of /reference
        internal List<string> ModuleList = new List<string>(), LibPathList = new List<string>(), DefineList = new List<string>();
        /// <summary>
        /// Warning numbers without any CS prefix.
        /// </summary>
        internal HashSet<int> NoWarnList = new HashSet<int>(), WarnAsErrorList = new HashSet<int>();

        // /keyfile, /keycontainer and /delaysign become assembly attributes, emitted by name (GlobalAttrBind); the key
        // itself reaches OUTFILESYM.DefineAssembly from these options.
        internal void AddAssemblyAttributes(COMPILER compiler)
        {
            // With no manifest output file, no attributes are added.
            OUTFILESYM outfile = compiler.GetManifestOutFile();
            Action<string, object> add = (name, arg) =>
            {
                GLOBALATTRSYM attr = compiler.MainSymbolManager.CreateGlobalSym(SYMKIND.GLOBALATTRSYM, null, outfile) as GLOBALATTRSYM;
                attr.ElementKind = AttributeTargets.Assembly;
                // The attribute is named as text, not resolved here; its single positional
                // argument is the option's value.
                attr.AttributeName = "System.Reflection." + name;
                attr.PositionalArguments = new object[] { arg };
                compiler.AddAssemblyAttribute(attr);
            };
            if (outfile == null) return;
            if (KeyFile != null) add("AssemblyKeyFileAttribute", KeyFile);
            if (KeyContainer != null) add("AssemblyKeyNameAttribute", KeyContainer);
            if (DelaySign) add("AssemblyDelaySignAttribute", true);
        }

        // Reads @response files: one or more arguments a line, "quoted" ones may hold blanks; # starts a comment line.
        internal static List<string> ExpandArgs(CController controller, IEnumerable<string> args, HashSet<string> seen)
        {
            List<string> list = new List<string>();
            foreach (string arg in args)
            {
                // Only arguments that start with '@' are response files; all others pass through
                // in order.
                if (!arg.StartsWith("@")) { list.Add(arg); continue; }
                string[] lines;
                try { lines = File.ReadAllLines(arg.Substring(1)); }
                catch (Exception e) { controller.ReportError(CSCERRID.ERR_OpenResponseFile, new ErrArg(arg.Substring(1)), new ErrArg(e.Message)); continue; }
                // Each file is recorded by full path, so a file that names itself, directly or
                // through others, is reported once instead of recursing forever.
                if (!seen.Add(Path.GetFullPath(arg.Substring(1)))) { controller.ReportError(CSCERRID.ERR_DuplicateResponseFile, new ErrArg(arg.Substring(1))); continue; }
                List<string> inner = new List<string>();
                foreach (string line in lines)
                {
                    if (line.TrimStart().StartsWith("#")) continue;
                    // A quoted run counts as one argument and its quotes are dropped: "my file.cs"
                    // b.cs yields my file.cs and b.cs.
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(line, "\"[^\"]*\"|[^\\s\"]+"))
                        inner.Add(m.Value.Trim('"'));
                }
                // Arguments read from the file are expanded again, so a response file may name
                // other response files.
                list.AddRange(ExpandArgs(controller, inner, seen));
            }
            return list;
        }

        /// <summary>
        /// Empty or + turns a switch on, - turns it off, and any other value leaves it as it was.
        /// </summary>
        static bool Switch(string value, bool prev) { return value == "" || value == "+" ? true : value == "-" ? false : prev; }

        /// <summary>
        /// Both ',' and ';' separate list values, and empty pieces are dropped.
        /// </summary>
        static string[] Split(string value) { return value.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries); }

        internal void ProcessArgs(CController controller, List<string> args, CInputSet inputSet)
        {
            foreach (string arg in args)
            {
                int colon = arg.IndexOf(':');
                // The switch name is lowercased and stops at the first colon: "/Out:a.exe" gives
                // "out".
                string name = arg.Length < 2 ? "" : (colon < 0 ? arg.Substring(1) : arg.Substring(1, colon - 1)).ToLowerInvariant();
                // An absolute Unix path is a file, not an option.
                if (arg.Length < 2 || (arg[0] != '/' && arg[0] != '-') || (arg[0] == '/' && name.IndexOfAny(new char[] { '/', '.' }) >= 0))
                {
                    AddSourceFiles(controller, arg, inputSet);
                    continue;
                }
                string value = colon < 0 ? "" : arg.Substring(colon + 1);
                // A trailing + or - without a colon becomes the value: "/debug+" gives name
                // "debug" and value "+".
                if (colon < 0 && (name.EndsWith("+") || name.EndsWith("-")))
                {
                    value = name.Substring(name.Length - 1);
                    name = name.Substring(0, name.Length - 1);
                }
                // File-valued switches use the value with its surrounding quotes removed.
                string fileValue = value.Trim('"');
                // Switches that may stand alone clear this; the others report an error below if
                // their value is empty.
                bool needsValue = true;
                switch (name)
                {
                    case "out": inputSet.OutputFileName = fileValue; inputSet.OutputFileInfo = fileValue.Length > 0 ? new FileInfo(fileValue) : null; break;
                    case "t":
                    case "target":
                        switch (value.ToLowerInvariant())
                        {
                            case "exe": inputSet.Target = TargetType.Exe; break;
                            case "winexe": inputSet.Target = TargetType.WinExe; break;
                            case "library": inputSet.Target = TargetType.Library; break;
                            case "module": inputSet.Target = TargetType.Module; break;
                            default: controller.ReportError(CSCERRID.ERR_BadTargetType); break;
                        }
                        needsValue = false;
                        break;
                    case "r":
                    case "reference":
                        int eq = value.IndexOf('=');
                        // With an alias the whole rest is one file: "/r:A=lib.dll" adds { "A",
                        // "lib.dll" }; without one each listed file gets an empty alias.
                        if (eq > 0) ImportList.Add(new string[] { value.Substring(0, eq), value.Substring(eq + 1).Trim('"') });
                        else foreach (string f in Split(value)) ImportList.Add(new string[] { "", f.Trim('"') });
                        break;
                    case "addmodule": foreach (string f in Split(value)) ModuleList.Add(f.Trim('"')); break;
                    case "lib": foreach (string f in Split(value)) LibPathList.Add(f.Trim('"')); break;
                    case "d":
                    case "define": DefineList.AddRange(Split(value)); break;
                    case "m":
                    case "main": inputSet.MainClassName = value; break;
                    case "nostdlib": NoStdLib = Switch(value, NoStdLib); needsValue = false; break;
                    case "unsafe": Unsafe = Switch(value, Unsafe); needsValue = false; break;
                    case "checked": CheckOverflow = Switch(value, CheckOverflow); needsValue = false; break;
                    // Any value except "-" turns debug info on, so "/debug:full" counts as on.
                    case "debug": GenerateDebugInfo = value != "-"; needsValue = false; break;
                    case "o":
                    case "optimize": Optimize = Switch(value, Optimize); needsValue = false; break;
                    case "fullpaths": FullPaths = true; needsValue = false; break;
                    case "nologo": needsValue = false; break;
                    case "delaysign": DelaySign = Switch(value, DelaySign); needsValue = false; break;
                    case "warnaserror":
                        if (value == "" || value == "+" || value == "-") WarnAsError = value != "-";
                        else foreach (string n in Split(value)) { int w; if (int.TryParse(n, out w)) WarnAsErrorList.Add(w); }
                        needsValue = false;
                        break;
                    case "w":
                    case "warn":
                        // An unparsable level or one outside 0 to 4 is reported and the level is
                        // reset to 4.
                        if (!int.TryParse(value, out WarningLevel) || WarningLevel < 0 || WarningLevel > 4)
                        {
                            WarningLevel = 4;
                            controller.ReportError(CSCERRID.ERR_BadWarningLevel);
                        }
                        break;
                    // Case is folded before "CS" is removed, so "cs0168" and "168" both add 168.
                    case "nowarn": foreach (string n in Split(value)) { int w; if (int.TryParse(n.Trim().ToUpperInvariant().Replace("CS", ""), out w)) NoWarnList.Add(w); } break;
                    case "platform":
                        switch (value.ToLowerInvariant())
                        {
                            case "anycpu": Platform = PlatformEnum.AnyCPU; break;
                            case "x86": Platform = PlatformEnum.X86; break;
                            case "itanium": Platform = PlatformEnum.Itanium; break;
                            case "x64": Platform = PlatformEnum.X64; break;
                            default: controller.ReportError(CSCERRID.ERR_BadPlatformType, new ErrArg(value)); break;
                        }
                        break;
                    case "langversion":
                        switch (value.ToLowerInvariant())
                        {
                            case "iso-1": LangVersion = LangVersionEnum.ISO_1; break;
                            case "iso-2": LangVersion = LangVersionEnum.ISO_2; break;
                            // "3" and "default" both select the default language version.
                            case "3": case "default": LangVersion = LangVersionEnum.Default; break;
                            default: controller.ReportError(CSCERRID.ERR_BadCompatMode, new ErrArg(value)); break;
                        }
                        break;
                    case "moduleassemblyname": ModuleAssemblyName = value; break;
                    case "res":
                    case "resource":
                    case "linkres":
                    case "linkresource":
                        // res and resource embed the file; linkres and linkresource only link it.
                        AddResource(controller, value, name.StartsWith("res"), inputSet);
                        break;
                    case "win32res": inputSet.Win32ResourceFileInfo = new FileInfo(fileValue); break;
                    case "win32icon": inputSet.Win32IconFileInfo = new FileInfo(fileValue); break;
                    case "keyfile": KeyFile = fileValue; break;
                    case "keycontainer": KeyContainer = value; break;
                    case "pdb": inputSet.PDBFileName = fileValue; break;
                    case "filealign":
                        // The alignment must be a power of two from 512 to 8192: 1024 passes, 1000
                        // fails since 1000 & 999 is not 0.
                        if (!int.TryParse(value, out inputSet.FileAlignment) || inputSet.FileAlignment < 512 || inputSet.FileAlignment > 8192 || (inputSet.FileAlignment & (inputSet.FileAlignment - 1)) != 0)
                            controller.ReportError(CSCERRID.ERR_InvalidFileAlignment, new ErrArg(value));
                        break;
                    case "baseaddress":
                        string hex = value.ToLowerInvariant();
                        // A 0x prefix means hexadecimal; anything else is read as a decimal
                        // number.
                        bool ok = hex.StartsWith("0x") ? ulong.TryParse(hex.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out inputSet.ImageBaseAddress)
                            : ulong.TryParse(hex, out inputSet.ImageBaseAddress);
                        if (!ok) controller.ReportError(CSCERRID.ERR_BadBaseNumber, new ErrArg(value));
                        break;
                    default:
                        controller.ReportError(CSCERRID.ERR_BadSwitch, new ErrArg(arg));
                        // An unknown switch is reported once, without the additional missing-value
                        // error.
                        needsValue = false;
                        break;
                }
                if (needsValue && value.Length == 0)
                    controller.ReportError(CSCERRID.ERR_SwitchNeedsString, new ErrArg(arg));
            }
            // The conflict is checked after all arguments, so the two switches may come in any
            // order.
            if (inputSet.Win32ResourceFileInfo != null && inputSet.Win32IconFileInfo != null)
                controller.ReportError(CSCERRID.ERR_CantHaveWin32ResAndIcon);
        }

        // A name, or a pattern with * and ?, relative to the current folder.
        static void AddSourceFiles(CController controller, string arg, CInputSet inputSet)
        {
            string[] files = { arg };
            // A wildcard is only allowed in the file name part and is matched in the named folder,
            // or the current one if none is given.
            if (arg.IndexOfAny(new char[] { '*', '?' }) >= 0)
            {
                string dir = Path.GetDirectoryName(arg);
                files = Directory.Exists(dir == "" ? "." : dir) ? Directory.GetFiles(dir == "" ? "." : dir, Path.GetFileName(arg)) : new string[0];
                // When nothing matches, the pattern itself is kept so it gets reported as not
                // found.
                if (files.Length == 0) files = new string[] { arg };
            }
            foreach (string file in files)
            {
                FileInfo fi = new FileInfo(file);
                if (!fi.Exists) controller.ReportError(CSCERRID.ERR_FileNotFound, new ErrArg(file));
                else if (inputSet.SourceFileDictionary.Contains(fi.FullName)) controller.ReportError(CSCERRID.WRN_FileAlreadyIncluded, new ErrArg(file));
                else inputSet.SourceFileDictionary.Add(fi.FullName, new CSourceFileInfo { FileInfo = fi, SearchName = file });
            }
        }

        // file[,logical name[,public|private]]
        static void AddResource(CController controller, string value, bool embed, CInputSet inputSet)
        {
            string[] parts = value.Split(',');
            // Only the file part has its quotes removed; the logical name and access parts are
            // used as written.
            FileInfo fi = new FileInfo(parts[0].Trim('"'));
            if (!fi.Exists) { controller.ReportError(CSCERRID.ERR_FileNotFound, new ErrArg(parts[0])); return; }
            CResourceFileInfo info = new CResourceFileInfo { FileInfo = fi, SearchName = parts[0].Trim('"'), Embed = embed };
            // Without a logical name the file's own name is used.
            info.LogicalName = parts.Length > 1 ? parts[1] : fi.Name;
            // Only "private" changes the access; any other third part leaves it unchanged.
            if (parts.Length > 2 && parts[2].ToLowerInvariant() == "private") info.Access = System.Reflection.ResourceAttributes.Private;
            // Logical names must be unique across all embedded and linked resources.
            if (inputSet.ResourceFileDictionary.Contains(info.LogicalName)) controller.ReportError(CSCERRID.ERR_ResourceNotUnique, new ErrArg(info.LogicalName));
            else inputSet.ResourceFileDictionary.Add(info.LogicalName, info);
        }
    }
}
