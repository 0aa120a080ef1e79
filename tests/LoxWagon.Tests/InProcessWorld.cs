using System;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimHost;
using Xunit;

namespace LoxWagon.Tests
{
    /// <summary>Tests that need the engine's part (moving a body, reading velocities) share the one world a process can hold.</summary>
    [CollectionDefinition("InProcess")]
    public sealed class InProcessCollection : ICollectionFixture<InProcessWorld> { }

    /// <summary>The game booted once in this process by the host, in a game folder of its own; tests type commands and read what they print.</summary>
    public sealed class InProcessWorld
    {
        readonly StringWriter output = new StringWriter();
        readonly GameHost host;

        public InProcessWorld()
        {
            // For the whole process, so centre messages land in the same writer as the host's
            // output.
            Console.SetOut(output); // centre messages print to the console
            host = new GameHost(new Game().Folder, output);
            host.Boot();
        }

        /// <summary>Everything printed so far.</summary>
        public string Log => output.ToString();

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Play(params string[] commands)
        {
            // Only output printed from here on is returned.
            int start = output.GetStringBuilder().Length;
            foreach (string command in commands) host.Execute(command);
            return output.ToString().Substring(start);
        }

        /// <summary>Runs the commands (which place a wagon) with the player at (x, 0, -6) and returns the wagon at (x, 0, 0), away from others.</summary>
        public GameObject PlaceAt(float x, string[] commands)
        {
            // Facing +z from z = −6, so the placed wagon sits at (x, 0, 0).
            Player.m_localPlayer.transform.SetPositionAndRotation(new Vector3(x, 0, -6), Quaternion.identity);
            Play(commands);
            // The wagon within 1 m of (x, 0, 0); First throws if placing failed.
            return UnityEngine.Object.FindObjectsOfType<Vagon>().First(v => (v.transform.position - new Vector3(x, 0, 0)).sqrMagnitude < 1).gameObject;
        }

        /// <summary>Removes a wagon and brings the player back to the origin.</summary>
        public void Remove(GameObject wagon)
        {
            // Destroyed through its ZNetView, so the ZDO goes as well. The short wait lets the
            // removal take effect before the next test.
            wagon.GetComponent<ZNetView>().Destroy();
            Player.m_localPlayer.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            Play("wait 0.1");
        }

        /// <summary>A type of the plug-in, as the chainloader loaded it.</summary>
        public static Type Mod(string name) => AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "LoxWagon").GetType("HaldorWagonMod." + name, true);
    }
}
