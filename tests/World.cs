// Test helpers: the plugin loads once per run (as the loader does), each test gets a fresh arena, picks its
// modifiers through the Pool entries and General.Chance, and plays the round with frames.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Example;
using RoundModifiers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class World
    {
        public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "roundmodifiers-tests-" + Environment.ProcessId);
        public static readonly List<string> Log = new List<string>();
        static bool loaded;
        // The config file and the Pool as the plugin's Awake left them.
        public static string LoadedFile;
        public static readonly Dictionary<string, Mode> LoadedModes = new Dictionary<string, Mode>();
        public static readonly List<string> LoadLog = new List<string>();

        public static string ConfigFile => Path.Combine(ConfigDir, Plugin.Guid + ".cfg");

        // The plugin as the loader starts it, over a config file written beforehand, with the Hurricane sounds.
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            string sounds = Path.Combine(ConfigDir, "RoundModifiers", "Hurricane");
            Directory.CreateDirectory(sounds);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data"), "*.ogg"))
                File.Copy(file, Path.Combine(sounds, Path.GetFileName(file)), true);
            File.WriteAllText(ConfigFile, "[Modifiers]\nIceRink = false\nSpeedy = true\n\n[Old]\nGone = 1\n");
            ManualLogSource.Logged += (level, text) => Log.Add(level + ": " + text);
            Loader.Start(ConfigDir);
            LoadedFile = File.ReadAllText(ConfigFile);
            foreach (var pair in Plugin.Modes) LoadedModes[pair.Key] = pair.Value.Value;
            LoadLog.AddRange(Log);
        }

        // A fresh arena with every modifier Off, no chance of a Random one, and nothing running.
        public static Arena Fresh(int players = 2)
        {
            Load();
            GameManager.inFight = false;
            GameManager.stillInMenu = false;
            MatchmakingHandler.IsNetworkMatch = false;
            PauseManager.isPaused = false;
            TimeHandler.managerTime = 1f;
            Frames.Step();
            SceneManager.LoadScene("Arena");
            foreach (var entry in Plugin.Modes.Values) entry.Value = Mode.Off;
            Plugin.Chance.Value = 0;
            Plugin.DoubleChance.Value = 0;
            Plugin.InNormal.Value = true;
            Log.Clear();
            UnityEngine.Random.InitState(1);
            return Arena.Build(players);
        }

        // Sets the given modifiers to Always and starts the fight.
        public static Arena Round(params Modifier[] always) => Round(2, always);

        public static Arena Round(int players, params Modifier[] always)
        {
            Arena arena = Fresh(players);
            foreach (Modifier m in always) Plugin.Modes[m.Id].Value = Mode.Always;
            Fight();
            return arena;
        }

        public static void Fight()
        {
            GameManager.inFight = true;
            Frames.Step();
        }

        public static void EndFight()
        {
            GameManager.inFight = false;
            Frames.Step();
        }

        // Steps frames for the given seconds of game time.
        public static void Run(float seconds)
        {
            for (int frame = 0; frame < (int)System.Math.Round(seconds * 60f); frame++) Frames.Step();
        }

        public static T Field<T>(Type type, string name) => HarmonyLib.Traverse.Create(type).Field(name).GetValue<T>();
        public static T Field<T>(object o, string name) => HarmonyLib.Traverse.Create(o).Field(name).GetValue<T>();
    }
}
