// Stand-in for the Unity player: the entry point. Commands come from the file named on the command line, or from standard input.
using System;
using System.IO;

namespace UnityPlayer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Player player = new Player(Console.Out);
            player.Start();
            if (args.Length > 0)
            {
                using (StreamReader script = new StreamReader(args[0]))
                {
                    player.RunAll(script);
                }
            }
            else
            {
                player.RunAll(Console.In);
            }
            return 0;
        }
    }
}
