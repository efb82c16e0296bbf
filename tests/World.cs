using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CybeNia.Tests;

/// <summary>
/// The plug-in loaded once through the same start the example uses (a fresh config folder), and a
/// plain landed day handed to each test: the log, chat and sounds it heard are kept for reading.
/// </summary>
public static class World
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "cybenia-tests-" + Environment.ProcessId);
    public static readonly List<string> Log = new(), Chat = new(), Sounds = new();

    static World()
    {
        if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        Directory.CreateDirectory(ConfigDir);
        ManualLogSource.Logged += (source, level, text) => Log.Add(text);
        HUDManager.ChatShown += Chat.Add;
        AudioSource.SoundStarted += (source, clip) => Sounds.Add(clip.name);
        StandInGame.Boot(Path.Combine(AppContext.BaseDirectory, "CybeNia.dll"), ConfigDir);
    }

    public static PlayerControllerB Me => StandInGame.Local;

    /// <summary>
    /// A new day on the level with the player outside by the ship: config back to its defaults with
    /// the debug commands on, no blessing, no scene left running, empty logs.
    /// </summary>
    public static PlayerControllerB Fresh(int levelID = 1)
    {
        foreach (ConfigEntryBase entry in typeof(Plugin).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                     .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>())
            entry.BoxedValue = entry.DefaultValue;
        Plugin.DebugCommands.Value = true;
        foreach (MonoBehaviour leftover in Object.FindObjectsOfType<JceScene>().Cast<MonoBehaviour>()
                     .Concat(Object.FindObjectsOfType<BiddyCutscene>()).Concat(Object.FindObjectsOfType<DriveByRun>()))
            Object.Destroy(leftover.gameObject);
        StandInGame.Land(levelID);
        StandInGame.Wait(0.1f);
        BiddyBlessing.Clear("test");
        Log.Clear();
        Chat.Clear();
        Sounds.Clear();
        return Me;
    }

    /// <summary>Runs frames until the condition holds or the time is up; whether it held.</summary>
    public static bool WaitFor(Func<bool> condition, float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.02f)
        {
            if (condition()) return true;
            Engine.Step(0.02f);
        }
        return condition();
    }

    public static bool Logged(string part) => Log.Any(l => l.Contains(part));
}
