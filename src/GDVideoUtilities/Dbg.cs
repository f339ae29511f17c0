using System;

namespace GDVideoUtilities
{
    public static class Dbg
    {
        /// <summary>
        /// Log lines go to standard output.
        /// </summary>
        public static void WriteLine(string line)
        {
            Console.WriteLine(line);
        }
    }
}
