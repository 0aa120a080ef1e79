using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LoxWagon.Tests
{
    /// <summary>A game folder of its own with the built plug-ins, and the host run on it with a script of commands.</summary>
    public sealed class Game
    {
        /// <summary>
        /// A new temp folder per game, so runs never share saves or config.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "loxwagon-" + Guid.NewGuid().ToString("N"));
        public string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "valdelin.loxwagon.cfg");

        /// <summary>The commands that give what the hammer asks for each wagon.</summary>
        public static readonly string[] CargoMaterials = { "give FineWood 80", "give RoundLog 30", "give IronNails 80", "give BarrelRings 4", "give LoxPelt 16", "give LinenThread 8" },
            NomadMaterials = { "give FineWood 120", "give RoundLog 80", "give IronNails 160", "give BarrelRings 8", "give LoxPelt 24", "give LinenThread 24" };

        /// <summary>The materials, the wagon placed with the hammer, then the commands.</summary>
        public static string[] Cargo(params string[] then) => CargoMaterials.Append("place cargo").Concat(then).ToArray();
        public static string[] Nomad(params string[] then) => NomadMaterials.Append("place nomad").Concat(then).ToArray();

        /// <summary>A game whose config file holds these [Wagon] settings.</summary>
        public static Game Configured(string settings)
        {
            var game = new Game();
            Directory.CreateDirectory(Path.GetDirectoryName(game.ConfigFile));
            // The settings go under a [Wagon] header and are written before the first run, so the
            // plug-in reads them at boot.
            File.WriteAllText(game.ConfigFile, "[Wagon]\n" + settings);
            return game;
        }

        public Game()
        {
            string plugins = Path.Combine(Folder, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            // The built plug-ins from the test output; the folder is new, so File.Copy never meets
            // an existing file.
            foreach (string dll in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins")))
                File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)));
        }

        /// <summary>Starts the game, types the commands (a final quit is added) and returns everything it printed.</summary>
        public string Play(params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ValheimHost.dll"));
            start.ArgumentList.Add(Folder);
            using var process = Process.Start(start);
            // Both streams are drained before any input is written. Otherwise a full output pipe
            // could block the host while it is still being fed.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEndAsync();
            foreach (string command in commands.Concat(new[] { "quit" })) process.StandardInput.WriteLine(command);
            // Closing input makes the host's ReadLine return null, and the host then runs quit
            // itself.
            process.StandardInput.Close();
            if (!process.WaitForExit(180_000)) { process.Kill(); throw new TimeoutException("The game did not end"); }
            // Error output is appended after the normal output, not interleaved; tests search the
            // whole text for "[Error".
            return output.Result + error.Result;
        }

        /// <summary>The lines that follow a command's echo, up to the next command.</summary>
        public static string After(string log, string command)
        {
            // Only the first run of the command; if it never ran, the result is empty.
            int at = log.IndexOf("> " + command + "\n", StringComparison.Ordinal);
            if (at < 0) return "";
            // Skips "> ", the command and its "\n" (3 extra characters).
            string rest = log.Substring(at + command.Length + 3);
            int next = rest.IndexOf("\n> ", StringComparison.Ordinal);
            // Keeps the trailing newline and stops before the next echo.
            return next < 0 ? rest : rest.Substring(0, next + 1);
        }

        /// <summary>What each run of a command printed.</summary>
        public static string[] Outputs(string log, string command) => log.Split("\n> ").Where(b => b.StartsWith(command + "\n")).Select(b => b.Substring(command.Length + 1)).ToArray();
    }
}
