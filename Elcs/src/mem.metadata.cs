/*
 * Caches reflection MemberInfo objects for symbols, keyed by the symbol together with its class
 * and method type arguments. Key normalizes and compares those three parts, Entry pairs a key with
 * its MemberInfo, and the map keeps entries in a dictionary. GetEntry finds or creates an entry
 * whose MemberInfo starts null for the caller to fill in. GetMemberInfo only looks up, and it
 * returns null when nothing is stored.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SR = System.Reflection;

namespace Elcs {
    internal class TypeMemTokMap
    {
        COMPILER compiler;
        internal TypeMemTokMap(COMPILER comp)
        {
            compiler = comp;
        }

        internal class Key
        {
            internal SYM sym;
            internal TypeArray ClassTypeArguments;
            internal TypeArray MethodTypeArguments;

            internal Key(SYM sym, TypeArray classArgs, TypeArray methodArgs)
            {
                // An empty TypeArray becomes null, so a key built with empty arguments equals, and
                // hashes like, one built with null.
                if (classArgs != null && classArgs.Count == 0) classArgs = null;
                if (methodArgs != null && methodArgs.Count == 0) methodArgs = null;
                this.sym = sym;
                this.ClassTypeArguments = classArgs;
                this.MethodTypeArguments = methodArgs;
            }

            public override bool Equals(object obj)
            {
                Key o = obj as Key;
                if (o == null) return false;
                return o.sym == this.sym && o.ClassTypeArguments == this.ClassTypeArguments && o.MethodTypeArguments == this.MethodTypeArguments;
            }

            public override int GetHashCode()
            {
                // XORs the three parts' hashes, using 0 for a null part, then masks off the sign
                // bit so the result is never negative.
                return ((sym != null ? sym.GetHashCode() : 0) ^ (ClassTypeArguments != null ? ClassTypeArguments.GetHashCode() : 0) ^ (MethodTypeArguments != null ? MethodTypeArguments.GetHashCode() : 0)) & 0x7FFFFFFF;
            }
        }

        internal class Entry
        {
            internal Key Key;
            internal MemberInfo MemberInfo;
        }

        Dictionary<Key, Entry> entryDic = new Dictionary<Key, Entry>();

        private Entry Find(Key key)
        {
            Entry entry;
            if (key != null)
            {
                // A null key returns null without any lookup. An ArgumentException from the lookup
                // is swallowed and also gives null.
                try { if (entryDic.TryGetValue(key, out entry)) return entry; }
                catch (ArgumentException) { }
            }
            return null;
        }

        private Entry FindOrCreateEntry(Key key)
        {
            Entry entry;
            try { if (entryDic.TryGetValue(key, out entry)) return entry; }
            catch (ArgumentException) { }
            // A new entry is added to the dictionary with a null MemberInfo, which stays null
            // until a caller sets it.
            entry = new Entry();
            entry.Key = key;
            entryDic.Add(key, entry);
            return entry;
        }

        internal Entry GetEntry(SYM sym, TypeArray classTypeArgs, TypeArray methodTypeArgs)
        {
            Key key = new Key(sym, classTypeArgs, methodTypeArgs);
            return FindOrCreateEntry(key);
        }

        internal MemberInfo GetMemberInfo(SYM sym, TypeArray classTypeArgs, TypeArray methodTypeArgs)
        {
            Key key = new Key(sym, classTypeArgs, methodTypeArgs);
            Entry entry = Find(key);
            if (entry == null) return null;
            return entry.MemberInfo;
        }
    }
}
