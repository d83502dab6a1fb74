/*
 * Turns a fixed-size buffer field into a pointer field whose storage is a generated nested struct.
 * The struct is built fully declared: it has no type parameters, a base of ValueType, no
 * interfaces, and a single public element field of the buffer's element type.
 */
namespace Elcs {
// 'fixed T b[n];': a T* field stored in a struct <b>e__FixedBuffer of one T (EMITTER makes it n * sizeof(T) bytes).
internal partial class CLSDREC
{
    /// <summary>
    /// The order matters: elem must copy field.TypeSym before it is replaced by the pointer type.
    /// </summary>
    void DeclareFixedBuffer(MEMBVARSYM field, AGGDECLSYM decl)
    {
        VARDECLNODE v = field.ParseTreeNode as VARDECLNODE;
        // Outside an unsafe context the error is reported, but the buffer is still built.
        if (!TypeBind.IsUnsafeContext(v)) compiler.Error(v.NameNode, CSCERRID.ERR_UnsafeNeeded);
        AGGSYM fb = SymMgr.CreateAgg("<" + field.Name + ">e__FixedBuffer", decl);
        fb.AggKind = AggKindEnum.Struct;
        fb.IsSource = fb.IsSealed = true;
        fb.Access = ACCESS.PUBLIC;
        DeclareTypeVars(fb, new System.Collections.Generic.List<NAMENODE>());
        compiler.SetBaseType(fb, compiler.GetReqPredefType(PREDEFTYPE.VALUE, false));
        compiler.SetIfaces(fb, new TypeArray());
        fb.AggState = AggStateEnum.DefinedMembers;
        // The element field gets its own declaration of the new struct, made under the field's
        // declaration.
        MEMBVARSYM elem = SymMgr.CreateMember(SYMKIND.MEMBVARSYM, "FixedElementField", fb, SymMgr.CreateAggDecl(fb, decl)) as MEMBVARSYM;
        elem.TypeSym = field.TypeSym;
        elem.Access = ACCESS.PUBLIC;
        elem.IsAssigned = field.IsAssigned = true;  // no CS0649
        // From here on the field is typed T* and points to its buffer struct through FixedAggSym.
        field.TypeSym = SymMgr.GetPtrType(field.TypeSym);
        field.FixedAggSym = fb;
        field.IsUnevaled = true;
    }
}
}
