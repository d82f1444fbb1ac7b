using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using LegendaryLoot;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LegendaryLoot.Tests;

/// <summary>
/// Starts the plug-in and the single-player world once per test run, as the host does, and keeps
/// the log. Also runs the host program in its own process for tests that need a fresh start.
/// </summary>
public static class TestGame
{
    public static readonly List<string> Log = new();
    public static string ConfigPath { get; private set; }
    static bool _started;

    private sealed class Listener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add(e.Data?.ToString() ?? ""); }
    }

    public static void Start()
    {
        if (_started) return;
        _started = true;
        ConfigPath = Path.Combine(Path.GetTempPath(), "lla-tests-" + Guid.NewGuid().ToString("N"), "config");
        Paths.ConfigPath = ConfigPath;
        BepInEx.Logging.Logger.Listeners.Add(new Listener());
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        World.Load();
        Terminal.m_cheat = true;
    }

    /// <summary>Runs a console line as typed and returns the console's new lines.</summary>
    public static string Run(string line, int frames = 3)
    {
        Start();
        int before = World.Console.m_chatBuffer.Count;
        World.Run(line, frames);
        return string.Join("\n", World.Console.m_chatBuffer.Skip(before));
    }

    public static int LogMark() { lock (Log) return Log.Count; }
    public static string LogSince(int mark) { lock (Log) return string.Join("\n", Log.Skip(mark)); }

    /// <summary>Starts the host program with its config folder, feeds it the lines, returns what it printed.</summary>
    public static string Host(string configPath, params string[] lines)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "host.dll")}\" \"{configPath}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi);
        foreach (var l in lines) p.StandardInput.WriteLine(l);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>Runs frames until the log has the text after the mark; false after the timeout.</summary>
    public static bool WaitForLog(int mark, string text, float seconds = 10f)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            Engine.Frame();
            if (LogSince(mark).Contains(text)) return true;
            System.Threading.Thread.Sleep(20);
        }
        return false;
    }

    public static string TempFolder() => Path.Combine(Path.GetTempPath(), "lla-tests-" + Guid.NewGuid().ToString("N"));
}
