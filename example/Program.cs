// The example host: plays the mod loader and the game around the stand-ins in stubs/, so that
// Keepsake runs as players run it. Commands come one a line; a frame runs after each.
using System;
using System.IO;
using System.Linq;
using AutoSprint;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BriviTo.Keepsake;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using SprintCrosshair;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

/// <summary>
/// Start must run once before Run. panel holds the last settings panel opened, and tab, choose and
/// reset search it, so before any settings command they throw and print can't.
/// </summary>
public static class Host
{
    const string Help = @"commands:
  set <GUID> <Section> :: <Key> = <value>   change a mod's setting, as its own menu would
  reload <GUID>                             reload a mod's config from its file
  show <GUID>                               print a mod's settings
  scene <name>                              change scenes
  settings [title]                          open a settings panel and print its tabs
  tab <name>                                click a tab and print its page
  choose <row label> <On|Off>               choose on a row of the page shown
  reset <row label>                         reset a row of the page shown
  options                                   print the Risk of Options pages
  press <mod name> <button text>            press a Risk of Options button
  dialog <button text>                      press a button of the open dialog
  quit                                      quit the game";

    /// <summary>
    /// Each type must carry BepInPlugin, or reading its GUID throws.
    /// </summary>
    static readonly Type[] Plugins = { typeof(AutoSprintPlugin), typeof(SprintCrosshairPlugin), typeof(RiskOfOptionsPlugin), typeof(KeepsakePlugin) };
    static GameObject game, panel;

