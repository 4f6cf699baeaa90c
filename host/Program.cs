using System;
using System.IO;

namespace CyriBex.Host
{
    /// <summary>Starts the game with the plug-ins in the working folder, runs a few seconds of frames and prints what loaded.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            GameStart.LoadPlugins(Directory.GetCurrentDirectory());
            GameStart.StartGame();
            GameStart.SpawnPlayer();
            GameStart.RunFrames(args.Length > 0 && int.TryParse(args[0], out int frames) ? frames : 120);
            Console.WriteLine(GameStart.Report());
            GameStart.Teardown();
            return 0;
        }
    }
}
