// The host's part, played here: BepInEx's loader wakes the plug-in, the game loads the
// single-player world, then each line from standard input runs through the game's console, with
// frames between lines. The console's new lines are printed; the log goes to standard output.
using System;
using System.IO;
using BepInEx;
using LegendaryLoot;
using UnityEngine;

Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
World.Load();
Terminal.m_cheat = true; // an admin's "devcommands"
int shown = World.Console.m_chatBuffer.Count;
string line;
while ((line = Console.ReadLine()) != null)
{
    World.Run(line, 10);
    var buffer = World.Console.m_chatBuffer;
    for (; shown < buffer.Count; shown++) Console.WriteLine(buffer[shown]);
}
