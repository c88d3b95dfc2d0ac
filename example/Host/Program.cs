// The start: plays the mod loader's and the game's part for the four plugin parts and the stand-in
// mods (see README), then feeds standard input, line by line, to the game's console.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

namespace GalvoRix.Host
{
    /// <summary>The three steps of a start, callable one after another (the tests boot through them).</summary>
    public static class Boot
    {
        /// <summary>The plugin assemblies: the stand-in mods, then the project's three plugin parts.</summary>
        public static readonly string[] PluginAssemblies = { "Mods", "GalvoRix", "GalvoRix.BazaarGambler", "GalvoRix.Compatibility" };

        /// <summary>Loader: all plugin assemblies are loaded before the first plugin wakes.</summary>
        public static void LoadPlugins(string bepInExRoot, bool consoleOutput)
        {
            Chainloader.Initialize(bepInExRoot, consoleOutput);
            Chainloader.LoadPlugins(PluginAssemblies.Select(Assembly.Load).ToArray());
        }

        /// <summary>Game load: content, mods' content, catalogs, console commands, then onLoad.</summary>
        public static void LoadGame() => GameWorld.LoadGame();

        /// <summary>A server run with one local player; the first stage loads and populates.</summary>
        public static NetworkUser StartRun(ulong seed)
        {
            NetworkUser player = GameWorld.AddPlayer("Player", true);
            GameWorld.StartRun(seed);
            return player;
        }
    }

    public static class Program
    {
        public static int Main()
        {
            Boot.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BepInEx"), true);
            Boot.LoadGame();
            NetworkUser player = Boot.StartRun(20261218UL);

            var lines = new BlockingCollection<string>();
            new Thread(() => { string line; while ((line = System.Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            while (!Application.isQuitting && !lines.IsCompleted)
            {
                while (lines.TryTake(out string line)) RoR2.Console.instance.SubmitCmd(player, line);
                Engine.Step();
                Thread.Sleep((int)(Time.fixedDeltaTime * 1000));
            }
            return 0;
        }
    }
}
