// Stand-in for the game's executable: starts the host and feeds it commands from stdin or a file.
using System;
using System.IO;

namespace Norns.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            HostGame game = HostGame.Start(Console.Out);
            string line;
            while (!game.HasQuit && (line = input.ReadLine()) != null)
                game.Run(line, echo: true);
            if (!game.HasQuit)
                game.Run("quit", echo: true);
            return 0;
        }
    }
}