    public static void Main(string[] args)
    {
        if (args.Length == 0) { Console.WriteLine("usage: <game folder> [GUIDs of mods to leave out]\n" + Help); return; }
        Start(args[0], args.Skip(1).ToArray());
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            if (!Run(line)) return;
        }
        // Input ended without a quit command, so quit anyway.
        Run("quit");
    }

    /// <summary>Starts the game with the mod loader: the mods, then the first frame, the game's load and a first scene.</summary>
    public static void Start(string gameFolder, params string[] leaveOut)
    {
        // Paths.ConfigPath must be set before Chainloader runs, since each plugin's constructor
        // builds its .cfg path from it.
        Application.dataPath = Path.Combine(gameFolder, "Risk of Rain 2_Data");
        Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
        Directory.CreateDirectory(Application.dataPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        if (game != null) UnityEngine.Object.DestroyImmediate(game);
        game = new GameObject("RoR2Application");
        // Its Awake fills the Addressables catalog with the two settings panel prefabs when the
        // catalog is empty.
        game.AddComponent<RoR2Application>();
        // A left-out GUID isn't loaded, and mods that name it as a dependency still load without
        // it.
        Chainloader.Start(Plugins.Where(t => !leaveOut.Contains(MetadataHelper.GetMetadata(t).GUID)));
        PlayerLoop.RunFrame();
        RoR2Application.onLoad?.Invoke();
        SceneManager.LoadScene("title");
    }

    /// <summary>Runs one command, then a frame. False once the game has quit.</summary>
    public static bool Run(string line)
    {
        var words = line.Trim().Split(' ', 2);
        string arg = words.Length > 1 ? words[1].Trim() : "";
        try
        {
            switch (words[0])
            {
                case "set":
                    var parts = arg.Split(' ', 2);
                    // For "set com.score.AutoSprint General :: Enable Mod = false", the section is
                    // "General" (before ::), the key is "Enable Mod" (up to the first =) and the
                    // value is "false". A missing :: or = makes Substring throw.
                    int sep = parts[1].IndexOf("::"), eq = parts[1].IndexOf('=');
                    var definition = new ConfigDefinition(parts[1].Substring(0, sep).Trim(), parts[1].Substring(sep + 2, eq - sep - 2).Trim());
                    // This goes through the entry's Value setter. An equal value does nothing, a
                    // new one saves the file and raises SettingChanged, and an unreadable one is
                    // only logged; a key no mod bound throws.
                    Config(parts[0])[definition].SetSerializedValue(parts[1].Substring(eq + 1).Trim());
                    break;
                // Sets each bound entry found in the file, without writing the file back.
                case "reload": Config(arg).Reload(); break;
                case "show":
                    var config = Config(arg);
                    foreach (var key in config.Keys) Console.WriteLine("  [" + key.Section + "] " + key.Key + " = " + config[key].GetSerializedValue());
                    break;
                case "scene": SceneManager.LoadScene(arg); break;
                case "settings":
                    // "title" opens the title-screen panel; any other argument, empty included,
                    // opens the in-run one.
                    var prefab = Addressables.LoadAssetAsync<GameObject>(arg == "title" ? "RoR2/Base/UI/SettingsPanelTitle.prefab" : "RoR2/Base/UI/SettingsPanel.prefab").WaitForCompletion();
                    panel = UnityEngine.Object.Instantiate(prefab, null);
                    // Tab names are the token under each header button, such as GAMEPLAY and AUDIO
                    // in the panels RoR2Application builds.
                    Console.WriteLine("  tabs: " + string.Join(", ", Tabs.headers.Select(h => Label(h.headerButton))));
                    break;
                case "tab":
                    // Case is ignored, so "tab audio" clicks AUDIO; a name with no match throws.
                    Tabs.headers.First(h => string.Equals(Label(h.headerButton), arg, StringComparison.OrdinalIgnoreCase)).headerButton.onClick.Invoke();
                    Console.WriteLine("  page " + Tabs.headers.First(h => h.headerRoot.activeInHierarchy).headerName + ":");
                    // Only active rows are found, so only the rows of the page shown.
                    foreach (var row in panel.GetComponentsInChildren<CarouselController>(false)) Print(row);
                    break;
                case "choose":
                    // The last word is the choice and the rest is the row label, so "choose Damage
                    // Numbers Off" picks index 0 on the row "Damage Numbers". Any word but On
                    // picks 0, and an argument with no space throws.
                    var choice = arg.Substring(arg.LastIndexOf(' ') + 1);
                    var chosen = Row(arg.Substring(0, arg.LastIndexOf(' ')));
                    chosen.Choose(string.Equals(choice, "On", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                    Print(chosen);
                    break;
                case "reset":
                    var reset = Row(arg);
                    reset.ResetToDefault();
                    Print(reset);
                    break;
                case "options":
                    foreach (var page in ModSettingsManager.Pages.Values)
                    {
                        Console.WriteLine("  " + page.Name + ": " + page.Description);
                        foreach (var option in page.Options.OfType<GenericButtonOption>())
                            Console.WriteLine("    [" + option.Category + "] " + option.Name + ": " + option.Description + " [" + option.ButtonText + "]");
                    }
                    break;
                case "press":
                    // The page is the one whose name plus a space starts arg, and the rest of arg
                    // must equal a button's text exactly.
                    var mod = ModSettingsManager.Pages.Values.First(p => arg.StartsWith(p.Name + " "));
                    mod.Options.OfType<GenericButtonOption>().First(o => o.ButtonText == arg.Substring(mod.Name.Length + 1)).Press();
                    // Prints every dialog still open, not only one this press opened.
                    foreach (var box in SimpleDialogBox.instancesList)
                        Console.WriteLine("  dialog: " + box.headerToken.token + "\n    " + box.descriptionToken.token + "\n    [" + string.Join("] [", box.buttons.Select(b => b.token)) + "]");
                    break;
                // Acts on the dialog opened last. With none open this throws, and a text no button
                // has does nothing.
                case "dialog": SimpleDialogBox.instancesList.Last().Press(arg); break;
                case "quit": Application.Quit(); return false;
                default: Console.WriteLine(Help); break;
            }
        }
        catch (Exception e) { Console.WriteLine("  can't: " + e.Message); }
        // A frame follows every command, failed ones too, so anything a command queues for the
        // next frame happens before the next line is read.
        PlayerLoop.RunFrame();
        return true;
    }

    /// <summary>
    /// An unknown or left-out GUID throws KeyNotFoundException.
    /// </summary>
    public static ConfigFile Config(string guid) => Chainloader.PluginInfos[guid].Instance.Config;
    static HGHeaderNavigationController Tabs => panel.GetComponent<HGHeaderNavigationController>();
    static string Label(Component control) => control.GetComponentInChildren<LanguageTextMeshController>(true).token;
    /// <summary>
    /// Exact, case-sensitive match on the label among active rows; no match throws.
    /// </summary>
    static CarouselController Row(string label) => panel.GetComponentsInChildren<CarouselController>(false).First(r => r.nameLabel.token == label);

    static void Print(CarouselController row)
    {
        string value = row.GetCurrentValue();
        // Two-choice rows show On when the value equals the second choice's. So "1" on a row with
        // choices "0" and "1" shows On, and an empty value shows Off.
        if (row.choices.Length == 2) value = value == row.choices[1].convarValue ? "On" : "Off";
        // The hover text of the row's first HGButton, printed empty if the row has none.
        Console.WriteLine("    " + row.nameLabel.token + ": " + value + "  (" + row.GetComponentInChildren<HGButton>(true)?.hoverToken + ")");
    }
}
