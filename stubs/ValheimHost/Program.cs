// Stand-in for Valheim's executable: boots the stand-in world through BepInEx's chainloader in
// this program's folder (the game folder) and reads the player's commands from standard input.
using System;

namespace ValheimHost
{
    public static class Program
    {
        /// <summary>The game folder is this program's folder, or the one given as the first argument.</summary>
        public static int Main(string[] args)
        {
            var host = new GameHost(args.Length > 0 ? args[0] : AppContext.BaseDirectory, Console.Out);
            host.Boot();
            string line;
            while ((line = Console.ReadLine()) != null)
                if (!host.Execute(line)) return 0;
            host.Execute("quit");
            return 0;
        }
    }
}
