using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BriviTo.Keepsake;
using HarmonyLib;
using RiskOfOptions;
using RoR2;
using RoR2.UI;
using UnityEngine.SceneManagement;
using Xunit;

// The plugin's statics and the Harmony patches are one a process, as in the game: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keepsake.Tests
{
    /// <summary>Starts the game through the example host on a new game folder and records what it prints.</summary>
    sealed class Game
    {
        public readonly string Folder = NewPath("");
        public readonly StringWriter Output = new StringWriter();

        public Game(string keepsakeCfg = null, string ownCfg = null, params string[] leaveOut)
        {
            if (keepsakeCfg != null) Write(KeepsakeCfg, keepsakeCfg);
            if (ownCfg != null) Write(ConfigPath("BriviTo.Keepsake"), ownCfg);
            // What a process holds once for the game's lifetime starts anew for each test game.
            new Harmony(KeepsakePlugin.GUID).UnpatchAll(KeepsakePlugin.GUID);
            foreach (var name in new[] { "byRowId", "inOrder" })
            {
                object rows = typeof(SettingsRows).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                rows.GetType().GetMethod("Clear").Invoke(rows, null);
            }
            RoR2Application.onLoad = RoR2Application.onNextUpdate = null;
            SceneManager.activeSceneChanged = null;
            ModSettingsManager.Pages.Clear();
            SimpleDialogBox.instancesList.Clear();
            Console.SetOut(Output);
            Host.Start(Folder, leaveOut);
        }

        public string KeepsakeCfg => Path.Combine(Folder, "Risk of Rain 2_Data", "Config", "keepsake.cfg");
        public string ConfigPath(string guid) => Path.Combine(Folder, "BepInEx", "config", guid + ".cfg");
        public string Log => Output.ToString();

        /// <summary>Runs a host command and returns what it printed.</summary>
        public string Run(string command)
        {
            int start = Output.GetStringBuilder().Length;
            Host.Run(command);
            return Log.Substring(start);
        }

        public ConfigEntryBase Entry(string guid, string section, string key) => Host.Config(guid)[new ConfigDefinition(section, key)];

        /// <summary>A path in a new folder under the temp folder.</summary>
        public static string NewPath(string name) => Path.Combine(Path.GetTempPath(), "keepsake-tests", Guid.NewGuid().ToString("N"), name);

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }
}
