/*
 * Small helpers the compiler shares. Two wrap FileInfo and DirectoryInfo creation so that a
 * failure comes back as false plus the caught exception, and one chooses how a file name appears
 * in messages. Others clean console text, assert only in debug builds, build
 * DecimalConstantAttribute arguments and custom attribute builders, and compare strings without
 * case. None of them keeps state between calls, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace Elcs
{
    internal static class IOUtil
    {
        internal static bool CreateDirectoryInfo(string path, out DirectoryInfo dirInfo, out Exception excp)
        {
            // Both out values start null, so after a failure dirInfo is null and after a success
            // excp is null.
            dirInfo = null; excp = null;
            try { dirInfo = new DirectoryInfo(path); return true; }
            catch (Exception e) { excp = e; return false; }
        }

        internal static bool CreateFileInfo(string path, out FileInfo fileInfo, out Exception excp)
        {
            fileInfo = null; excp = null;
            try { fileInfo = new FileInfo(path); return true; }
            catch (Exception e) { excp = e; return false; }
        }

        // The full path with /fullpaths, else the name as it was given.
        internal static string SelectFileName(FileInfo fileInfo, bool fullPath)
        {
            if (fileInfo == null) return null;
            if (fullPath) return fileInfo.FullName;
            // Adding exactly one separator makes the prefix match whole directory names only. With
            // current directory C:\w, the file C:\w\a.cs becomes a.cs, while C:\wx\a.cs keeps its
            // full name.
            string cur = Directory.GetCurrentDirectory().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fileInfo.FullName.StartsWith(cur) ? fileInfo.FullName.Substring(cur.Length) : fileInfo.FullName;
        }
    }

    internal static class CharUtil
    {
        // Replaces control characters, which would garble the console, by '?'.
        internal static void ClobberBadChars(ref string str)
        {
            char[] chars = str.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] < ' ' && chars[i] != '\t') chars[i] = '?';
            str = new string(chars);
        }
    }

    internal static class DebugUtil
    {
        /// <summary>
        /// Because of Conditional("DEBUG"), every call to this method, arguments included, vanishes
        /// from builds that do not define DEBUG.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal static void VsFail(string message)
        {
            System.Diagnostics.Debug.Fail(message);
        }

        [System.Diagnostics.Conditional("DEBUG")]
        internal static void VsVerify(bool condition, string message)
        {
            System.Diagnostics.Debug.Assert(condition, message);
        }
    }

    internal static class Util
    {
        // The arguments of DecimalConstantAttribute(byte scale, byte sign, uint hi, uint mid, uint low),
        // or of its (byte, byte, int, int, int) form, for the value d.
        internal static object[] GetDecimalConstantAttributeArguments(ConstructorInfo ctor, decimal d)
        {
            int[] bits = decimal.GetBits(d);
            // The fourth int from GetBits holds the scale in bits 16 to 23 and the sign in its top
            // bit, so a negative value makes that int negative. For -1.5m the bits are 15, 0 and
            // 0, with scale 1 and sign 1.
            byte scale = (byte)((bits[3] >> 16) & 0xFF), sign = (byte)(bits[3] < 0 ? 1 : 0);
            // The int-typed form gets the same bit patterns as signed values, so a word whose top
            // bit is set arrives negative.
            if (ctor != null && ctor.GetParameters().Length == 5 && ctor.GetParameters()[2].ParameterType == typeof(int))
                return new object[] { scale, sign, bits[2], bits[1], bits[0] };
            return new object[] { scale, sign, (uint)bits[2], (uint)bits[1], (uint)bits[0] };
        }
    }

    internal static class SystemConverter
    {
        internal static TYPESYM AggTypeSymToTypeSym(AGGTYPESYM sym) { return sym; }
        internal static AGGTYPESYM TypeSymToAggTypeSym(TYPESYM sym) { return sym as AGGTYPESYM; }
    }

    internal class StringEqualityComparerIgnoreCase : IEqualityComparer<string>
    {
        public bool Equals(string x, string y) { return String.Equals(x, y, StringComparison.OrdinalIgnoreCase); }
        public int GetHashCode(string s) { return s == null ? 0 : s.ToLowerInvariant().GetHashCode(); }
    }

    internal static class ReflectionUtil
    {
        internal static CustomAttributeBuilder CreateCustomAttributeBuilder(ConstructorInfo ctor, object[] args,
            PropertyInfo[] props, object[] propValues, FieldInfo[] fields, object[] fieldValues)
        {
            // Null arrays are replaced by empty ones, because CustomAttributeBuilder rejects null
            // for any of them.
            return new CustomAttributeBuilder(ctor, args ?? new object[0],
                props ?? new PropertyInfo[0], propValues ?? new object[0],
                fields ?? new FieldInfo[0], fieldValues ?? new object[0]);
        }
    }

    internal static class MetaDataHelper
    {
        // The full metadata name of an aggregate: Namespace.Outer+Inner`1.
        internal static bool GetFullName(AGGSYM aggSym, out string fullName)
        {
            fullName = null;
            if (aggSym == null) return false;
            Type type = aggSym.Type;
            // Type.FullName is null for forms such as generic parameters, and that case also
            // counts as failure.
            if (type != null) { fullName = type.FullName; return fullName != null; }
            return false;
        }
    }
}
