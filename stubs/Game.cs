// Stand-in for the game (Risk of Rain 2): RoR2Application's events, the settings controls,
// the tab bar, the two settings panel prefabs and the dialog box. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static Action onLoad;
        /// <summary>What is queued runs once, on the next frame.</summary>
        public static Action onNextUpdate;

        void Awake()
        {
            if (Addressables.Catalog.Count == 0) RoR2.UI.SettingsPanels.Build();
        }

        void Update()
        {
            var queued = onNextUpdate;
            onNextUpdate = null;
            queued?.Invoke();
        }
    }
}

namespace RoR2.UI
{
    public class MPButton : Button { }

    public class HGButton : MPButton
    {
        public string hoverToken;
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
    }

    public class ViewableTag : MonoBehaviour { }

    public class SettingsPanelController : MonoBehaviour
    {
        public GameObject[] ensureElementsEnabled;
    }

    public class HGHeaderNavigationController : MonoBehaviour
    {
        [Serializable]
        public struct NavigationHeader
        {
            public MPButton headerButton;
            public string headerName;
            public TextMeshProUGUI tmpHeaderText;
            public GameObject headerRoot;
        }

        public List<NavigationHeader> headers = new List<NavigationHeader>();
        public GameObject headerHighlightObject;

        public void ChooseHeaderByButton(MPButton button) => Choose(headers.FindIndex(h => h.headerButton == button));
        public void ChooseHeader(string headerName) => Choose(headers.FindIndex(h => h.headerName == headerName));

        void Choose(int index)
        {
            // Only the chosen page is shown, while the game's controller also moves
            // headerHighlightObject to the chosen header.
            for (int i = 0; i < headers.Count; i++)
                if (headers[i].headerRoot != null) headers[i].headerRoot.SetActive(i == index);
        }
    }

    public class BaseSettingsControl : MonoBehaviour
    {
        public enum SettingSource { ConVar, UserProfilePref }

        // The game's stored settings and their defaults, by name.
        internal static readonly Dictionary<string, string> Stored = new Dictionary<string, string>();
        internal static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>();

        public SettingSource settingSource;
        public string settingName;
        public string nameToken;
        public LanguageTextMeshController nameLabel;

        bool KnownSource => settingSource == SettingSource.ConVar || settingSource == SettingSource.UserProfilePref;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetCurrentValue()
        {
            // Values live in the Stored and Defaults dictionaries here, whereas the game reads
            // them from its console variables or the user profile.
            if (!KnownSource) return "";
            return Stored.TryGetValue(settingName, out var value) ? value : Defaults.GetValueOrDefault(settingName, "");
        }

        public void SubmitSetting(string newValue) => SubmitSettingInternal(newValue);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SubmitSettingInternal(string newValue)
        {
            if (KnownSource) Stored[settingName] = newValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetToDefault() => SubmitSetting(Defaults.GetValueOrDefault(settingName, ""));
    }

    public class CarouselController : BaseSettingsControl
    {
        [Serializable]
        public struct Choice
        {
            public string convarValue;
        }

        public Choice[] choices;
        public bool useConfirmationDialog;
        public bool updateControlsInUpdate;
        public bool controlsSubsection;
        public GameObject subsectionHelper;
        public UnityEvent onValueChanged;

        public void Choose(int index)
        {
            SubmitSetting(choices[index].convarValue);
            onValueChanged?.Invoke();
        }
    }

    public class SimpleDialogBox
    {
        public struct TokenParamsPair
        {
            public string token;
            public object[] formatParams;

            public TokenParamsPair(string token, params object[] formatParams)
            {
                this.token = token;
                this.formatParams = formatParams;
            }
        }

        /// <summary>The dialogs that are open.</summary>
        public static readonly List<SimpleDialogBox> instancesList = new List<SimpleDialogBox>();

