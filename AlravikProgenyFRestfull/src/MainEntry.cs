/*
 * Console entry point that creates a ProgenyWrapper, waits for Enter and exits with code 0.
 */
using System;

namespace Alravik.ProgenyFRestfull
{
    class MainEntry
    {
        static int Main(string[] args)
        {
            var p = new ProgenyWrapper();

            Console.WriteLine("Enter to exit");
            var input = Console.ReadLine();
            return 0;
        }
    }
}
