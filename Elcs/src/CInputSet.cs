/*
 * Holds the inputs and settings for one output file. CInputSet keeps its source and resource files
 * in string-keyed dictionaries, next to the output name, target kind and image settings.
 * CDictionary is the shared base for such maps: it builds its map in the constructor through the
 * overridable SetDictionary.
 */
using System.Collections.Generic;
using System.IO;

namespace Elcs
{
    internal abstract class CDictionary<CDATA> where CDATA : class
    {
        protected Dictionary<string, CDATA> cdataDictionary;

        /// <summary>
        /// SetDictionary is virtual, so an override runs from here, before any constructor body of
        /// the derived class has run.
        /// </summary>
        internal CDictionary() { SetDictionary(); }

        internal virtual void SetDictionary() { cdataDictionary = new Dictionary<string, CDATA>(); }

        /// <summary>
        /// Copies the key/value pairs into a new map, so adding to or removing from the copy leaves
        /// this map unchanged; the value objects themselves are shared.
        /// </summary>
        internal virtual void DuplicateDictionary(out Dictionary<string, CDATA> destDic) { destDic = new Dictionary<string, CDATA>(cdataDictionary); }

        internal Dictionary<string, CDATA> Dictionary { get { return cdataDictionary; } }
        internal int Count { get { return cdataDictionary.Count; } }
        internal bool Contains(string key) { return cdataDictionary.ContainsKey(key); }
        /// <summary>
        /// Uses the indexer rather than Dictionary.Add, so a repeated key replaces the earlier
        /// entry instead of throwing.
        /// </summary>
        internal void Add(string key, CDATA data) { cdataDictionary[key] = data; }
    }

    internal class CSourceFileInfo
    {
        internal FileInfo FileInfo;
        internal string SearchName;   // the name as the command line gave it
    }

    internal class CResourceFileInfo
    {
        internal FileInfo FileInfo;
        internal string SearchName, LogicalName;
        /// <summary>
        /// Access starts as Public and stays so unless the caller changes it.
        /// </summary>
        internal bool Embed;          // /resource; false for /linkresource
        internal System.Reflection.ResourceAttributes Access = System.Reflection.ResourceAttributes.Public;
    }

    // The sources, resources and options of one output file.
    internal class CInputSet
    {
        internal CDictionaryNoCase<CSourceFileInfo> SourceFileDictionary = new CDictionaryNoCase<CSourceFileInfo>();
        internal CDictionaryNoCase<CResourceFileInfo> ResourceFileDictionary = new CDictionaryNoCase<CResourceFileInfo>();
        internal string OutputFileName, MainClassName, PDBFileName;
        internal FileInfo OutputFileInfo, Win32ResourceFileInfo, Win32IconFileInfo;
        internal TargetType Target = TargetType.Exe;
        internal ulong ImageBaseAddress;
        internal int FileAlignment;
    }
}
