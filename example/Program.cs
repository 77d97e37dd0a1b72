// The example host: starts the add-on as the loader does, builds a small world as the game has it,
// and runs host actions, one a line, from a script file or standard input.
using System;
using System.IO;

namespace CompanyHog.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var world = new World();
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                try { world.Do(line); }
                catch (Exception e) { Console.WriteLine("! " + e.Message); }
                Console.WriteLine(world.State());
            }
            return 0;
        }
    }
}
