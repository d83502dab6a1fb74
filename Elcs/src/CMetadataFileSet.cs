using System;
using System.Collections.Generic;
using System.Reflection;

namespace Elcs
{
    /// <summary>Base class representing a set of meta data files (modules or assemblies).</summary>
    /// <typeparam name="MD">Type of meta data file.</typeparam>
    internal class CMetadataFileSet<MD> where MD : CMetadataFile
    {
        private void Clear()
        {
            metadataDictionary.Clear();
        }

        /// <summary>Add meta data file if it is not already in the list.</summary>
        internal virtual void Add(MD mdfile)
        {
            if (mdfile == null || string.IsNullOrEmpty(mdfile.Name)) return;

            try
            {
                if (!metadataDictionary.ContainsKey(mdfile.Name))
                {
                    metadataDictionary.Add(mdfile.Name, mdfile);
                }
            }
            catch (ArgumentException)
            {
                /* ignore if the key is already in the dictionary */
            }
        }

        /// <summary>Return the object in the set with the given name.</summary>
        internal virtual MD Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            MD mdfile = default(MD);
            try
            {
                if (metadataDictionary.TryGetValue(name, out mdfile))
                {
                    return mdfile;
                }
            }
            catch (ArgumentException)
            {
                /* ignore if the key is not in the dictionary */
            }
            return default(MD);
        }

        /// <summary>
        /// Keys use the default case-sensitive string comparer.
        /// </summary>
        protected Dictionary<string, MD> metadataDictionary = new Dictionary<string, MD>();

    } // class CMetadataFileSet
    
    internal class CAssemblySet : CMetadataFileSet<CAssemblyEx>
    {
        // --------------------------------------------------------------------
        internal CAssemblyEx CreateInstance(CController cntr, Assembly asm)
        {
            if (asm == null) return null;

            // A match is found only if a stored file's Name equals asm.FullName exactly.
            CAssemblyEx asmex = Get(asm.FullName);
            if (asmex != null) return asmex;

            asmex = new CAssemblyEx(cntr);
            asmex.SetAssembly(asm);
            Add(asmex);
            return asmex;
        }

        internal CAssemblyEx CreateInstance(CController cntr, string fileName, CAssemblyEx.LoadMethod meth)
        {
            Exception ex;
            // On a failed load the exception is discarded and null is returned.
            Assembly asm = CAssemblyEx.LoadFrom(meth, fileName, out ex);
            if (asm == null) return null;
            return CreateInstance(cntr, asm);
        }
    }
    
};
