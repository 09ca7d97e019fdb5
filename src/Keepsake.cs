using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace BriviTo.Keepsake
{
	/// <summary>
	///   One value that was applied, or may still need applying.
	/// </summary>
	internal sealed class Kept
	{
		public readonly string Section;
		public readonly string Key;
		public readonly string Value;

		public Kept(string section, string key, string value)
		{
			Section = section;
			Key = key;
			Value = value;
		}
	}

	/// <summary>
	///   The kept settings file (keepsake.cfg), grouped by plugin GUID.
	/// </summary>
	/// <remarks>
	///   Keepsake.cfg has the same shape as an ordinary plugin config:
	///
	///   [com.user.somemod]
	///   Section :: Key = value   (' :: ' splits the section from the key)
	///
	///   An old "[AutoSprint]" entry "Enable Auto Sprint" is carried over to the AutoSprint plugin's own setting.
	/// </remarks>
	internal sealed class OverrideStore
	{
		/// <summary>
		/// Written between section and key in keepsake.cfg. Parsing takes the first "::" on a line,
		/// so a key may contain "::" but a section may not.
		/// </summary>
		public const string Separator = "::";
		internal const string LegacyAutoSprintGuid = "com.score.AutoSprint";

		private readonly object gate = new object();

		/// <summary>plugin GUID -> "section\nkey" -> value, both sorted ordinally.</summary>
		private readonly SortedDictionary<string, SortedDictionary<string, Kept>> byGuid =
			new SortedDictionary<string, SortedDictionary<string, Kept>>(StringComparer.Ordinal);

		public OverrideStore(string filePath)
		{
			FilePath = filePath;
		}

		public string FilePath { get; private set; }

		/// <summary>Number of kept settings.</summary>
		public int Count
		{
			get { lock (gate) { return byGuid.Values.Sum(d => d.Count); } }
		}

		/// <summary>Reads the file. Returns how many settings had to be migrated.</summary>
		public int Load(Action<string> warn)
		{
			int migrated = 0;
			lock (gate)
			{
				// Every load starts from an empty store. A missing file therefore means nothing is
				// kept, not that the previous contents stay.
				byGuid.Clear();
				if (!File.Exists(FilePath))
				{
					return 0;
				}
				string currentGuid = null;
				int lineNo = 0;
				foreach (string rawLine in File.ReadAllLines(FilePath))
				{
					lineNo++;
					string line = rawLine.Trim();
					if (line.Length == 0 || line[0] == '#' || line[0] == ';')
					{
						continue;
					}
					// A header must fill the whole trimmed line. Lines before the first header
					// have no GUID and are warned about and skipped.
					if (line[0] == '[' && line[line.Length - 1] == ']')
					{
						currentGuid = line.Substring(1, line.Length - 2).Trim();
						continue;
					}
					int eq = line.IndexOf('=');
					if (eq < 0 || currentGuid == null)
					{
						Warn(warn, lineNo, rawLine);
						continue;
					}
					string name = line.Substring(0, eq).Trim();
					string value = line.Substring(eq + 1).Trim();
					// Only the first "::" splits the name. For example, "A :: B :: C" gives
					// section "A" and key "B :: C".
					int sep = name.IndexOf(Separator, StringComparison.Ordinal);
					if (sep < 0)
					{
						if (string.Equals(currentGuid, "AutoSprint", StringComparison.OrdinalIgnoreCase)
							&& string.Equals(name, "Enable Auto Sprint", StringComparison.OrdinalIgnoreCase))
						{
							// A pre-Keepsake entry; carried over to the plugin's own setting.
							SetLocked(LegacyAutoSprintGuid, "General", "Enable Mod", value.ToLowerInvariant());
							migrated++;
						}
						else
						{
							Warn(warn, lineNo, rawLine);
						}
						continue;
					}
					string section = name.Substring(0, sep).Trim();
					string key = name.Substring(sep + Separator.Length).Trim();
					if (section.Length == 0 || key.Length == 0)
					{
						Warn(warn, lineNo, rawLine);
						continue;
					}
					SetLocked(currentGuid, section, key, value);
				}
			}
			// Saving after the lock is released writes the migrated entry in the new "Section ::
			// Key" form. Because of that, the legacy line is not migrated again on the next load.
			if (migrated > 0)
			{
				Save();
			}
			return migrated;
		}

		private static void Warn(Action<string> warn, int lineNo, string raw)
		{
			if (warn != null)
			{
				warn("keepsake.cfg line " + lineNo + " ignored (expected \"Section " + Separator
					+ " Key = value\" under a [PluginGUID] header): " + raw);
			}
		}

		/// <summary>Keeps a value. Returns true if the store actually changed (new setting or different value).</summary>
		public bool Set(string guid, string section, string key, string value)
		{
			lock (gate)
			{
				return SetLocked(guid, section, key, value);
			}
		}

		private bool SetLocked(string guid, string section, string key, string value)
		{
			SortedDictionary<string, Kept> dict;
			if (!byGuid.TryGetValue(guid, out dict))
			{
				dict = new SortedDictionary<string, Kept>(StringComparer.Ordinal);
				byGuid[guid] = dict;
			}
			// A newline can never appear in a section or key read from a single line, so
			// "section\nkey" can't collide the way "a::b" joined with "::" could.
			string name = section + "\n" + key;
			Kept old;
			// An unchanged value returns false, and callers use that to skip saving. A different
			// value replaces the old Kept outright, because Kept is immutable.
			if (dict.TryGetValue(name, out old) && old.Value == value)
			{
				return false;
			}
			dict[name] = new Kept(section, key, value);
			return true;
		}

		public bool TryGet(string guid, string section, string key, out string value)
		{
			value = null;
			lock (gate)
			{
				SortedDictionary<string, Kept> dict;
				Kept kept;
				if (!byGuid.TryGetValue(guid, out dict) || !dict.TryGetValue(section + "\n" + key, out kept))
				{
					return false;
				}
				value = kept.Value;
				return true;
			}
		}

		/// <summary>Copy of what is kept for one plugin.</summary>
		public List<Kept> For(string guid)
		{
			lock (gate)
			{
				SortedDictionary<string, Kept> dict;
				// This returns a new list, so callers can iterate it while the store changes.
				return byGuid.TryGetValue(guid, out dict) ? dict.Values.ToList() : new List<Kept>();
			}
		}

		/// <summary>Forgets everything kept (the Reset action). Files on disk go too.</summary>
		public void DeleteAll()
		{
			lock (gate)
			{
				byGuid.Clear();
				// Deleting the file and its .tmp together keeps a half-written save from coming
				// back as the store on the next run.
				if (File.Exists(FilePath))
				{
					File.Delete(FilePath);
				}
				string temp = FilePath + ".tmp"; // a leftover of an interrupted save, if any
				if (File.Exists(temp))
				{
					File.Delete(temp);
				}
			}
		}

		/// <summary>Writes the file.</summary>
		public void Save()
		{
			lock (gate)
			{
				string dir = Path.GetDirectoryName(FilePath);
				if (!string.IsNullOrEmpty(dir))
				{
					Directory.CreateDirectory(dir);
				}
				string temp = FilePath + ".tmp";
				// The new content is written to a side file first, so a failure mid-write leaves
				// the old keepsake.cfg intact. The UTF8Encoding(false) means the file is written
				// without a byte-order mark.
				File.WriteAllText(temp, Render(), new UTF8Encoding(false));
				// File.Move fails if the destination exists, so the old file is removed first. A
				// crash between these two steps leaves only the .tmp file.
				if (File.Exists(FilePath))
				{
					File.Delete(FilePath);
				}
				File.Move(temp, FilePath);
			}
		}

		private string Render()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("# This is where your Keepsake settings are stored :]");
			sb.AppendLine("# When you change one of those settings in game, it is saved here.");
			sb.AppendLine("# This file lives in the game folder, outside your mod manager profiles.");
			foreach (KeyValuePair<string, SortedDictionary<string, Kept>> plugin in byGuid)
			{
				// A GUID whose dictionary is empty writes no header, so nothing written ever
				// produces an empty [guid] block.
				if (plugin.Value.Count == 0)
				{
					continue;
				}
				sb.AppendLine();
				sb.Append('[').Append(plugin.Key).AppendLine("]");
				foreach (Kept kept in plugin.Value.Values)
				{
					sb.Append(kept.Section).Append(' ').Append(Separator).Append(' ')
						.Append(kept.Key).Append(" = ").AppendLine(kept.Value);
				}
			}
			return sb.ToString();
		}
	}

	/// <summary>
	///   Which settings Keepsake keeps.
	///   Rule syntax: guid[:section[:key]], separated by ',', ';' or line breaks, '*' as the glob (see <see cref="Glob" />).
	/// </summary>
	internal sealed class TrackList
	{
		private readonly List<string[]> rules = new List<string[]>(); // {guid pattern, section pattern, key pattern}

		public int Count { get { return rules.Count; } }

		public static TrackList Parse(string raw, Action<string> warn)
		{
			TrackList list = new TrackList();
			if (string.IsNullOrEmpty(raw))
			{
				return list;
			}
			// RemoveEmptyEntries plus the Trim below make stray separators and blank lines
			// harmless. For example, "a;;b" gives two rules.
			foreach (string part in raw.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string rule = part.Trim();
				if (rule.Length == 0)
				{
					continue;
				}
				// The split is limited to three parts, so a key may itself contain ':'. For
				// example, "g:s:k:x" has the key "k:x".
				string[] parts = rule.Split(new[] { ':' }, 3);
				string guid = parts[0].Trim();
				string section = parts.Length > 1 ? parts[1].Trim() : "";
				string key = parts.Length > 2 ? parts[2].Trim() : "";
				if (guid.Length == 0)
				{
					if (warn != null)
					{
						warn("Tracked setting \"" + rule + "\" has no plugin GUID; ignored.");
					}
					continue;
				}
				// A missing or empty section or key becomes "*". For example, "g" alone keeps
				// every setting of plugin g.
				list.rules.Add(new[] { guid, section.Length == 0 ? "*" : section, key.Length == 0 ? "*" : key });
			}
			return list;
		}

		/// <summary>Adds one rule if it isn't already covered.</summary>
		public void Add(string guid, string section, string key)
		{
			// A rule already covered by a broader one is not added again. Adding a broad rule
			// later does not remove the narrower ones.
			if (!Matches(guid, section, key))
			{
				rules.Add(new[] { guid, section, key });
			}
		}

		public bool TouchesPlugin(string guid)
		{
			foreach (string[] rule in rules)
			{
				if (Glob.Match(rule[0], guid))
				{
					return true;
				}
			}
			return false;
		}

		public bool Matches(string guid, string section, string key)
		{
			foreach (string[] rule in rules)
			{
				if (Glob.Match(rule[0], guid) && Glob.Match(rule[1], section) && Glob.Match(rule[2], key))
				{
					return true;
				}
			}
			return false;
		}

		public override string ToString()
		{
			return string.Join(", ", rules.Select(r => r[0] + ":" + r[1] + ":" + r[2]).ToArray());
		}
	}

	/// <summary>'*' matches any run of characters; everything else matches case-insensitively.</summary>
	internal static class Glob
	{
		public static bool Match(string pattern, string text)
		{
			// A bare "*" matches even a null text, while any other pattern returns false on null.
			if (pattern == "*")
			{
				return true;
			}
			if (pattern == null || text == null)
			{
				return false;
			}
			// Classic two-pointer wildcard match with backtracking on the last '*'.
			int p = 0, t = 0, star = -1, mark = 0;
			while (t < text.Length)
			{
				if (p < pattern.Length && pattern[p] == '*')
				{
					star = p++;
					mark = t;
				}
				else if (p < pattern.Length && char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(text[t]))
				{
					p++;
					t++;
				}
				else if (star >= 0)
				{
					// On a mismatch, the last '*' takes one more character and matching retries
					// from just after it. For example, "a*c" against "abbc" moves mark from 1 to 2
					// to 3.
					p = star + 1;
					t = ++mark;
				}
				else
				{
					return false;
				}
			}
			// Trailing stars match the empty rest of the text. For example, "ab**" matches "ab".
			while (p < pattern.Length && pattern[p] == '*')
			{
				p++;
			}
			return p == pattern.Length;
		}
	}

	/// <summary>
	///   Writes the kept values back over a plugin's config entries when they are applied or a reload of
	///   that config finishes, and keeps the player's own changes to tracked settings in the store.
	/// </summary>
	internal sealed class OverrideEngine
	{
		private sealed class Target
		{
			public string Guid;
			public ConfigFile File;
		}

		/// <summary>
		/// This is per thread, so only writes made by Apply on this same thread are ignored. A
		/// player change raised from another thread at the same moment is still kept.
		/// </summary>
		[ThreadStatic]
		private static int applyingOnThisThread;

		private readonly object applyGate = new object();
		private readonly object stateGate = new object();
		private readonly OverrideStore store;
		private readonly TrackList tracked;
		private readonly List<Target> targets = new List<Target>();
		/// <summary>
		/// The count lets Begin/EndReload nest. Only the outermost EndReload removes the entry and
		/// re-applies.
		/// </summary>
		private readonly Dictionary<ConfigFile, int> reloading = new Dictionary<ConfigFile, int>(); // counted; changes while loading aren't kept
		private readonly HashSet<string> warnedOnce = new HashSet<string>();
		private readonly Action<string> info;
		private readonly Action<string> warn;

		/// <summary>
		///   Where asynchronous store writes go, or null for an immediate write.
		/// </summary>
		public Action<Action> ScheduleSave { get; set; }

		// Several changes in a row share one pending write.
		private readonly object saveGate = new object();
		private bool savePending;

		/// <summary>guid -> "section\nkey" -> fallback value, applied only while the store has no value for that setting.</summary>
		private readonly Dictionary<string, Dictionary<string, Kept>> fallbacks =
			new Dictionary<string, Dictionary<string, Kept>>(StringComparer.Ordinal);

		public OverrideEngine(OverrideStore store, TrackList tracked, Action<string> info, Action<string> warn)
		{
			this.store = store;
			this.tracked = tracked;
			this.info = info ?? delegate { };
			this.warn = warn ?? delegate { };
		}

		public int TargetCount { get { lock (stateGate) return targets.Count; } }

		/// <summary>Starts keeping values over a config file. Returns true if that is new.</summary>
		public bool Attach(string guid, ConfigFile file)
		{
			// Plugins that no rule could touch are never attached, so their SettingChanged is
			// never subscribed.
			if (file == null || string.IsNullOrEmpty(guid) || !tracked.TouchesPlugin(guid))
			{
				return false;
			}
			Target target;
			lock (stateGate)
			{
				foreach (Target existing in targets)
				{
					// The first attach wins for both the file and the GUID. The handler below is
					// never removed, so attaching the same file twice would keep each change
					// twice.
					if (ReferenceEquals(existing.File, file) || existing.Guid == guid)
					{
						return false;
					}
				}
				target = new Target { Guid = guid, File = file };
				targets.Add(target);
			}
			file.SettingChanged += delegate(object sender, SettingChangedEventArgs e) { OnSettingChanged(target, e); };
			return true;
		}

		/// <summary>Registers a fallback value, used only while the store has none for that setting.</summary>
		public void SetFallback(string guid, string section, string key, string value)
		{
			lock (stateGate)
			{
				Dictionary<string, Kept> dict;
				if (!fallbacks.TryGetValue(guid, out dict))
				{
					dict = new Dictionary<string, Kept>(StringComparer.Ordinal);
					fallbacks[guid] = dict;
				}
				dict[section + "\n" + key] = new Kept(section, key, value);
			}
		}

		/// <summary>Applies the store to every attached file. Returns how many settings ended up written.</summary>
		public int ApplyAll()
		{
			Target[] snapshot;
			lock (stateGate)
			{
				snapshot = targets.ToArray();
			}
			int applied = 0;
			foreach (Target target in snapshot)
			{
				applied += Apply(target);
			}
			return applied;
		}

		private int Apply(Target target)
		{
			// applyGate serializes whole applies. This stops two threads from interleaving writes
			// to the same entries.
			lock (applyGate)
			{
				int count = 0;
				bool storeChanged = false;
				// Entries from the store win over fallbacks on the same (section, key).
				List<KeyValuePair<Kept, bool>> wanted = new List<KeyValuePair<Kept, bool>>(); // value, fromFallback
				foreach (Kept kept in store.For(target.Guid))
				{
					wanted.Add(new KeyValuePair<Kept, bool>(kept, false));
				}
				lock (stateGate)
				{
					Dictionary<string, Kept> fb;
					if (fallbacks.TryGetValue(target.Guid, out fb))
					{
						foreach (Kept kept in fb.Values)
						{
							string ignored;
							// A fallback is used only when the store has no value. Once the player
							// changes the setting, the stored value always takes precedence.
							if (!store.TryGet(target.Guid, kept.Section, kept.Key, out ignored))
							{
								wanted.Add(new KeyValuePair<Kept, bool>(kept, true));
							}
						}
					}
				}
				foreach (KeyValuePair<Kept, bool> pair in wanted)
				{
					Kept kept = pair.Key;
					bool fallback = pair.Value;
					// A value that is stored but no longer tracked stays in the store but is not
					// applied.
					if (!tracked.Matches(target.Guid, kept.Section, kept.Key))
					{
						continue;
					}
					ConfigEntryBase entry = Find(target.File, kept.Section, kept.Key);
					if (entry == null)
					{
						continue; // the mod's setting is gone; leave the store alone
					}
					string normalized;
					try
					{
						// The round trip through the entry's type yields the canonical string, so
						// the comparisons below are not fooled by spelling. It throws when the
						// text doesn't fit the type.
						normalized = TomlTypeConverter.ConvertToString(TomlTypeConverter.ConvertToValue(kept.Value, entry.SettingType), entry.SettingType);
					}
					catch (Exception ex)
					{
						WarnOnce("parse|" + target.Guid + "|" + kept.Section + "|" + kept.Key,
							"Kept value \"" + kept.Value + "\" for " + Describe(target.Guid, kept.Section, kept.Key)
							+ " can't be read as " + entry.SettingType.Name + "; leaving the setting alone. (" + ex.Message + ")");
						continue;
					}
					// Fallbacks are never written into the store. Otherwise a pack default would
					// later look like a player choice and outlive a change of default.
					if (normalized != kept.Value && !fallback)
					{
						// Rewrite the store in the normal serialized form.
						storeChanged |= store.Set(target.Guid, kept.Section, kept.Key, normalized);
					}
					string current = entry.GetSerializedValue();
					// When the value is already correct, nothing is written, so no SettingChanged
					// fires and no save happens.
					if (current == normalized)
					{
						continue;
					}
					// Changes raised by our own write are not kept as the player's.
					applyingOnThisThread++;
					try
					{
						entry.SetSerializedValue(normalized);
					}
					catch (Exception ex)
					{
						warn("Failed to set " + Describe(target.Guid, kept.Section, kept.Key) + ": " + ex.Message);
					}
					finally
					{
						applyingOnThisThread--;
					}
					// The check reads the entry back instead of trusting the setter. A rejected
					// value is warned about once and does not count as applied.
					if (entry.GetSerializedValue() != normalized)
					{
						// The entry clamped or rejected it (e.g. an acceptable-value range or list).
						WarnOnce("clamp|" + target.Guid + "|" + kept.Section + "|" + kept.Key,
							"The mod rejected or clamped the kept value " + normalized + " for " + Describe(target.Guid, kept.Section, kept.Key) + ".");
						continue;
					}
					count++;
					if (fallback)
					{
						info("Applied pack default " + Describe(target.Guid, kept.Section, kept.Key) + " = " + normalized
							+ " (player hasn't chosen yet; config had " + current + ").");
					}
					else
					{
						info("Restored " + Describe(target.Guid, kept.Section, kept.Key) + " = " + normalized + " (config had " + current + ").");
					}
				}
				// Save only when the file doesn't already save on each set.
				if (count > 0 && !target.File.SaveOnConfigSet)
				{
					try
					{
						target.File.Save();
					}
					catch (Exception ex)
					{
						warn("Couldn't save " + target.Guid + "'s config: " + ex.Message);
					}
				}
				if (storeChanged)
				{
					SaveStore();
				}
				return count;
			}
		}

		// The player's own change: keep it in the store.
		private void OnSettingChanged(Target target, SettingChangedEventArgs e)
		{
			if (applyingOnThisThread > 0)
			{
				return;
			}
			lock (stateGate)
			{
				// This runs before the entry checks, so no event fired during a reload can reach
				// the store.
				if (reloading.ContainsKey(target.File))
				{
					return; // the file is loading; these aren't the player's changes
				}
			}
			ConfigEntryBase entry = e == null ? null : e.ChangedSetting; // mods can fire without an entry; never touch the store then
			if (entry == null || entry.Definition == null)
			{
				return;
			}
			string section = entry.Definition.Section;
			string key = entry.Definition.Key;
			if (!tracked.Matches(target.Guid, section, key))
			{
				return;
			}
			string value = entry.GetSerializedValue();
			// When store.Set returns false the value was already kept, so there is no save and no
			// log.
			if (!store.Set(target.Guid, section, key, value))
			{
				return;
			}
			SaveStore();
			info("Kept " + Describe(target.Guid, section, key) + " = " + value + ".");
		}

		/// <summary>Bracket a ConfigFile.Reload() so its SettingChanged events aren't kept as the player's changes.</summary>
		public void BeginReload(ConfigFile file)
		{
			if (file == null)
			{
				return;
			}
			lock (stateGate)
			{
				int n;
				// A missing entry leaves n at 0, so the first BeginReload stores 1.
				reloading.TryGetValue(file, out n);
				reloading[file] = n + 1;
			}
		}

		public void EndReload(ConfigFile file)
		{
			if (file == null)
			{
				return;
			}
			Target target = null;
			// When the outermost load of this file finishes, reassert once.
			lock (stateGate)
			{
				int n;
				// An EndReload without a matching Begin does nothing and triggers no apply.
				if (!reloading.TryGetValue(file, out n))
				{
					return;
				}
				if (n > 1)
				{
					reloading[file] = n - 1;
					return;
				}
				reloading.Remove(file);
				foreach (Target t in targets)
				{
					if (ReferenceEquals(t.File, file))
					{
						target = t;
						break;
					}
				}
			}
			if (target != null)
			{
				// Apply runs outside stateGate, because Apply takes applyGate and then stateGate.
				// Calling it here under stateGate would invert that order.
				Apply(target);
			}
		}

		private static ConfigEntryBase Find(ConfigFile file, string section, string key)
		{
			ConfigDefinition definition;
			try
			{
				// ConfigDefinition rejects some section or key text by throwing. Treating that as
				// "not found" lets one bad line skip only its own setting.
				definition = new ConfigDefinition(section, key);
			}
			catch (ArgumentException)
			{
				return null; // an invalid section or key in keepsake.cfg
			}
			return file.ContainsKey(definition) ? file[definition] : null;
		}

		/// <summary>
		///   Marks keepsake.cfg dirty. With <see cref="ScheduleSave" /> set this returns at once and one
		///   write follows, however many changes landed before it.
		/// </summary>
		private void SaveStore()
		{
			// The delegate is read once, so a concurrent change of ScheduleSave can't leave this
			// half in each mode.
			Action<Action> schedule = ScheduleSave;
			if (schedule == null)
			{
				WriteStore();
				return;
			}
			lock (saveGate)
			{
				// While a write is pending, further changes only ride along. The single flush
				// saves the store as it is at that moment.
				if (savePending)
				{
					return;
				}
				savePending = true;
			}
			try
			{
				schedule(FlushPending);
			}
			catch (Exception ex)
			{
				warn("Couldn't schedule a keepsake.cfg save, writing now: " + ex.Message);
				// If scheduling throws, the write happens right away, so savePending doesn't stay
				// true and block every later save.
				FlushPending();
			}
		}

		private void FlushPending()
		{
			lock (saveGate)
			{
				if (!savePending)
				{
					return;
				}
				// The flag is cleared before writing. A change that lands during the write
				// schedules a fresh save instead of being lost.
				savePending = false;
			}
			WriteStore();
		}

		/// <summary>Forgets every kept change and applies what remains (the fallbacks). Returns how many applied.</summary>
		public int ResetAll()
		{
			lock (saveGate)
			{
				// The flag is cleared before the delete. A FlushPending that runs afterwards then
				// returns without writing the old contents back.
				savePending = false; // don't let a queued write resurrect the store right after it was deleted
			}
			store.DeleteAll();
			// After the reset only fallbacks remain, so settings without a fallback keep their
			// current config values.
			return ApplyAll();
		}

		/// <summary>Writes a pending keepsake.cfg save now.</summary>
		public void Flush()
		{
			FlushPending();
		}

		private void WriteStore()
		{
			try
			{
				store.Save();
			}
			catch (Exception ex)
			{
				warn("Couldn't write " + store.FilePath + ": " + ex.Message);
			}
		}

		private void WarnOnce(string id, string message)
		{
			// Each id warns at most once per run. For example, a value rejected on every reload is
			// reported a single time.
			lock (warnedOnce)
			{
				if (!warnedOnce.Add(id))
				{
					return;
				}
			}
			warn(message);
		}

		private static string Describe(string guid, string section, string key)
		{
			return guid + " [" + section + "] " + key;
		}
	}

	/// <summary>
	///   A boolean setting of another plugin, surfaced as a row on the game's Settings page.
	///   Reads and writes that plugin's own config entry live.
	/// </summary>
	internal sealed class Integration
	{
		public static readonly Integration AutoSprint = new Integration(
			"AutoSprint", "com.score.AutoSprint",
			"General", "Enable Mod",
			"Auto Sprint",
			"Sprint automatically whenever you can (score's AutoSprint). Your choice is kept by Keepsake, so modpack updates won't reset it.",
			"Auto Sprint",
			false,
			"Score's AutoSprint");

		public static readonly Integration SprintCrosshair = new Integration(
			"SprintCrosshair", "BriviTo.SquidosSprintCrosshair",
			"General", "Enabled",
			"Calmebex's Sprint Crosshair",
			"Keep your crosshair when sprinting, more options below. Your choice is kept by Keepsake, so modpack updates won't reset it.",
			"Sprint Crosshair",
			true,
			"Calmebex's Sprint Crosshair");

		public static readonly Integration SprintCrosshairColorAll = new Integration(
			"SprintCrosshairColorAll", "BriviTo.SquidosSprintCrosshair",
			"Global Crosshair Behaviors", "Color Crosshair For All Characters",
			"Color Crosshair (All)",
			"Tint every character's crosshair to the sprint color while sprinting. Has no effect unless \"Calmebex's Sprint Crosshair\" is on.",
			"Sprint Crosshair Color All",
			false,
			"Calmebex's Sprint Crosshair");

		public static readonly Integration SprintCrosshairSpreadAll = new Integration(
			"SprintCrosshairSpreadAll", "BriviTo.SquidosSprintCrosshair",
			"Global Crosshair Behaviors", "Increase Spread For All Characters",
			"Spread Crosshair (All)",
			"Visually widen every character's crosshair while sprinting. Has no effect unless \"Calmebex's Sprint Crosshair\" is on.",
			"Sprint Crosshair Spread All",
			false,
			"Calmebex's Sprint Crosshair");

		public static readonly Integration SprintCrosshairRemoveAll = new Integration(
			"SprintCrosshairRemoveAll", "BriviTo.SquidosSprintCrosshair",
			"Global Crosshair Behaviors", "Remove Sprint Crosshair For All Characters",
			"Remove Sprint Crosshair (All)",
			"Hide the sprint arrow for every character, so you just keep your normal crosshair while sprinting. Has no effect unless \"Calmebex's Sprint Crosshair\" is on.",
			"Sprint Crosshair Remove All",
			false,
			"Calmebex's Sprint Crosshair");

		/// <summary>Declared in the order the rows appear.</summary>
		public static readonly Integration[] All =
		{
			AutoSprint,
			SprintCrosshair,
			SprintCrosshairRemoveAll,
			SprintCrosshairColorAll,
			SprintCrosshairSpreadAll,
		};

		/// <summary>Short code, used in the row id.</summary>
		public readonly string Id;
		public readonly string PluginGuid;
		public readonly string Section;
		public readonly string Key;
		public readonly string Label;
		public readonly string Description;
		public readonly string ConfigName;
		/// <summary>
		/// DefaultOn starts as this value but is a mutable field, while ShippedDefaultOn stays as
		/// constructed.
		/// </summary>
		public readonly bool ShippedDefaultOn; // the default as shipped
		public readonly string RequiresName; // human readable, for the missing-dependency explanation
		public bool DefaultOn;

		public Integration(string id, string pluginGuid, string section, string key, string label, string description,
			string configName, bool shippedDefaultOn, string requiresName = null)
		{
			// Without a readable name, the GUID itself is shown.
			RequiresName = requiresName ?? pluginGuid;
			Id = id;
			PluginGuid = pluginGuid;
			Section = section;
			Key = key;
			Label = label;
			Description = description;
			ConfigName = configName;
			ShippedDefaultOn = shippedDefaultOn;
			DefaultOn = shippedDefaultOn;
		}

		/// <summary>The target plugin's exact ConfigEntry, [Section] "Key". Set by <see cref="Resolve" />.</summary>
		public ConfigEntryBase Entry { get; private set; }

		/// <summary>Row id: "keepsake." plus the short code, lower-cased.</summary>
		public string RowId { get { return "keepsake." + Id.ToLowerInvariant(); } }

		/// <summary>Finds the target plugin's setting. False (and a warning) if it isn't there or isn't a bool.</summary>
		public bool Resolve(ConfigFile file, Action<string> warn)
		{
			Entry = null;
			if (file == null)
			{
				return false;
			}
			ConfigDefinition definition = new ConfigDefinition(Section, Key);
			if (!file.ContainsKey(definition))
			{
				if (warn != null)
				{
					warn(Id + ": " + PluginGuid + " has no [" + Section + "] " + Key + " setting (an older version of the mod?); row skipped.");
				}
				return false;
			}
			ConfigEntryBase resolved = file[definition];
			if (resolved.SettingType != typeof(bool))
			{
				if (warn != null)
				{
					warn(Id + ": [" + Section + "] " + Key + " is " + resolved.SettingType.Name + ", not a bool; row skipped.");
				}
				return false;
			}
			Entry = resolved;
			return true;
		}

		/// <summary>Live read-back of the target plugin's own Boolean entry.</summary>
		public bool IsOn
		{
			get
			{
				// An unresolved integration always reads as Off.
				if (Entry == null)
				{
					return false;
				}
				object boxed = Entry.BoxedValue;
				return boxed is bool && (bool)boxed;
			}
		}

		/// <summary>Writes the target plugin's entry if it differs.</summary>
		public void Set(bool on)
		{
			if (Entry == null || IsOn == on)
			{
				return;
			}
			// Assigning BoxedValue raises the plugin's SettingChanged. The engine, if attached and
			// tracking this key, keeps it as the player's choice.
			Entry.BoxedValue = on;
		}
	}

	/// <summary>
	///   Keepsake's rows on the game's Settings page: cloned CarouselControllers bound by setting name.
	/// </summary>
	internal static class SettingsRows
	{
		private const string RowPrefix = "keepsake.";
		/// <summary>
		/// Our rows are recognized by this source together with the "keepsake." prefix. Game rows
		/// fail one of the two checks in For.
		/// </summary>
		private const BaseSettingsControl.SettingSource RowSource = (BaseSettingsControl.SettingSource)2;
		private static readonly Dictionary<string, Integration> byRowId = new Dictionary<string, Integration>(StringComparer.Ordinal);
		private static readonly List<Integration> inOrder = new List<Integration>();

		/// <summary>Rows registered.</summary>
		public static int Count { get { return byRowId.Count; } }

		/// <summary>Registered rows in registration order.</summary>
		public static IList<Integration> InOrder { get { return inOrder; } }

		public static void Register(Integration integration)
		{
			// Registering the same row id again replaces the integration but keeps its original
			// position in the order.
			if (!byRowId.ContainsKey(integration.RowId))
			{
				inOrder.Add(integration);
			}
			byRowId[integration.RowId] = integration;
		}

		/// <summary>The integration behind one of our rows, or null (also when its setting wasn't resolved).</summary>
		public static Integration For(BaseSettingsControl control)
		{
			if (control == null || control.settingSource != RowSource)
			{
				return null;
			}
			string name = control.settingName;
			if (name == null || !name.StartsWith(RowPrefix, StringComparison.Ordinal))
			{
				return null;
			}
			Integration integration;
			return byRowId.TryGetValue(name, out integration) && integration.Entry != null ? integration : null;
		}

		/// <summary>convarValue matching On or Off: the control's own two choices when present, else "0"/"1".</summary>
		public static string ChoiceValue(BaseSettingsControl control, bool on)
		{
			CarouselController carousel = control as CarouselController;
			CarouselController.Choice[] choices = carousel != null ? carousel.choices : null;
			if (choices != null && choices.Length >= 2)
			{
				// Choice 0 is taken as Off and choice 1 as On. With fewer than two choices,
				// "0"/"1" are used.
				return choices[on ? 1 : 0].convarValue;
			}
			return on ? "1" : "0";
		}

		/// <summary>Turns a clone of a game CarouselController row into one of our rows: our id, our label.
		/// Leaves everything else in the clone as is.</summary>
		public static void MakeRow(GameObject clone, Integration integration)
		{
			clone.name = "Keepsake_" + integration.Id;
			CarouselController controller = clone.GetComponent<CarouselController>();
			controller.settingSource = RowSource;
			controller.settingName = integration.RowId;
			controller.nameToken = integration.Label;
			if (controller.nameLabel != null)
			{
				controller.nameLabel.token = integration.Label;
			}
			controller.useConfirmationDialog = false;
			// Paint the current On/Off every frame, not just when onValueChanged fires: the value changes outside Keepsake.
			controller.updateControlsInUpdate = true;
			controller.controlsSubsection = false;
			controller.subsectionHelper = null;
			// Clearing this drops the handlers copied from the cloned game row, so changing our
			// row doesn't also run the original setting's actions.
			controller.onValueChanged = null;
			// The clone's hover tooltip still carries the original text; show our description instead.
			foreach (HGButton button in clone.GetComponentsInChildren<HGButton>(true))
			{
				// Only buttons that already had a hover text get our description. Buttons without
				// one stay silent.
				if (!string.IsNullOrEmpty(button.hoverToken))
				{
					button.hoverToken = integration.Description;
				}
			}
		}
	}
}
