// Stand-in for the game (WorldOfPirates.exe), which these machines lack. It is not the game: it
// writes the arguments the launcher forwarded, one a line, to game-args.txt beside itself, prints
// them and exits, so a run or a test can see what Play started it with.
using System;
using System.IO;
using System.Text;

namespace WorldOfPirates.GameStub
{
    internal static class Program
    {
        public const string ArgsFileName = "game-args.txt";

        private static int Main(string[] args)
        {
            string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            StringBuilder text = new StringBuilder();
            foreach (string a in args)
            {
                text.AppendLine(a);
                Console.WriteLine(a);
            }
            File.WriteAllText(Path.Combine(dir, ArgsFileName), text.ToString(), new UTF8Encoding(false));
            return 0;
        }
    }
}
