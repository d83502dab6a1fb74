/*
 * A singly linked node, through Next, that holds a constructor token, a method symbol and a
 * growable byte buffer.
 */
using System;
using System.Collections.Generic;
using SR = System.Reflection;

namespace Elcs
{
class SECATTRSAVE
{
    internal SECATTRSAVE Next;
    internal uint CtorToken;
    internal METHSYM MethodSym;
    internal List<byte> Buffer = new List<byte>();
}

}
