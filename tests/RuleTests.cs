/*
 * Checks the plugin's parts one by one without the host: OverrideStore's file format, Glob and
 * TrackList matching, OverrideEngine against a real BepInEx ConfigFile, and an integration's check
 * of its mod's setting. Rig wires a store, a track list covering every key in section S of plugin
 * mod, and an engine attached to a config with a bool and an int entry. Each test builds its own
 * Rig or store on new temp paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BriviTo.Keepsake;
using Xunit;

namespace Keepsake.Tests
{
    /// <summary>The rules the jobs rest on: the store's file, matching, the engine and the integrations.</summary>
    public class RuleTests
    {
        [Fact]
        public void StoreReadsHeadersAndTheFirstSeparatorAndWritesWhatItReads()
        {
            string path = Game.NewPath("keepsake.cfg");
            // The header is trimmed to g; the section ends at the first ::, the key at the first
            // =, so the rest keeps any later :: or = signs; the line with an empty section is the
            // one warned about.
            Game.Write(path, "# comment\n  [ g ]  \nA :: B :: C = 1\n :: k = 2\nS::K=x = y\n");
            var warnings = new List<string>();
            var store = new OverrideStore(path);
            store.Load(warnings.Add);
            Assert.True(store.TryGet("g", "A", "B :: C", out var value) && value == "1");
            Assert.True(store.TryGet("g", "S", "K", out value) && value == "x = y");
            Assert.Single(warnings, w => w.StartsWith("keepsake.cfg line 4 ignored"));
            // Set returns false here, where the value given is already the stored one.
            Assert.False(store.Set("g", "S", "K", "x = y"));

            store.Save();
            var again = new OverrideStore(path);
            again.Load(null);
            // Only the two readable entries were saved, without the comment or the bad line.
            Assert.Equal(2, again.Count);
            File.Delete(path);
            again.Load(null);
            // Loading after the file is deleted empties the store instead of keeping the old
            // entries.
            Assert.Equal(0, again.Count);
        }

        [Fact]
        public void GlobAndTrackListMatchCaseInsensitivelyWithStars()
        {
            // Stars match any run, empty included, and case is ignored, but the whole text must
            // match, so abcd fails a*c.
            Assert.True(Glob.Match("a*c", "ABBC"));
            Assert.True(Glob.Match("ab**", "ab"));
            Assert.False(Glob.Match("a*c", "abcd"));
            Assert.False(Glob.Match("a", null));
            // A null text fails a plain pattern but passes a lone star.
            Assert.True(Glob.Match("*", null));

            var tracked = new TrackList();
            tracked.Add("g", "*", "*");
            tracked.Add("g", "s", "k");
            tracked.Add("h", "s", "k");
            Assert.Equal(2, tracked.Count);
            Assert.True(tracked.Matches("G", "any", "thing"));
            Assert.False(tracked.Matches("h", "s", "other"));
            Assert.False(tracked.TouchesPlugin("i"));
        }

        sealed class Rig
        {
            public readonly OverrideStore Store = new OverrideStore(Game.NewPath("keepsake.cfg"));
            public readonly TrackList Tracked = new TrackList();
            public readonly List<string> Warnings = new List<string>();
            public readonly ConfigFile File = new ConfigFile(Game.NewPath("mod.cfg"));
            public readonly ConfigEntry<bool> Flag;
            public readonly OverrideEngine Engine;

            public Rig()
            {
                Flag = File.Bind("S", "Flag", false, "a flag");
                File.Bind("S", "Other", 0, "a number");
                // Covers every key in section S of plugin mod, so both Flag and Other are managed.
                Tracked.Add("mod", "S", "*");
                Engine = new OverrideEngine(Store, Tracked, null, Warnings.Add);
                Engine.Attach("mod", File);
            }
        }

        [Fact]
        public void EngineAppliesTheStoredValueOverTheFallbackAndWarnsOnceOfAnUnfitOne()
        {
            var rig = new Rig();
            rig.Engine.SetFallback("mod", "S", "Flag", "false");
            rig.Store.Set("mod", "S", "Flag", "TRUE");
            rig.Store.Set("mod", "S", "Other", "maybe");
            // The stored TRUE wins over the fallback false; only Flag counts as applied, since
            // maybe can't be read as an int, and the stored text is normalized to true.
            Assert.Equal(1, rig.Engine.ApplyAll());
            Assert.True(rig.Flag.Value);
            rig.Store.TryGet("mod", "S", "Flag", out var normalized);
            Assert.Equal("true", normalized);
            // A second pass meets the same unfit value without warning again, and Other keeps its
            // default 0.
            rig.Engine.ApplyAll();
            Assert.Single(rig.Warnings);
            Assert.Equal(0, rig.File[new ConfigDefinition("S", "Other")].BoxedValue);
        }

        [Fact]
        public void NestedReloadsApplyOnceAtTheOutermostEnd()
        {
            var rig = new Rig();
            rig.Store.Set("mod", "S", "Flag", "true");
            rig.Engine.BeginReload(rig.File);
            rig.Engine.BeginReload(rig.File);
            rig.Flag.Value = false;
            // With two opens, the inner EndReload leaves the value set inside; only the outer one
            // brings the stored true back, and the change made inside is not kept.
            rig.Engine.EndReload(rig.File);
            Assert.False(rig.Flag.Value);
            rig.Engine.EndReload(rig.File);
            Assert.True(rig.Flag.Value);
            rig.Store.TryGet("mod", "S", "Flag", out var kept);
            Assert.Equal("true", kept);
        }

        [Fact]
        public void QueuedSavesMakeOneWriteAndADeleteDropsThePendingOne()
        {
            var rig = new Rig();
            var queued = new List<Action>();
            // Saves are queued instead of written, and the two changes below queue only one.
            rig.Engine.ScheduleSave = queued.Add;
            rig.Flag.Value = true;
            rig.File[new ConfigDefinition("S", "Other")].BoxedValue = 3;
            Assert.Single(queued);
            queued[0]();
            Assert.Contains("S :: Other = 3", File.ReadAllText(rig.Store.FilePath));

            rig.Flag.Value = false;
            // The flag change queues a new save; ResetAll deletes the store's file and drops that
            // pending save, so running it afterwards writes nothing.
            rig.Engine.ResetAll();
            queued[1]();
            Assert.False(File.Exists(rig.Store.FilePath));
        }

        [Fact]
        public void AnIntegrationNeedsItsModsBoolSetting()
        {
            var warnings = new List<string>();
            var file = new ConfigFile(Game.NewPath("mod.cfg"));
            // Resolve fails when the mod has no such setting and again when the setting isn't a
            // bool, with one warning each.
            Assert.False(Integration.AutoSprint.Resolve(file, warnings.Add));
            file.Bind("General", "Enable Mod", 1, "not a bool");
            Assert.False(Integration.AutoSprint.Resolve(file, warnings.Add));
            Assert.Collection(warnings, w => Assert.Contains("has no [General] Enable Mod setting", w), w => Assert.Contains("is Int32, not a bool", w));
        }
    }
}
