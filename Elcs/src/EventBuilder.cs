using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Elcs
{
    /// <summary>
    /// Symbol for an event.
    /// </summary>
    class EVENTSYM : SYM
    {
        /// <summary>
        /// Set when the event is imported; source events use EventBuilder instead.
        /// </summary>
        internal EventInfo EventInfo;
        internal EventBuilder EventBuilder;
        internal EventWithType SlotEventWithType = new EventWithType();

        internal string deprecatedMessage; // if this member is obsolete, this is its diag message
        internal bool IsStatic;
        internal bool UseMethodInstead;
        internal bool IsUnsafe;
        internal bool IsOverride;
        internal TYPESYM TypeSym; // the event's type

        internal METHSYM AddMethodSym;
        internal METHSYM RemoveMethodSym;
        internal SYM EventImplementSym; // new for imp iface or class method
        internal ERRORSYM ExpImplErrorSym; // new for imp iface or class method
        internal int ImportedEventToken;
        internal int EmittedEventToken;
        internal BASENODE ParseTreeNode; // the PropertyNode or variable declarationNode for an event in source
        internal AGGDECLSYM ContainingAggDeclSym;

        internal AGGSYM ParentAggSym {
            get { return ParentSym as AGGSYM; }
        }

        internal AGGSYM ClassSym
        {
            get {
                return ParentAggSym;
            }
        }

        /// <summary>
        /// Returns the attribute list of the declaration, or null for imported events or any other
        /// node kind.
        /// </summary>
        internal BASENODE GetAttributesNode()
        {
            BASENODE node = this.GetParseTree();
            BASENODE attrNode = null;
            if (node == null)
                return null;

            if (node.Kind == NODEKIND.VARDECL)
            {
                // A field-like event hangs under one or more LIST nodes; climb past them to reach
                // the enclosing field declaration.
                BASENODE n = (node as VARDECLNODE).ParentNode;
                while (n.Kind == NODEKIND.LIST)
                    n = n.ParentNode;
                attrNode = n.asANYFIELD().AttributesNode; // parent node is ANYFIELD
            }
            else if (node.Kind == NODEKIND.PROPERTY)
            {
                attrNode = (node as PROPERTYNODE).AttributesNode;
            }
            else
                attrNode = null;

            return attrNode;
        }

        /// <summary>
        /// Imported events and parse nodes that are neither properties nor variable declarations
        /// yield NONE.
        /// </summary>
        internal NODEFLAGS GetParseFlags()
        {
            if (ParseTreeNode == null) // imported
                return NODEFLAGS.NONE; // no flags

            if (ParseTreeNode.Kind == NODEKIND.PROPERTY)
                return ParseTreeNode.Flags;

            VARDECLNODE v =  ParseTreeNode as VARDECLNODE;
            if (v == null) // no parse node
                return NODEFLAGS.NONE; // no flags
            // For a field-like event the modifiers live on the declarations node, not on the
            // individual declarator.
            return v.DeclarationsNode.Flags;
        }

        /// <summary>
        /// Gets a value indicating whether the Symbol is an explicit-interface-member-implementation
        /// </summary>
        internal bool IsExpImpl
        {
            // Explicit interface implementations carry no simple name, so a null Name is the
            // marker.
            get { return this.Name == null; }
        }

        /// <summary>
        /// member method to return a containing declaration of AGG sym
        /// </summary>
        /// <returns>containing declaration sym</returns>
        internal AGGDECLSYM ContainingDeclaration() 
        {
            return this.ContainingAggDeclSym;
        }

        /// <summary>
        /// Returns false with excp set when Reflection.Emit rejects the attribute; returns false
        /// with excp null when there is no builder or no attribute.
        /// </summary>
        internal bool SetCustomAttribute(CustomAttributeBuilder caBuilder, out System.Exception excp)
        {
            excp = null;
            if (this.EventBuilder != null && caBuilder != null)
            {
                try
                {
                    this.EventBuilder.SetCustomAttribute(caBuilder);
                    return true;
                }
                catch (System.ArgumentException e)
                {
                    excp = e;
                }
                catch (System.InvalidOperationException e)
                {
                    excp = e;
                }
            }
            return false;
        }
    } // end of class EVENTSYM

    class EVENTINFO
    {
    } // end of class EVENTINFO
} // end of namespace Elcs
