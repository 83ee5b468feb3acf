/*
 * A small debuggee: Main prints a greeting, throws and catches an exception, then exits with code
 * 3.
 */
using System;

namespace Hello
{
    public static class Program
    {
        static string Greet(string name)
        {
            // The driver program searches for this marker text to find the breakpoint line.
            return "Hello, " + name; // breakpoint
        }

        public static int Main()
        {
            Console.WriteLine(Greet("Mono"));
            try
            {
                throw new InvalidOperationException("caught below");
            }
            catch (InvalidOperationException e)
            {
                Console.WriteLine(e.Message);
            }
            return 3;
        }
    }
}
