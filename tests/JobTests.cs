/*
 * Drives the plugin end to end through Game, which starts the example host on a new folder, then
 * checks the log, the files on disk and the mods' config entries after host commands such as
 * scene, reload, set, tab, choose, reset, press and dialog. Each test builds its own Game, and
 * Game clears the process-wide statics, Harmony patches and console output first, so one test's
 * state doesn't reach the next. PlayerLoop.RunFrame stands in for a frame passing and the quit
 * command for the game closing.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BriviTo.Keepsake;
using RiskOfOptions;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace Keepsake.Tests
{
    /// <summary>One test a job, through the plugin as the loader stand-in starts it in the example host.</summary>
    public class JobTests
    {
        /// <summary>
        /// GUIDs of the two mods whose configs are managed; each names a config file through
        /// Game.ConfigPath and a section header in keepsake.cfg.
        /// </summary>
        const string AutoSprint = "com.score.AutoSprint", Crosshair = "BriviTo.SquidosSprintCrosshair";

        [Fact]
        public void StartLogsAndBindsKeepsakesOwnConfig()
        {
            var game = new Game();
            // No keepsake.cfg was written, so 0 values are kept, yet the start still reports two
            // restored settings.
            Assert.Contains("Keepsake 2.4.0. Player values: " + game.KeepsakeCfg + " (0 kept).", game.Log);
            Assert.Contains("Managing 2 mod config(s); restored 2 setting(s) at startup.", game.Log);
            string own = File.ReadAllText(game.ConfigPath(KeepsakePlugin.GUID));
            Assert.StartsWith("[Integrations]", own);
            // Every integration needs both an on/off line and a Default line in the plugin's own
            // config, the latter matching ShippedDefaultOn; the leading newline makes each match
            // start a line.
            foreach (var integration in Integration.All)
            {
                Assert.Contains("\n" + integration.ConfigName + " = true", own);
                Assert.Contains("\n" + integration.ConfigName + " Default = " + (integration.ShippedDefaultOn ? "true" : "false"), own);
            }
        }

        [Fact]
        public void KeptValuesAndDefaultsAreRestoredAtStartAndOnSceneChange()
        {
            // keepsake.cfg has one section per mod GUID and lines of the form Section :: Key =
            // value; both kept values here differ from what the mods' configs held.
            var game = new Game("[" + AutoSprint + "]\nGeneral :: Enable Mod = false\n[" + Crosshair + "]\nGlobal Crosshair Behaviors :: Color Crosshair For All Characters = true\n");
            Assert.Contains("Restored com.score.AutoSprint [General] Enable Mod = false (config had true).", game.Log);
            Assert.Contains("Color Crosshair For All Characters = true (config had false)", game.Log);
            // Enabled has no kept line, so its value comes from the pack default instead.
            Assert.Contains("Applied pack default BriviTo.SquidosSprintCrosshair [General] Enabled = true", game.Log);
            // The restored value is also written through to the mod's own .cfg file.
            Assert.Contains("Enable Mod = false", File.ReadAllText(game.ConfigPath(AutoSprint)));

            // A change Keepsake didn't take as the player's is put back on the next scene change.
            var entry = game.Entry(AutoSprint, "General", "Enable Mod");
            // Between BeginReload and EndReload a change is not taken as the player's, so the true
            // set below must not become a kept value.
            KeepsakePlugin.Engine.BeginReload(entry.ConfigFile);
            entry.BoxedValue = true;
            // The scene change is expected to put the kept false back even while the reload
            // bracket is still open.
            game.Run("scene stage1");
            Assert.Equal(false, entry.BoxedValue);
            // Closes the bracket opened above; RuleTests shows that the outermost EndReload also
            // applies kept values.
            KeepsakePlugin.Engine.EndReload(entry.ConfigFile);
        }

        [Fact]
        public void PlayerChangesAreKeptOnTheNextFrameAndOnQuit()
        {
            var game = new Game();
            // Setting BoxedValue stands for the player's change; no frame has run yet, so
            // keepsake.cfg must not exist right after.
            game.Entry(AutoSprint, "General", "Enable Mod").BoxedValue = true;
            Assert.False(File.Exists(game.KeepsakeCfg));
            PlayerLoop.RunFrame();
            // One frame is enough for the change to reach the file; removing carriage returns lets
            // the match hold with Windows line endings.
            Assert.Contains("[com.score.AutoSprint]\nGeneral :: Enable Mod = true\n", File.ReadAllText(game.KeepsakeCfg).Replace("\r", ""));

            game.Entry(Crosshair, "General", "Enabled").BoxedValue = false;
            // This second change gets no frame, so the quit command alone must save it.
            game.Run("quit");
            Assert.Contains("General :: Enabled = false", File.ReadAllText(game.KeepsakeCfg));
        }

        [Fact]
        public void AReloadIsNotThePlayersChangeAndTheKeptValueIsWrittenBack()
        {
            var game = new Game("[" + AutoSprint + "]\nGeneral :: Enable Mod = true\n");
            string kept = File.ReadAllText(game.KeepsakeCfg);
            // The mod's file is changed on disk behind the plugin's back; the reload reads it in,
            // but as a reload is not the player's change, keepsake.cfg must stay exactly as it was
            // and the kept true must go back into the mod's file.
            File.WriteAllText(game.ConfigPath(AutoSprint), "[General]\nEnable Mod = false\n");
            game.Run("reload " + AutoSprint);
            Assert.Equal(kept, File.ReadAllText(game.KeepsakeCfg));
            Assert.Contains("Enable Mod = true", File.ReadAllText(game.ConfigPath(AutoSprint)));
        }

        [Fact]
        public void TheOldAutoSprintEntryIsMovedToTheModsSetting()
        {
            // The older format names the mod by a short section and its own key; the value is
            // expected under the mod's GUID and the Enable Mod key, lower-cased from True to true.
            var game = new Game("[AutoSprint]\nEnable Auto Sprint = True\n");
            Assert.Contains("Migrated 1 value(s) from the Keepsake 1.x format.", game.Log);
            Assert.Contains("[com.score.AutoSprint]\nGeneral :: Enable Mod = true", File.ReadAllText(game.KeepsakeCfg).Replace("\r", ""));
            // Removing the new header first leaves only a remaining old AutoSprint section for the
            // check to catch.
            Assert.DoesNotContain("AutoSprint]", File.ReadAllText(game.KeepsakeCfg).Replace("[com.score.AutoSprint]", ""));
        }

        [Fact]
        public void AnIntegrationTurnedOffOrWhoseModIsMissingIsLeftAlone()
        {
            // Auto Sprint is switched off in the plugin's config and both the crosshair mod and
            // the options mod are left out, so the log must give the reason for each skip.
            var game = new Game(null, "[Integrations]\nAuto Sprint = false\n", Crosshair, KeepsakePlugin.RiskOfOptionsGuid);
            Assert.Contains("Auto Sprint integration is turned off in Keepsake's config.", game.Log);
            Assert.Contains("Calmebex's Sprint Crosshair: BriviTo.SquidosSprintCrosshair isn't installed, so no row.", game.Log);
            Assert.DoesNotContain("Applied pack default", game.Log);
            // With the options mod left out, no settings page is registered.
            Assert.Empty(ModSettingsManager.Pages);
            game.Run("set " + AutoSprint + " General :: Enable Mod = false");
            // Even a set on the mod's own setting keeps nothing while its integration is off, so
            // no keepsake.cfg is created.
            Assert.False(File.Exists(game.KeepsakeCfg));
            Assert.DoesNotContain("KEEPSAKE", game.Run("settings"));
        }

        [Fact]
        public void TheKeepsakeTabFollowsTheGamesTabsWithOneRowPerIntegration()
        {
            // One integration turned off in the plugin's config loses its row, leaving the four
            // labels expected below.
            var game = new Game(null, "[Integrations]\nSprint Crosshair Color All = false\n");
            // The KEEPSAKE tab is expected after the game's own tabs in both forms of the settings
            // command.
            Assert.Contains("tabs: GAMEPLAY, AUDIO, KEEPSAKE\n", game.Run("settings title"));
            Assert.Contains("tabs: GAMEPLAY, AUDIO, KEEPSAKE\n", game.Run("settings"));
            string page = game.Run("tab KEEPSAKE");
            // Each row prints as four spaces, a label, On or Off and the description in brackets;
            // the labels are taken in the order shown.
            var labels = Regex.Matches(page, @"^    (.+): (On|Off)  \((.*)\)", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
            Assert.Equal(new[] { "Auto Sprint", "Calmebex's Sprint Crosshair", "Remove Sprint Crosshair (All)", "Spread Crosshair (All)" }, labels);
            Assert.Contains("(" + Integration.AutoSprint.Description + ")", page);
            string gameplay = game.Run("tab GAMEPLAY");
            Assert.Contains("Artificer Hover: On", gameplay);
            // Keepsake's rows must stay off the game's tabs while the game's own rows remain.
            Assert.DoesNotContain("Auto Sprint", gameplay);

            // The KEEPSAKE button's copied call to open the tab it was made from is off.
            var panel = Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/UI/SettingsPanel.prefab").WaitForCompletion(), null);
            // Headers come in tab order, so the KEEPSAKE one is last.
            var tabs = panel.GetComponent<HGHeaderNavigationController>().headers;
            // Clearing the run-time listeners leaves only the persistent calls, so the invoke
            // below tests those alone.
            tabs.Last().headerButton.onClick.RemoveAllListeners();
            tabs.Last().headerButton.onClick.Invoke();
            // Had the copied call run, another tab would have opened; only the first header may be
            // active.
            Assert.Equal(new[] { true, false, false }, tabs.Select(t => t.headerRoot.activeInHierarchy));
        }

        [Fact]
        public void RowsShowChooseAndResetTheModsSetting()
        {
            var game = new Game();
            game.Run("settings");
            game.Run("set " + AutoSprint + " General :: Enable Mod = true");
            Assert.Contains("Auto Sprint: On", game.Run("tab KEEPSAKE"));
            // Choosing a value on a row sets the mod's entry and writes the kept value at once,
            // without a frame.
            Assert.Contains("Calmebex's Sprint Crosshair: Off", game.Run("choose Calmebex's Sprint Crosshair Off"));
            Assert.Equal(false, game.Entry(Crosshair, "General", "Enabled").BoxedValue);
            Assert.Contains("General :: Enabled = false", File.ReadAllText(game.KeepsakeCfg));
            // Reset brings the row back to Off, and the mod's entry to false with it.
            Assert.Contains("Auto Sprint: Off", game.Run("reset Auto Sprint"));
            Assert.Equal(false, game.Entry(AutoSprint, "General", "Enable Mod").BoxedValue);

            game.Run("tab GAMEPLAY");
            string kept = File.ReadAllText(game.KeepsakeCfg);
            Assert.Contains("Artificer Hover: Off", game.Run("choose Artificer Hover Off"));
            // A choice on one of the game's own rows is not the plugin's to keep, so keepsake.cfg
            // must not change.
            Assert.Equal(kept, File.ReadAllText(game.KeepsakeCfg));
        }

        [Fact]
        public void TheOptionsPageDeletesKeepsakeCfgOnlyThroughTheDialog()
        {
            var game = new Game();
            game.Run("set " + AutoSprint + " General :: Enable Mod = true");
            game.Run("set " + Crosshair + " General :: Enabled = false");
            // A stray .tmp file beside keepsake.cfg must be removed along with it.
            File.WriteAllText(game.KeepsakeCfg + ".tmp", "");
            Assert.Contains("[Saved Choices] Delete keepsake.cfg", game.Run("options"));
            Assert.Contains("[Delete] [Cancel]", game.Run("press Keepsake Delete"));
            game.Run("dialog Cancel");
            // The button only opens a dialog, and Cancel must leave the file in place.
            Assert.True(File.Exists(game.KeepsakeCfg));

            game.Run("press Keepsake Delete");
            // Both kept settings go back to their pack defaults, which are false and true as
            // asserted below.
            Assert.Contains("; 2 setting(s) went back to the pack default.", game.Run("dialog Delete"));
            Assert.False(File.Exists(game.KeepsakeCfg) || File.Exists(game.KeepsakeCfg + ".tmp"));
            Assert.Equal(false, game.Entry(AutoSprint, "General", "Enable Mod").BoxedValue);
            Assert.Equal(true, game.Entry(Crosshair, "General", "Enabled").BoxedValue);
            game.Run("set " + AutoSprint + " General :: Enable Mod = true");
            // Keeping resumes after the delete: a new set writes a fresh keepsake.cfg.
            Assert.Contains("General :: Enable Mod = true", File.ReadAllText(game.KeepsakeCfg));
        }

        [Fact]
        public void BadLinesAndUnfitValuesAreWarnedAndSkipped()
        {
            // The stray line before any header and the line without a :: separator are warned with
            // their line numbers; the line whose value is maybe is read as text but can't become a
            // Boolean.
            var game = new Game("stray = 1\n[" + Crosshair + "]\nGeneral :: Enabled = maybe\nno separator = true\nGlobal Crosshair Behaviors :: Color Crosshair For All Characters = true\n");
            Assert.Contains("keepsake.cfg line 1 ignored", game.Log);
            Assert.Contains("keepsake.cfg line 4 ignored", game.Log);
            game.Run("scene stage1");
            // The unfit value is warned once, though kept values are applied both at startup and
            // on the scene change.
            Assert.Single(Regex.Matches(game.Log, "Kept value \"maybe\" .* can't be read as Boolean"));
            // The fitting line that follows the bad ones is still applied.
            Assert.Equal(true, game.Entry(Crosshair, "Global Crosshair Behaviors", "Color Crosshair For All Characters").BoxedValue);
        }
    }
}
