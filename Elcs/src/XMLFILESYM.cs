using System.Collections.Generic;
using System.Reflection.Emit;

namespace Elcs
{
    //
    // Symbol for an XML file.
    /////////////////////////////////////////////////////////////////////////////////

    class XMLFILESYM : SYM
    {
    } // class XMLFILESYM

    //
    // Represents a list of other SYM objects effectively globally sorted primarily on a key and secondarily on
    // SYM kind and then further sorted on Name if both exist. Each element has an unique name.
    /////////////////////////////////////////////////////////////////////////////////

    class SORTEDLIST
    {
        internal List<SYM> symlist;
    }; // class SORTEDLIST

    //
    // A singleton use for making some SYMS to have unique kind even they are derived classes that
    // might already have kind declared as internal children. It's beneficial for making switch case work.
    /////////////////////////////////////////////////////////////////////////////////

    class MISCSYM : SYM
    {
        /// <summary>
        /// Only one kind exists at present; MiscKind gives these symbols a distinct kind for switch
        /// statements.
        /// </summary>
        internal enum TYPE
        {
            TYPE,
        };
        internal TYPE MiscKind;

        internal void Init(TYPE typ)
        {
            MiscKind = typ;
        }
    } // class MISCSYM 

    //
    // Represents a helper object for all the assemblies referenced in an only one source file.
    // IMPORTANT NOTE: for each source file using the same assembly, a separate EXTALIASSSYM object will be created.
    //                 Bit operation between the bitset from the EXTALIASSSYM and bitset from the other like objects
    //                 could determine whether or not those two EXTALIASSYM objects refer to the same assembly.
    /////////////////////////////////////////////////////////////////////////////////

    class EXTERNALIASSYM : SYM
    {
        /// <summary>
        /// The order of this list is the lookup order within the file.
        /// </summary>
        List<SYM> inFileList = new List<SYM>(); // the lookup order.
        /// <summary>
        /// Intersecting these bitsets between aliases shows whether they refer to the same
        /// assembly.
        /// </summary>
        BitSet bsetAssemblies = new BitSet();   // ID for the assemblies
        private int assemblyID;

        internal List<SYM> InFileList
        {
            get { return inFileList; }
        }

        internal BitSet AssembliesBitset
        {
            get { return bsetAssemblies; }
        }

        internal int GetAssemblyID()
        {
            return assemblyID;
        }

        internal void SetAssemblyID(int id)
        {
            assemblyID = id;
        }

        /// <summary>
        /// Returns the last entry in lookup order, or null when the list is empty.
        /// </summary>
        internal SYM GetInfileListTail()
        {
            if (inFileList != null && inFileList.Count > 0)
                return inFileList[inFileList.Count - 1];
            return null;
        }

        internal NSAIDSYM NsAidSym;
        
        /////////////////////////////////////////////////////////
        // Members hiding those of the parent.
        internal void GetParseTree() { }
        /// <summary>
        /// These hide the inherited members on purpose, because they have no meaning for an alias.
        /// </summary>
        internal void GetInputFile() { }
        internal void GetModule() { }
        internal void ContainingDeclaration() { }
        internal void GetAttributesNode() { }
        internal void IsContainedInDeprecated() { }
        internal void IsVirtual() { }
        internal void IsOverride() { }
    } // end of class EXTERNALIASSYM

} // namespace Elcs
