// The start: `dotnet run --project player -- [ASSETS_DIR] [SAVE_DIR]`. Prints the screen, then reads one
// command a line from standard input and prints what changed after each.
using System;
using System.IO;

namespace NovelGame.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string assets = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "Assets");
            string saves = args.Length > 1 ? args[1]
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NovelGame");
            var host = GameHost.Start(assets, saves);
            Console.WriteLine(host.Execute("screen"));
            string line;
            while (!host.Ended && (line = Console.ReadLine()) != null)
            {
                string output = host.Execute(line);
                if (output == null) break;
                if (output.Length > 0) Console.WriteLine(output);
                Console.WriteLine("> " + line.Trim() + " done");
            }
            return 0;
        }
    }
}
