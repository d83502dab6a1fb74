/*
 * Abstract base for an executable or library file. It holds the controller, the name, the file
 * info, the linker, a custom attribute list and a name-to-type dictionary. Init runs InitBase and
 * then SetFile, and Clear resets this state so the object can be reused. The query methods
 * GetModules, GetCustomAttributes, GetType and GetAllTypes return null in this class, so here
 * ReadCustomAttributes adds nothing. When an override of GetCustomAttributes supplies attributes,
 * ReadCustomAttributes merges them into a list without adding duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Elcs
{
    /// <summary>
    /// Class representing a metadata file: an executable or dll with or without MSIL.
    /// </summary>
    internal abstract class CMetadataFile
    {
        /// <summary>Controller object.</summary>
        protected CController controller;

        /// <summary>Metadata file name.</summary>
        protected string name;

        /// <summary>File info object.</summary>
        protected FileInfo fileInfo;

        protected bool isDeclared;

        /// <summary>'true' if no meta data or MSIL in the file.</summary>
        protected bool noMetaData;

        /// <summary>Assembly linker object.</summary>
        protected CAsmLink linker;

        internal CController Controller
        {
            get { return controller; }
        }

        internal virtual string Name
        {
            get { return name; }
        }

        internal FileInfo FileInfo
        {
            get { return fileInfo; }
        }

        internal virtual string FileName
        {
            // Null until SetFile or Init supplies a FileInfo, and null again after Clear;
            // FileFullName below works the same way.
            get { return fileInfo == null ? null : fileInfo.Name; }
        }

        internal virtual string FileFullName
        {
            get { return fileInfo == null ? null : fileInfo.FullName; }
        }

        /// <summary>
        /// The base class has no assembly identity, so callers must handle null here and from
        /// AssemblyNameObject.
        /// </summary>
        internal virtual string AssemblyNameString
        {
            get { return null; }
        }

        internal virtual AssemblyName AssemblyNameObject
        {
            get { return null; }
        }

        internal List<Attribute> CustomAttributeList
        {
            get { return customAttributeList; }
        }

        internal int CustomAttributeCount
        {
            // Never throws for a missing list, because the list is created with the object and
            // Clear only empties it.
            get { return customAttributeList.Count; }
        }

        internal CNameToTypeDictionary NameToTypeDictionary
        {
            get { return nameToTypeDictionary; }
        }


        /// <summary>
        /// Created once and emptied by Clear rather than replaced, so a reference taken through
        /// CustomAttributeList stays valid after a reset.
        /// </summary>
        protected List<Attribute> customAttributeList = new List<Attribute>();

        protected CNameToTypeDictionary nameToTypeDictionary = new CNameToTypeDictionary();


        // --------------------------------------------------------------------
        internal CMetadataFile(CController cntr)
        {
            // Only the controller is set here; name, file and linker stay null until SetName and
            // Init are called.
            this.controller = cntr;
        }

        // --------------------------------------------------------------------
        /// <summary>Re-initialize.</summary>
        internal virtual void Clear()
        {
            // Clear leaves the controller and noMetaData unchanged and empties both collections in
            // place.
            name = null;

            fileInfo = null;

            isDeclared = false;

            linker = null;

            customAttributeList.Clear();

            nameToTypeDictionary.Clear();
        }

        // --------------------------------------------------------------------
        internal virtual void SetName(string str)
        {
            this.name = str;
        }

        // --------------------------------------------------------------------
        /// <summary>Set file info.</summary>
        internal virtual bool SetFile(FileInfo fi)
        {
            // The base version accepts any value, including null, and always reports success.
            this.fileInfo = fi;
            return true;
        }

        // --------------------------------------------------------------------
        /// <summary>Initialize the base-class properties.</summary>
        internal void InitBase(CAsmLink linker)
        {
            this.linker = linker;
        }

        // --------------------------------------------------------------------
        ///<summary>Initialize.</summary>
        internal virtual bool Init(FileInfo fi, CAsmLink linker)
        {
            // InitBase runs first, so an overriding SetFile can already use the linker.
            InitBase(linker);
            SetFile(fi);
            // Returns true whatever SetFile returned.
            return true;
        }

        // --------------------------------------------------------------------
        /// <summary>Return a list of all Modules.</summary>
        internal virtual System.Reflection.Module[] GetModules()
        {
            return null;
        }

        // --------------------------------------------------------------------
        /// <summary>Return array of custom attributes.</summary>
        internal virtual object[] GetCustomAttributes(bool includeInherited)
        {
            return null;
        }

        // --------------------------------------------------------------------
        /// <summary>Fill a list with all custom attributes on this meta data file.</summary>
        internal virtual bool ReadCustomAttributes(List<Attribute> attrList, bool includeInherited)
        {
            // A null target list fails; an empty or missing attribute array succeeds and leaves
            // the list unchanged.
            if (attrList == null) return false;

            object[] attrArr = GetCustomAttributes(includeInherited);
            if (attrArr == null || attrArr.Length == 0) return true;

            Attribute attrAttr;
            Attribute existingAttr;
            foreach (Object attrObj in attrArr)
            {
                // Array entries that are not Attribute instances are skipped without error.
                attrAttr = attrObj as Attribute;
                existingAttr = null;
                if (attrAttr != null)
                {
                    // Linear scan with Attribute.Equals, which compares type and field values. For
                    // example, an empty list and an array holding two equal attributes: the first
                    // is added, the second matches it and is skipped, leaving one entry.
                    foreach (Attribute attr in attrList)
                    {
                        if (attrAttr.Equals(attr))
                        {
                            existingAttr = attr;
                            break;
                        }
                    }
                    if (existingAttr == null)
                    {
                        attrList.Add(attrAttr);
                    }
                }
            }
            return true;
        }

        // --------------------------------------------------------------------
        /// <summary>Fill "this" list with all custom attributes on this meta data file.</summary>
        internal virtual bool ReadCustomAttributes(bool includeInherited)
        {
            // Fills the object's own list; a second call adds nothing already present, because
            // equal attributes are skipped.
            return ReadCustomAttributes(customAttributeList, includeInherited);
        }

        // --------------------------------------------------------------------
        internal virtual Type GetType(string name)
        {
            return null;
        }

        // --------------------------------------------------------------------
        internal virtual Type[] GetAllTypes()
        {
            return null;
        }
    }; // class CMetadataFile
}
