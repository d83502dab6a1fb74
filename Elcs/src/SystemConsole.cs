/*
 * IConsole implementation that writes to System.Console, serializing each write under one static
 * lock.
 */
using System;

namespace Elcs
{
    public class SystemConsole : IConsole
    {
        /// <summary>
        /// Static, so all SystemConsole instances share it and their calls from different threads
        /// never interleave mid-call.
        /// </summary>
        private static object lockObject = new object();

        public int Width
        {
            get { return Console.WindowWidth; }
        }

        public void Write(string str)
        {
            lock (lockObject)
            {
                Console.Write(str);
            }
        }

        public void WriteLine()
        {
            lock (lockObject)
            {
                Console.WriteLine();
            }
        }

        public void WriteLine(string str)
        {
            lock (lockObject)
            {
                Console.WriteLine(str);
            }
        }
    }
}
