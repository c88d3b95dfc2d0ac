// Boots the program once for the whole test run through example/Host's own steps, and keeps the
// log so tests can read what the plugins wrote.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GalvoRix.Host;
using RoR2;
using UnityEngine;

namespace GalvoRix.Tests;

public static class TestGame
{
    private static readonly List<string> log = new();
    public static NetworkUser Player { get; }
    public static string Root { get; }

    private sealed class Capture : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) { lock (log) log.Add(eventArgs.ToString()); }
        public void Dispose() { }
    }

    static TestGame()
    {
        Root = Path.Combine(Path.GetTempPath(), "galvorix-tests-" + Guid.NewGuid().ToString("N"));
        BepInEx.Logging.Logger.Listeners.Add(new Capture());
        Boot.LoadPlugins(Root, false);
        Boot.LoadGame();
        Player = Boot.StartRun(1234UL);
    }

    /// <summary>The first local player's body on the current stage.</summary>
    public static CharacterBody Body => Player.master.GetBody();
    public static Inventory Inventory => Player.master.inventory;

    /// <summary>A position in the log: Since(mark) gives the lines written after it.</summary>
    public static int Mark() { lock (log) return log.Count; }
    public static List<string> Since(int mark) { lock (log) return log.Skip(mark).ToList(); }
    public static bool Logged(string text) { lock (log) return log.Any(line => line.Contains(text)); }

    public static void Advance(float seconds) => Engine.Advance(seconds);
    public static void LoadStage(string sceneName) => GameWorld.LoadStage(sceneName);
    public static ItemDef Item(string name) => ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name));
}