        public TokenParamsPair headerToken;
        public TokenParamsPair descriptionToken;
        public readonly List<(string token, UnityAction action, bool close)> buttons = new List<(string, UnityAction, bool)>();

        public static SimpleDialogBox Create(UnityEngine.Object owner)
        {
            // Makes a plain object with no UI and ignores owner, while the game's SimpleDialogBox
            // is a MonoBehaviour made from a prefab.
            var box = new SimpleDialogBox();
            instancesList.Add(box);
            return box;
        }

        public void AddActionButton(UnityAction action, string token, bool closeAfterAction) => buttons.Add((token, action, closeAfterAction));
        public void AddCancelButton(string token) => buttons.Add((token, null, true));

        /// <summary>The player presses a button: its action runs and the dialog closes if the button says so.</summary>
        public void Press(string token)
        {
            var button = buttons.Find(b => b.token == token);
            if (button.close) instancesList.Remove(this);
            button.action?.Invoke();
        }
    }

    /// <summary>The two settings panel prefabs, built plain as prefab assets.</summary>
    internal static class SettingsPanels
    {
        internal static void Build()
        {
            Addressables.Catalog["RoR2/Base/UI/SettingsPanel.prefab"] = Panel("SettingsPanel");
            Addressables.Catalog["RoR2/Base/UI/SettingsPanelTitle.prefab"] = Panel("SettingsPanelTitle");
        }

        static GameObject Panel(string name)
        {
            var root = new GameObject(name, typeof(RectTransform)) { asset = true };
            var nav = root.AddComponent<HGHeaderNavigationController>();
            var bar = Child(root, "Header");
            var area = Child(root, "SubPanelArea");
            Tab(nav, bar, area, "Gameplay", ("toggleArtificerHover", "Artificer Hover", "1"), ("enableDamageNumbers", "Damage Numbers", "1"));
            Tab(nav, bar, area, "Audio", ("enableMusic", "Music", "1"));
            nav.headerHighlightObject = Child(nav.headers[0].headerButton.gameObject, "Highlight");
            nav.headers[nav.headers.Count - 1].headerButton.gameObject.AddComponent<ViewableTag>();
            return root;
        }

        static void Tab(HGHeaderNavigationController nav, GameObject bar, GameObject area, string name, params (string setting, string label, string defaultValue)[] rows)
        {
            var button = Child(bar, "GenericHeaderButton (" + name + ")").AddComponent<HGButton>();
            var text = Child(button.gameObject, "Text");
            text.AddComponent<LanguageTextMeshController>().token = name.ToUpperInvariant();
            button.onClick.persistentCalls.Add(new PersistentCall { target = nav, methodName = nameof(HGHeaderNavigationController.ChooseHeader), argument = name });
            var page = Child(area, "SettingsSubPanel, " + name);
            page.AddComponent<SettingsPanelController>().ensureElementsEnabled = new[] { page };
            page.SetActive(nav.headers.Count == 0);
            var list = Child(page, "Content");
            foreach (var row in rows)
            {
                var entry = Child(list, "SettingsEntryButton, Bool (" + row.label + ")");
                var carousel = entry.AddComponent<CarouselController>();
                carousel.settingName = row.setting;
                carousel.nameToken = row.label;
                carousel.choices = new[] { new CarouselController.Choice { convarValue = "0" }, new CarouselController.Choice { convarValue = "1" } };
                carousel.nameLabel = Child(entry, "Text").AddComponent<LanguageTextMeshController>();
                carousel.nameLabel.token = row.label;
                Child(entry, "Button").AddComponent<HGButton>().hoverToken = "Turns " + row.label + " on or off.";
                BaseSettingsControl.Defaults[row.setting] = row.defaultValue;
            }
            nav.headers.Add(new HGHeaderNavigationController.NavigationHeader { headerButton = button, headerName = name, tmpHeaderText = text.AddComponent<TextMeshProUGUI>(), headerRoot = page });
        }

        static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent.transform, false);
            return child;
        }
    }
}
