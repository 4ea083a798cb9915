using System;
using System.IO;
using System.Linq;
using BepInEx;
using IxsaVel.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxsaVel.Tests
{
    /// <summary>
    /// Each test gets a fresh engine, room and config folder, and the plugin loaded by the example's host.
    /// </summary>
    public abstract class ModTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Out = new StringWriter();
        protected readonly StringWriter LogText = new StringWriter();
        protected readonly Host Host;

        protected ModTest()
        {
            Reset();
            Console.SetOut(TextWriter.Synchronized(LogText));
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "ixsavel-tests", Guid.NewGuid().ToString("N"));
            Plugin.ShowPointsMode = false;
            Host = new Host(Out);
            Host.Load();
        }

        public void Dispose()
        {
            Reset();
            Console.SetOut(_console);
        }

        private static void Reset()
        {
            PhotonNetwork.LeaveRoom();
            Engine.Reset();
            PhotonNetwork.HostReset();
        }

        /// <summary>Runs host actions and returns what they printed.</summary>
        protected string Run(params string[] lines)
        {
            Out.GetStringBuilder().Clear();
            Host.RunAll(lines);
            return Out.ToString();
        }

        /// <summary>A host (actor 1, master) with modded Bob (2) and vanilla Dave (4), all spawned on a map.</summary>
        protected void Room()
        {
            Run("join 1 Host", "player 2 Bob", "player 4 Dave vanilla", "segment 0",
                "spawn 1 0 0 0", "spawn 2 5 0 0", "spawn 4 0 0 5", "frames 2");
        }

        protected static object RoomProp(string key) => PhotonNetwork.CurrentRoom.CustomProperties[key];

        protected static Character Char(int actor)
        {
            PlayerHandler.TryGetCharacter(actor, out Character c);
            return c;
        }

        protected static bool Drawn(string kind, string text) => GUI.Drawn.Contains((kind, text));

        protected static string[] Texts(string kind) => GUI.Drawn.Where(c => c.Kind == kind).Select(c => c.Text).ToArray();
    }
}
