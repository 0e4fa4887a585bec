/*
 * Runs one example, chosen by name from the first command-line argument, and passes it the
 * remaining arguments.
 */
namespace Alravik.Examples
{
    // One short example per library: `Examples.exe <name>`.
    public static class Program
    {
        /// <summary>
        /// Keys are compared case-sensitively, so `Examples.exe Progeny` is rejected as unknown.
        /// </summary>
        private static readonly Dictionary<string, Action<string[]>> examples = new Dictionary<string, Action<string[]>>
        {
            { "shim", ShimExample.Run },
            { "frclient", FRClientExample.Run },
            { "progeny", ProgenyExample.Run },
            { "sin", SinExample.Run },
            { "galnobex", GalnoBexExample.Run },
            { "renronia", RenroniaExample.Run },
            { "bl", BLExample.Run },
            { "fr", FRExample.Run },
        };

        [STAThread]
        public static int Main(string[] args)
        {
            // With no argument or an unknown name, the accepted names are joined with "|" into a
            // usage line, and the exit code is 1.
            if (args.Length == 0 || !examples.ContainsKey(args[0]))
            {
                Console.WriteLine("usage: Examples.exe <" + string.Join("|", examples.Keys) + ">");
                return 1;
            }
            // Skip(1) drops the name, so `Examples.exe sin x` calls SinExample.Run with the
            // one-element array {"x"}.
            examples[args[0]](args.Skip(1).ToArray());
            return 0;
        }
    }
}
