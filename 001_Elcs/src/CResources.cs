using System;
using System.Collections.Generic;

namespace Elcs
{
    // Strings that are not error texts; their values lie above every error number.
    internal enum ResNo
    {
        CSCSTR_First = 100000,
        CSCSTR_AK_CLASS, CSCSTR_AK_DELEGATE, CSCSTR_AK_ENUM, CSCSTR_AK_INTERFACE, CSCSTR_AK_STRUCT, CSCSTR_AK_UNKNOWN,
        CSCSTR_AnonMethod, CSCSTR_ERRORSYM, CSCSTR_GlobalNamespace, CSCSTR_LambdaExpression, CSCSTR_MethodGroup, CSCSTR_NULL,
        CSCSTR_SK_ALIAS, CSCSTR_SK_CLASS, CSCSTR_SK_EVENT, CSCSTR_SK_EXTERNALIAS, CSCSTR_SK_FIELD, CSCSTR_SK_METHOD,
        CSCSTR_SK_NAMESPACE, CSCSTR_SK_PROPERTY, CSCSTR_SK_TYVAR, CSCSTR_SK_VARIABLE,
    }

    internal static class CResources
    {
        static readonly Dictionary<ResNo, string> strings = new Dictionary<ResNo, string>
        {
            { ResNo.CSCSTR_AK_CLASS, "class" }, { ResNo.CSCSTR_AK_DELEGATE, "delegate" }, { ResNo.CSCSTR_AK_ENUM, "enum" },
            { ResNo.CSCSTR_AK_INTERFACE, "interface" }, { ResNo.CSCSTR_AK_STRUCT, "struct" }, { ResNo.CSCSTR_AK_UNKNOWN, "type" },
            { ResNo.CSCSTR_AnonMethod, "anonymous method" }, { ResNo.CSCSTR_ERRORSYM, "<error>" },
            { ResNo.CSCSTR_GlobalNamespace, "<global namespace>" }, { ResNo.CSCSTR_LambdaExpression, "lambda expression" },
            { ResNo.CSCSTR_MethodGroup, "method group" }, { ResNo.CSCSTR_NULL, "<null>" },
            { ResNo.CSCSTR_SK_ALIAS, "alias" }, { ResNo.CSCSTR_SK_CLASS, "type" }, { ResNo.CSCSTR_SK_EVENT, "event" },
            { ResNo.CSCSTR_SK_EXTERNALIAS, "extern alias" }, { ResNo.CSCSTR_SK_FIELD, "field" }, { ResNo.CSCSTR_SK_METHOD, "method" },
            { ResNo.CSCSTR_SK_NAMESPACE, "namespace" }, { ResNo.CSCSTR_SK_PROPERTY, "property" },
            { ResNo.CSCSTR_SK_TYVAR, "type parameter" }, { ResNo.CSCSTR_SK_VARIABLE, "variable" },
            // error texts, by CSCERRID number
            { (ResNo)6, "Metadata file '{0}' was not found" },
            { (ResNo)12, "The type '{0}' is defined in an assembly that is not referenced; add a reference to assembly '{1}'" },
            { (ResNo)16, "The output file '{0}' could not be written: '{1}'" },
            { (ResNo)17, "Program '{0}' has more than one entry point: '{1}'; use /main to name the class that holds it" },
            { (ResNo)18, "The directory of the common language runtime could not be found: {0}" },
            { (ResNo)28, "'{0}' does not have the signature of an entry point" },
            { (ResNo)67, "The event '{0}' is never used" },
            { (ResNo)169, "The private field '{0}' is never used" },
            { (ResNo)402, "'{0}': an entry point may not be generic nor be in a generic type" },
            { (ResNo)414, "The private field '{0}' is assigned but its value is never read" },
            { (ResNo)454, "Type parameters '{0}' and '{1}' have a circular constraint" },
            { (ResNo)455, "Type parameter '{0}' inherits the conflicting constraints '{1}' and '{2}'" },
            { (ResNo)456, "Type parameter '{1}' has the 'struct' constraint, so it cannot be a constraint of '{0}'" },
            { (ResNo)518, "The standard library '{0}' could not be found" },
            { (ResNo)579, "The attribute '{0}' is given more than once" },
            { (ResNo)591, "The argument of attribute '{0}' is not valid" },
            { (ResNo)617, "'{0}' is not a valid named attribute argument; it must be a public read-write field or property that is not static or const" },
            { (ResNo)619, "'{0}' is obsolete: '{1}'" },
            { (ResNo)625, "'{0}': a field of a type with explicit StructLayout needs a FieldOffset attribute" },
            { (ResNo)636, "FieldOffset is allowed only on members of types with StructLayout(LayoutKind.Explicit)" },
            { (ResNo)637, "FieldOffset is not allowed on static or const fields" },
            { (ResNo)643, "The named attribute argument '{0}' is given more than once" },
            { (ResNo)649, "The field '{0}' is never assigned, so it always has its default value {1}" },
            { (ResNo)684, "'{0}' has CoClassAttribute but not ComImportAttribute" },
            { (ResNo)734, "/moduleassemblyname may be used only when building a module" },
            { (ResNo)1508, "The resource name '{0}' is used more than once" },
            { (ResNo)1509, "The resource '{0}' cannot be referenced when no assembly is built" },
            { (ResNo)1555, "The class '{0}' given for the Main method was not found" },
            { (ResNo)1556, "'{0}' given for the Main method must be a class or a struct" },
            { (ResNo)1558, "'{0}' has no static Main method suitable for an entry point" },
            { (ResNo)1562, "No source files were given: with no sources the /out option must name the output" },
            { (ResNo)1565, "/win32res and /win32icon cannot be used together" },
            { (ResNo)1576, "Closing the assembly failed: {0}" },
            { (ResNo)1577, "Building the assembly failed: {0}" },
            { (ResNo)1617, "'{0}' is not a valid value for /langversion: use ISO-1, ISO-2, 3 or default" },
            { (ResNo)1647, "The expression is too long or too complex to compile near '{0}'" },
            { (ResNo)1672, "'{0}' is not a valid platform: use x86, Itanium, x64 or anycpu" },
            { (ResNo)1679, "'{0}' is not a valid identifier for an extern alias of /reference" },
            { (ResNo)1681, "The alias 'global' cannot be given to an extern alias" },
            { (ResNo)1689, "Conditional is valid only on methods and attribute classes, not on '{0}'" },
            { (ResNo)1699, "Use the command line option '{0}' rather than the attribute '{1}'" },
            { (ResNo)1716, "Do not use FixedBufferAttribute; use the 'fixed' field modifier" },
            { (ResNo)1724, "The value of DefaultCharSet is not valid" },
            { (ResNo)1900, "The warning level must be between 0 and 4" },
            { (ResNo)2001, "The source file '{0}' was not found" },
            { (ResNo)2002, "The source file '{0}' is given more than once" },
            { (ResNo)2005, "The option '{0}' needs a file name" },
            { (ResNo)2007, "Unknown option: '{0}'" },
            { (ResNo)2011, "The response file '{0}' could not be opened: {1}" },
            { (ResNo)2013, "'{0}' is not a valid image base address" },
            { (ResNo)2017, "/main cannot be given when building a library or a module" },
            { (ResNo)2019, "The target type must be exe, winexe, library or module" },
            { (ResNo)2024, "'{0}' is not a valid file alignment" },
            { (ResNo)2030, "'{0}' is a directory, not a file" },
            { (ResNo)2032, "The compilation was cancelled" },
            { (ResNo)3012, "Put CLSCompliant on the assembly, not on the module" },
            { (ResNo)3013, "An added module must have CLSCompliant as the assembly has" },
            { (ResNo)3017, "A module's CLSCompliant must agree with the assembly's" },
            { (ResNo)5001, "Program '{0}' has no static 'Main' method suitable for an entry point" },
        };

        internal static bool GetString(ResNo resNo, out string str, out Exception excp)
        {
            excp = null;
            return strings.TryGetValue(resNo, out str);
        }
    }
}
