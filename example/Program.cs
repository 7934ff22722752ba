using System;
using System.IO;

namespace MoonTiers.Example
{
    /// <summary>
    /// Starts the example host: --dir DIR (the game folder, default ./game), --content FILE (the
    /// game's content, default the file beside this program), --credits N (default 60),
    /// --save NAME (default LCSaveFile1).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dir = "game", content = Path.Combine(AppContext.BaseDirectory, "content.txt"), save = "LCSaveFile1";
            int credits = 60;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--dir": dir = args[i + 1]; break;
                    case "--content": content = args[i + 1]; break;
                    case "--credits": credits = int.Parse(args[i + 1]); break;
                    case "--save": save = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine($"Unknown option {args[i]}. Options: --dir DIR, --content FILE, --credits N, --save NAME.");
                        return 2;
                }
            }
            var host = new Host(dir, content, credits, save);
            host.Start();
            string line;
            do Console.Write("> ");
            while ((line = Console.ReadLine()) != null && host.Do(line));
            return 0;
        }
    }
}
