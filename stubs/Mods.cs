// Stand-ins for the mods Keepsake integrates with: AutoSprint and the sprint crosshair mod bind
// exactly the settings that Keepsake names, and Risk of Options keeps each mod's options page.
using System.Collections.Generic;
using BepInEx;
using RiskOfOptions.Options;
using UnityEngine.Events;

namespace AutoSprint
{
    [BepInPlugin("com.score.AutoSprint", "AutoSprint", "1.0.0")]
    public class AutoSprintPlugin : BaseUnityPlugin
    {
        void Awake() => Config.Bind("General", "Enable Mod", true, "Sprint whenever you can.");
    }
}

namespace SprintCrosshair
{
    [BepInPlugin("BriviTo.SquidosSprintCrosshair", "SprintCrosshair", "1.0.0")]
    public class SprintCrosshairPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            Config.Bind("General", "Enabled", false, "Keep the crosshair while sprinting.");
            Config.Bind("Global Crosshair Behaviors", "Color Crosshair For All Characters", false, "Tint every crosshair while sprinting.");
            Config.Bind("Global Crosshair Behaviors", "Increase Spread For All Characters", false, "Widen every crosshair while sprinting.");
            Config.Bind("Global Crosshair Behaviors", "Remove Sprint Crosshair For All Characters", false, "Hide the sprint arrow for every character.");
        }
    }
}

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "1.0.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin { }

    public sealed class ModPage
    {
        public string Name;
        public string Description;
        public readonly List<BaseOption> Options = new List<BaseOption>();
    }

    public static class ModSettingsManager
    {
        /// <summary>Each mod's options page, by mod GUID.</summary>
        public static readonly Dictionary<string, ModPage> Pages = new Dictionary<string, ModPage>();

        static ModPage Page(string modGuid, string modName)
        {
            if (!Pages.TryGetValue(modGuid, out var page)) Pages[modGuid] = page = new ModPage();
            page.Name = modName;
            return page;
        }

        public static void SetModDescription(string description, string modGuid, string modName) => Page(modGuid, modName).Description = description;
        /// <summary>
        /// Only stores the option for the host to list and press, while Risk of Options also builds
        /// a control for it in the mod's settings menu.
        /// </summary>
        public static void AddOption(BaseOption option, string modGuid, string modName) => Page(modGuid, modName).Options.Add(option);
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public string Name;
        public string Category;
        public string Description;
    }

    public class GenericButtonOption : BaseOption
    {
        public readonly string ButtonText;
        readonly UnityAction onButtonPressed;

        public GenericButtonOption(string name, string category, string description, string buttonText, UnityAction onButtonPressed)
        {
            Name = name;
            Category = category;
            Description = description;
            ButtonText = buttonText;
            this.onButtonPressed = onButtonPressed;
        }

        public void Press() => onButtonPressed();
    }
}
