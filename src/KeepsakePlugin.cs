/*
 * Keeps each player's choices for supported mods' config settings in a separate keepsake.cfg and
 * puts them back over the modpack's values. Awake binds two config entries per integration, loads
 * the stored values and builds the shared static Engine. It also patches ConfigFile.Reload so the
 * engine brackets every reload. Start then tracks each installed integration, attaches every other
 * plugin's config, and applies the kept values. It adds the settings tab, its patches and the Risk
 * of Options page only when they have something to show, then re-applies on game load and on each
 * scene change.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using RoR2;
using RoR2.UI;

namespace BriviTo.Keepsake
{
    /// <summary>
    /// Soft, so Keepsake loads without Risk of Options; Start checks for its GUID before calling
    /// into the compat class.
    /// </summary>
    [BepInDependency(RiskOfOptionsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, NAME, VERSION)]
    public class KeepsakePlugin : BaseUnityPlugin
    {
        public const string GUID = "BriviTo.Keepsake";
        public const string NAME = "Keepsake";
        public const string VERSION = "2.4.0";
        internal const string RiskOfOptionsGuid = "com.rune580.riskofoptions";

        static ManualLogSource log;
        /// <summary>
        /// Set in Awake and read by the Risk of Options delete handler for its log message.
        /// </summary>
        internal static string KeepsakeCfgPath;

        OverrideStore store;
        /// <summary>
        /// Static so the Harmony patches and static event handlers can reach it; every user checks
        /// for null because it stays null until Awake constructs it.
        /// </summary>
        internal static OverrideEngine Engine;
        TrackList tracked;
        Harmony harmony;

        // Each mod integration (Integration.All) with its two config entries.
        sealed class IntegrationSettings
        {
            public Integration Integration;
            public ConfigEntry<bool> Enabled;
            public ConfigEntry<bool> DefaultOn;
        }
        IntegrationSettings[] integrationSettings;

        void Awake()
        {
            log = Logger;
            // Entry i of this array belongs to Integration.All[i].
            integrationSettings = new IntegrationSettings[Integration.All.Length];
            for (int i = 0; i < Integration.All.Length; i++)
            {
                var integration = Integration.All[i];
                integrationSettings[i] = new IntegrationSettings
                {
                    Integration = integration,
                    Enabled = Config.Bind(
                        "Integrations", integration.ConfigName, true,
                        "Adds a \"" + integration.Label + "\" row to the game's settings menu and keeps each player's choice across modpack updates. Needs " + integration.RequiresName + "; does nothing if it isn't installed."),
                    DefaultOn = Config.Bind(
                        "Integrations", integration.ConfigName + " Default", integration.ShippedDefaultOn,
                        "What players get for \"" + integration.Label + "\" until they pick for themselves."),
                };
            }
            tracked = new TrackList();

            // Player values live in their own file, apart from Keepsake's BepInEx config bound
            // above.
            var folder = System.IO.Path.Combine(Application.dataPath, "Config");
            var playerConfig = System.IO.Path.Combine(folder, "keepsake.cfg");
            KeepsakeCfgPath = playerConfig;
            store = new OverrideStore(playerConfig);
            try
            {
                // Load returns how many values it converted from the 1.x format; zero logs
                // nothing.
                int migrated = store.Load(Caution);
                if (migrated > 0) Say("Migrated " + migrated + " value(s) from the Keepsake 1.x format.");
            }
            catch (Exception e)
            {
                // A read failure is logged and the store is used as is, so startup continues.
                log.LogError("Couldn't read " + playerConfig + "; starting with no kept values. " + e);
            }

            Engine = new OverrideEngine(store, tracked, Say, Caution);
            // Saves run on the game's next update.
            Engine.ScheduleSave = save => RoR2Application.onNextUpdate += save;

            harmony = new Harmony(GUID);
            // Installed in Awake, while the settings-menu patches wait until Start, when it is
            // known whether any row exists.
            Patch(typeof(ConfigReloadPatch));
            Say(NAME + " " + VERSION + ". Player values: " + playerConfig + " (" + store.Count + " kept).");
        }

        void Start()
        {
            // Start does nothing unless Awake got as far as creating the engine.
            if (Engine == null) return;
            // Integrations run before Attach and ApplyAll, so their tracked keys and fallbacks are
            // in place for the first apply.
            foreach (var s in integrationSettings) SetUpIntegration(s);
            // Attach every other loaded plugin's config; Keepsake's own is skipped.
            foreach (var pair in Chainloader.PluginInfos)
            {
                if (pair.Key == GUID || pair.Value == null) continue;
                var instance = pair.Value.Instance;
                // The plugin is a UnityEngine.Object, so == is Unity's overloaded equality, which
                // also counts destroyed instances as null.
                if (instance == null) continue;
                // A destroyed or missing plugin instance was skipped above, so only live configs
                // are attached.
                Engine.Attach(pair.Key, instance.Config);
            }
            int restored = Engine.ApplyAll();
            Say("Tracking: " + (tracked.Count == 0 ? "nothing" : tracked.ToString()) + ". Managing " + Engine.TargetCount + " mod config(s); restored " + restored + " setting(s) at startup.");

            // With no registered row, the game's settings controls are never patched and no tab is
            // added.
            if (SettingsRows.Count > 0)
            {
                Patch(typeof(SettingsReadPatch));
                Patch(typeof(SettingsWritePatch));
                Patch(typeof(SettingsResetPatch));
                try { KeepsakeTab.Install(); }
                catch (Exception e) { Caution("Keepsake settings tab failed: " + e); }
            }

            if (Chainloader.PluginInfos.ContainsKey(RiskOfOptionsGuid))
            {
                try { RiskOfOptionsCompat.Register(); }
                catch (Exception e) { Caution("Risk of Options page failed: " + e); }
            }

            RoR2Application.onLoad += ReapplyAll;
            // Re-apply on every scene change too.
            SceneManager.activeSceneChanged += OnSceneChanged;
        }

        /// <summary>
        /// One mod integration: read its current default, have the engine
        /// track its setting, and register its settings-menu row.
        /// Absent mods and unfindable settings are skipped.
        /// </summary>
        void SetUpIntegration(IntegrationSettings settings)
        {
            var integration = settings.Integration;
            // Copied before the enabled check, so the integration carries the configured default
            // even when it is turned off.
            integration.DefaultOn = settings.DefaultOn.Value;
            if (!settings.Enabled.Value)
            {
                Say(integration.Label + " integration is turned off in Keepsake's config.");
                return;
            }
            // Only a mod that is actually loaded gets a row.
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(integration.PluginGuid, out info) || info == null
                || info.Instance == null)
            {
                Say(integration.Label + ": " + integration.PluginGuid + " isn't installed, so no row.");
                return;
            }
            // Resolve reports its own problems through Caution; a failure leaves the setting
            // untracked and without a row.
            if (!integration.Resolve(info.Instance.Config, Caution))
            {
                return;
            }
            tracked.Add(integration.PluginGuid, integration.Section, integration.Key);
            // The fallback is stored as the text "true" or "false", taken from the configured
            // default.
            Engine.SetFallback(integration.PluginGuid, integration.Section, integration.Key, integration.DefaultOn ? "true" : "false");
            SettingsRows.Register(integration);
        }

        void Patch(Type patchClass)
        {
            // A failed patch logs only the exception message, and startup carries on without that
            // patch.
            try { harmony.PatchAll(patchClass); }
            catch (Exception e) { Caution("Patch " + patchClass.Name + " failed: " + e.Message); }
        }

        /// <summary>
        /// Saves are otherwise deferred to the game's next update, so the engine is flushed here on
        /// quit.
        /// </summary>
        void OnApplicationQuit() { if (Engine != null) Engine.Flush(); }

        static void ReapplyAll() { if (Engine != null) Engine.ApplyAll(); }

        static void OnSceneChanged(Scene from, Scene to) { if (Engine != null) Engine.ApplyAll(); }

        /// <summary>
        /// Say and Caution drop messages while log is still null, before Awake sets it.
        /// </summary>
        internal static void Say(string message) { if (log != null) log.LogInfo(message); }
        internal static void Caution(string message) { if (log != null) log.LogWarning(message); }
    }

    /// <summary>
    /// Harmony prefix and finalizer on ConfigFile.Reload, calling into the
    /// plugin's engine.
    /// </summary>
    [HarmonyPatch(typeof(ConfigFile), "Reload")]
    static class ConfigReloadPatch
    {
        static void Prefix(ConfigFile __instance)
        {
            if (KeepsakePlugin.Engine != null) KeepsakePlugin.Engine.BeginReload(__instance);
        }

        /// <summary>
        /// Harmony runs this finalizer whether Reload threw or not, so EndReload always pairs with
        /// the Prefix's BeginReload; returning __exception lets any exception continue to
        /// propagate.
        /// </summary>
        static Exception Finalizer(ConfigFile __instance, Exception __exception)
        {
            if (KeepsakePlugin.Engine != null) KeepsakePlugin.Engine.EndReload(__instance);
            return __exception;
        }
    }
}
