// Stand-in for Valheim's executable: boots the stand-in world through BepInEx's chainloader in
// this program's folder (the game folder) and reads the player's commands from standard input.
using System;

namespace ValheimHost
{
    public static class Program
    {
        public static int Main()
        {
            var host = new GameHost(AppContext.BaseDirectory, Console.Out);
            host.Boot();
            string line;
            while ((line = Console.ReadLine()) != null)
                if (!host.Execute(line)) return 0;
            host.Execute("quit");
            return 0;
        }
    }
}
