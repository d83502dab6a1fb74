using System;

namespace Sub
{
    //This class has visibility 'internal', so it can only be
    //seen from within the same assembly in which it is declared.
    //Try changing it to the 'public' modifier and
    //recompiling this assembly to see what changes.
    internal static class Prog1
    {
        internal static void Show(string str)
        {
            // A null str prints as empty text, and braces in str print literally.
            Console.WriteLine("Sub Program: {0}", str);
        }
    }
}
