/*
 * Holds assembly identity values read from attributes. NeedToInit maps an attribute type, by its
 * full name, to the Kind of value it carries, returning None for a null or unrelated type. The
 * setters store values in nullable or reference fields, so null means the value was never set.
 * Only culture and version parsing can fail, and they return the exception through the out
 * parameter instead of throwing.
 */
using System;
using System.Configuration.Assemblies;
using System.Globalization;

namespace Elcs
{
    // Identity attributes read early (EarlyGlobalAttrBind) because they must reach DefineAssembly.
    internal class CAssemblyInitialAttributes
    {
        internal enum Kind { None, HashAlgorithm, Culture, DelaySign, KeyFile, KeyName, Version }

        internal AssemblyHashAlgorithm? HashAlgorithm;
        internal CultureInfo Culture;
        internal bool? DelaySign;
        internal string KeyFile, KeyName;
        internal Version Version;

        internal static Kind NeedToInit(Type attrType)
        {
            switch (attrType == null ? null : attrType.FullName)
            {
                case "System.Reflection.AssemblyAlgorithmIdAttribute": return Kind.HashAlgorithm;
                case "System.Reflection.AssemblyCultureAttribute": return Kind.Culture;
                case "System.Reflection.AssemblyDelaySignAttribute": return Kind.DelaySign;
                case "System.Reflection.AssemblyKeyFileAttribute": return Kind.KeyFile;
                case "System.Reflection.AssemblyKeyNameAttribute": return Kind.KeyName;
                case "System.Reflection.AssemblyVersionAttribute": return Kind.Version;
                default: return Kind.None;
            }
        }

        internal bool SetHashAlgorithm(AssemblyHashAlgorithm alg) { HashAlgorithm = alg; return true; }
        internal bool SetDelaySign(bool delaySign, out Exception ex) { ex = null; DelaySign = delaySign; return true; }
        internal bool SetKeyFile(string file, out Exception ex) { ex = null; KeyFile = file; return true; }
        internal bool SetKeyName(string name, out Exception ex) { ex = null; KeyName = name; return true; }

        internal bool SetCulture(string name, out Exception ex)
        {
            ex = null;
            // A null name is passed as an empty string; a name the constructor rejects throws, and
            // the catch turns that into a false result with the exception in ex.
            try { Culture = new CultureInfo(name ?? ""); return true; }
            catch (Exception e) { ex = e; return false; }
        }

        // "major[.minor[.build[.revision]]]"; a last "*" as build or revision is filled from the clock.
        internal bool SetVersion(string text, out Exception ex)
        {
            ex = null;
            try
            {
                string[] parts = text.Split('.');
                if (parts.Length > 4) throw new FormatException("Invalid version string: " + text);
                int[] v = new int[4];
                DateTime now = DateTime.Now;
                for (int i = 0; i < parts.Length; i++)
                {
                    // A star is accepted only as the last of three or four parts; anywhere else it
                    // reaches ushort.Parse and fails.
                    if (parts[i] == "*" && i >= 2 && i == parts.Length - 1)
                    {
                        // For "1.2.*" the build is the day count since a fixed base date and the
                        // revision is seconds since midnight halved, so at 10:00 it is 36000 / 2 =
                        // 18000; for "1.2.3.*" only the revision is filled.
                        if (i == 2) v[2] = (int)(now.Date - new DateTime(2000, 1, 1)).TotalDays;
                        v[3] = (int)now.TimeOfDay.TotalSeconds / 2;
                        break;
                    }
                    // NumberStyles.None allows digits only, so a sign, a space or an empty part
                    // throws; parts not given stay 0.
                    v[i] = ushort.Parse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture);
                    if (v[i] == ushort.MaxValue) throw new FormatException("Invalid version string: " + text);
                }
                Version = new Version(v[0], v[1], v[2], v[3]);
                return true;
            }
            catch (Exception e) { ex = e; return false; }
        }
    }

    internal class CErrorSuppression
    {
    }
}
