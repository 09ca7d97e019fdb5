using System;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace BriviTo.Keepsake
{
    /// <summary>
    /// Our settings page for supported mods, built in the game's own UI.
    /// On each settings panel we clone the tab bar's last tab button and the
    /// settings page that holds the game's "toggleArtificerHover" carousel,
    /// then fill the page copy with one carousel per supported mod, cloned
    /// from that setting. If anything about that fails, the tab just doesn't
    /// appear.
    /// </summary>
    internal sealed class KeepsakeTab : MonoBehaviour
    {
        internal const string HeaderName = "Keepsake";
        internal const string HeaderText = "KEEPSAKE";
        const string TemplateSetting = "toggleArtificerHover";

        // The settings panel prefabs that get a Keepsake tab. Prefabs that
        // don't load are skipped: no tab there.
        static readonly string[] PanelPrefabs =
        {
            "RoR2/Base/UI/SettingsPanel.prefab",
            "RoR2/Base/UI/SettingsPanelTitle.prefab",
        };

        static bool installed;
        static bool loggedBuild;

        /// <summary>
        /// Called from Start once rows are registered: adds a KeepsakeTab to
        /// each settings panel prefab, so every panel made from them builds
        /// the tab in its own Awake.
        /// </summary>
        internal static void Install()
        {
            // Install runs at most once per process; a second call would otherwise re-walk the
            // prefabs, and the component check below already keeps a prefab from getting two
            // KeepsakeTab components.
            if (installed) return;
            installed = true;
            foreach (string path in PanelPrefabs)
            {
                try
                {
                    // WaitForCompletion blocks until the prefab is loaded, so the component is on
                    // the prefab before any panel is instantiated from it.
                    var panel = Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion();
                    if (panel == null) { KeepsakePlugin.Caution("Couldn't load " + path + "; no Keepsake tab there."); continue; }
                    // Components added to the prefab asset are copied into every instance, so each
                    // settings panel runs its own Awake and Build.
                    if (panel.GetComponent<KeepsakeTab>() == null) panel.AddComponent<KeepsakeTab>();
                }
                catch (Exception e) { KeepsakePlugin.Caution("Couldn't hook " + path + " for the Keepsake tab: " + e.Message); }
            }
        }

        void Awake()
        {
            // A failure while building only loses the tab on this panel; the panel itself still
            // opens.
            try { Build(); }
            catch (Exception e) { KeepsakePlugin.Caution("Couldn't build the Keepsake settings tab: " + e); }
        }

        void Build()
        {
            // With no registered rows there is nothing to show, so no empty tab is added.
            if (SettingsRows.Count == 0) return;
            var nav = GetComponent<HGHeaderNavigationController>();
            // The tab bar may sit on a child rather than on the panel root; inactive children are
            // searched too.
            if (nav == null) nav = GetComponentInChildren<HGHeaderNavigationController>(true);
            if (nav == null || nav.headers == null || nav.headers.Count == 0)
            {
                KeepsakePlugin.Caution("Settings panel has no tab bar; no Keepsake tab.");
                return;
            }

            var template = FindTemplate(gameObject);
            if (template == null)
            {
                KeepsakePlugin.Caution("Couldn't find the game's " + TemplateSetting + " setting to copy; no Keepsake tab.");
                return;
            }
            // The page we clone is whichever existing tab's root contains the template carousel,
            // so the copy has the same layout and row container.
            int tab = -1;
            for (int i = 0; i < nav.headers.Count; i++)
            {
                var root = nav.headers[i].headerRoot;
                if (root != null && template.transform.IsChildOf(root.transform)) { tab = i; break; }
            }
            if (tab < 0)
            {
                KeepsakePlugin.Caution("Couldn't tell which settings tab the template is on; no Keepsake tab.");
                return;
            }

            GameObject page = BuildPage(nav.headers[tab].headerRoot);
            if (page == null) return;
            var button = BuildHeaderButton(nav);
            // The page was already parented next to the source page, so it is destroyed here
            // rather than left as an orphan page without a tab.
            if (button == null) { DestroyImmediate(page); return; }

            // Header entries are copied by value, so the clone keeps the template tab's other
            // fields while the button, name, text and root are replaced.
            var ours = nav.headers[tab];               // copy the template's header
            ours.headerButton = button;
            ours.headerName = HeaderName;
            // tmpHeaderText may be null if the cloned button has no TextMeshPro label.
            ours.tmpHeaderText = button.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            ours.headerRoot = page;
            nav.headers.Add(ours);
            // Clicking our tab selects our header.
            button.onClick.AddListener(() => nav.ChooseHeaderByButton(button));
            // Build runs once per panel instance; the static flag logs the message only on the
            // first build in the process.
            if (!loggedBuild)
            {
                loggedBuild = true;
                KeepsakePlugin.Say("Added the Keepsake settings tab (" + SettingsRows.Count + " row(s)).");
            }
        }

        /// <summary>
        /// The game's "toggleArtificerHover" carousel, copied into each of our rows.
        /// </summary>
        static BaseSettingsControl FindTemplate(GameObject root)
        {
            foreach (var carousel in root.GetComponentsInChildren<CarouselController>(true))
                if (carousel.settingName == TemplateSetting) return carousel;
            return null;
        }

        GameObject BuildPage(GameObject source)
        {
            var parent = source.transform.parent;
            // Built under an inactive holder, so nothing in the copy is active
            // while it's half built.
            var holder = new GameObject("Keepsake (building)", typeof(RectTransform));
            holder.SetActive(false);
            // worldPositionStays is false so the holder takes the parent's layout space instead of
            // keeping its world position.
            holder.transform.SetParent(parent, false);
            try
            {
                // Instantiating under the inactive holder means Awake and OnEnable on the copy's
                // components do not run until the page is moved out.
                var page = Instantiate(source, holder.transform);
                page.name = "SettingsSubPanel, Keepsake";
                page.SetActive(false);
                foreach (var sp in page.GetComponentsInChildren<SettingsPanelController>(true))
                    sp.ensureElementsEnabled = new GameObject[0];
                var template = FindTemplate(page);
                // Rows are later cloned into this same container, so they line up like the game's
                // own rows.
                var list = template.transform.parent;   // the container of setting rows
                // Throw away the source page's other rows and settings controls.
                for (int t = list.childCount - 1; t >= 0; t--)
                {
                    var child = list.GetChild(t);
                    if (child != template.transform) DestroyImmediate(child.gameObject);
                }
                // Settings controls outside the row container would still read and write the
                // game's real settings from our page, so they are removed as well.
                foreach (var other in page.GetComponentsInChildren<BaseSettingsControl>(true))
                    if (other != template) DestroyImmediate(other.gameObject);
                foreach (var s in SettingsRows.InOrder)
                {
                    // A setting without a resolved config entry has nothing to read or write, so
                    // it gets no row.
                    if (s.Entry == null) continue;
                    try
                    {
                        // Each row is cloned from the template before the template is destroyed;
                        // one failing row is logged and the others are still added.
                        var row = Instantiate(template.gameObject, list);
                        SettingsRows.MakeRow(row, s);
                    }
                    catch (Exception e) { KeepsakePlugin.Caution("Couldn't add the " + s.Label + " row: " + e); }
                }
                // The template has served as the pattern for every row; leaving it would show the
                // game's own setting on our page.
                DestroyImmediate(template.gameObject);  // destroy the carousel object itself
                page.transform.SetParent(parent, false);
                // Our page is placed right after the source page among its siblings.
                page.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
                return page;
            }
            finally { DestroyImmediate(holder); }  // page moved out first (or it falls with us)
        }

        /// <summary>
        /// A copy of the tab bar's last tab button, with any ViewableTag
        /// removed and its label set to "KEEPSAKE", placed after the last tab.
        /// </summary>
        static MPButton BuildHeaderButton(HGHeaderNavigationController nav)
        {
            // The last tab that isn't the highlight, and the highest sibling
            // index among the tabs sharing its parent.
            MPButton templateTab = null;
            int lastTabSiblingIndex = -1;
            Transform tabParent = null;
            // The scan goes from last to first, so the first non-highlight button found is the
            // last tab.
            for (int i = nav.headers.Count - 1; i >= 0; i--)
            {
                var candidate = nav.headers[i].headerButton;
                if (candidate == null) continue;
                if (tabParent == null) tabParent = candidate.transform.parent;
                // Only buttons under the first parent found count toward the sibling index, so the
                // new button lands after the last tab in that bar.
                if (candidate.transform.parent == tabParent)
                    lastTabSiblingIndex = Math.Max(lastTabSiblingIndex, candidate.transform.GetSiblingIndex());
                // A button that contains the header highlight object is not used as the template,
                // so the highlight is not copied along with it.
                bool isHighlight = nav.headerHighlightObject != null && nav.headerHighlightObject.transform.IsChildOf(candidate.transform);
                if (templateTab == null && !isHighlight) templateTab = candidate;
            }
            if (templateTab == null || tabParent == null)
            {
                KeepsakePlugin.Caution("Couldn't copy a settings tab button; no Keepsake tab.");
                return null;
            }

            var tab = Instantiate(templateTab.gameObject, tabParent);
            tab.name = "GenericHeaderButton (Keepsake)";
            tab.transform.SetSiblingIndex(lastTabSiblingIndex + 1);
            // The scale is forced to one after cloning, so the copy shows at normal size whatever
            // scale the source button had.
            tab.transform.localScale = Vector3.one;
            foreach (var t in tab.GetComponentsInChildren<ViewableTag>(true))
                DestroyImmediate(t);
            var text = tab.GetComponentInChildren<LanguageTextMeshController>(true);
            // The token goes through the game's localization; when no entry matches, the text is
            // "KEEPSAKE".
            if (text != null) text.token = HeaderText;

            var button = tab.GetComponent<MPButton>();
            if (button == null) button = tab.GetComponentInChildren<MPButton>(true);
            // A cloned button keeps its persistent calls even after
            // RemoveAllListeners; turn them off too, or clicking our tab also
            // fires the copied tab's action.
            for (int j = 0; j < button.onClick.GetPersistentEventCount(); j++)
                button.onClick.SetPersistentListenerState(j, UnityEngine.Events.UnityEventCallState.Off);
            button.onClick.RemoveAllListeners();
            return button;
        }
    }

    /// <summary>
    /// Our rows read their current value from the mod's setting they stand for.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(BaseSettingsControl), "GetCurrentValue")]
    static class SettingsReadPatch
    {
        static void Postfix(BaseSettingsControl __instance, ref string __result)
        {
            var s = SettingsRows.For(__instance);
            // A row's shown value comes from the mod setting's live state, not from the game's
            // settings store, so a value changed elsewhere still shows correctly.
            if (s != null) __result = SettingsRows.ChoiceValue(__instance, s.IsOn);
        }
    }

    /// <summary>
    /// A choice submitted on one of our rows is written to the mod's setting.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(BaseSettingsControl), "SubmitSettingInternal")]
    static class SettingsWritePatch
    {
        static void Postfix(BaseSettingsControl __instance, string newValue)
        {
            var s = SettingsRows.For(__instance);
            // This runs after the original submit, so only our rows are turned into writes to the
            // mod setting.
            if (s == null || newValue == null) return;
            // A row is on when the submitted value equals the row's "on" choice value; any other
            // value counts as off.
            s.Set(newValue == SettingsRows.ChoiceValue(__instance, true));
        }
    }

    /// <summary>
    /// A reset on one of our rows submits the row's own default.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(BaseSettingsControl), "ResetToDefault")]
    static class SettingsResetPatch
    {
        static bool Prefix(BaseSettingsControl __instance)
        {
            var s = SettingsRows.For(__instance);
            // Returning true lets the game's own reset run for every control that is not one of
            // our rows.
            if (s == null) return true;
            __instance.SubmitSetting(SettingsRows.ChoiceValue(__instance, s.DefaultOn));
            // Returning false skips the original reset, which would otherwise go to the game's own
            // store instead of the mod setting.
            return false;
        }
    }
}
