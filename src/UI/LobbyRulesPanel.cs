/*
 * Adds a "match rules" screen to the pre-game lobby by cloning the game's own widgets. A throttled
 * Tick rebuilds everything through TryInject whenever the screen, its container or the open button
 * is gone, and refreshes the screen while it is shown. TryInject finds template objects in the
 * scene, removes earlier clones by name, builds the screen, adds a status line, a preset button
 * row, and one header per tab followed by toggle or slider rows, then adds the open button. Edits
 * flow from row events through Set into Mod.Local. Refresh writes the shown RuleSet back into
 * every control, with _refreshing set so those writes are not taken as edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BeetleballMatchRules.Core;

namespace BeetleballMatchRules.UI
{
    /// <summary>
    /// Injects a sub-screen into the pre-game lobby, cloned from the game's own UI:
    /// a "match rules" button below "ADVANCED SETTINGS" opens a screen with checkbox
    /// rows (cloned from Toggle_IsPrivate), slider rows (cloned from Slider_MaxPlayers)
    /// and section headers (cloned from AddBots' text). The host edits the rules for
    /// the whole room; a guest's screen shows the host's rules read-only.
    ///
    /// Clones are stripped of the game's own logic scripts. Templates are re-resolved
    /// whenever a clone disappears, so this survives lobby recreation.
    /// </summary>
    public static class LobbyRulesPanel
    {
        private const string ContainerName = "BBMR_MatchRules";
        private const float Spacing = 14f;
        private const string ScreenName = "BBMR_MatchRulesScreen";
        private const string ButtonName = "Button_MatchRules";

        private static GameObject _container, _screen, _button;
        private static MenuScreen _menu;
        /// <summary>
        /// One entry per rule row, rebuilt on each injection; Refresh walks it to push values into
        /// the widgets.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>();
        /// <summary>
        /// Every interactive widget the screen creates, so Refresh can enable or disable them all
        /// according to the session role.
        /// </summary>
        private static readonly List<Selectable> Controls = new List<Selectable>();
        private static TMP_Text _presetLabel, _statusLabel;
        /// <summary>
        /// Unscaled time before which Tick does nothing; it is pushed further out after failures or
        /// when templates are missing.
        /// </summary>
        private static float _nextTick;

        /// <summary>
        /// Widgets for one rule: Toggle is set for boolean fields, and Slider, Value and Steps for
        /// the others.
        /// </summary>
        private sealed class Row
        {
            public RuleField Field;
            public Slider Slider;
            public Toggle Toggle;
            public TMP_Text Value;
            public int Steps;
        }

        private const float RowWidth = 900f;
        /// <summary>
        /// True only while Refresh runs, so change events raised by its own writes never reach Set.
        /// </summary>
        private static bool _refreshing;
        /// <summary>
        /// A reference counts as alive only when it is non-null and the wrapped native object has
        /// not been collected.
        /// </summary>
        private static bool Alive(GameObject go) => go != null && !go.WasCollected;

        public static void Tick()
        {
            // Runs at most four times per second, using unscaled time so it still runs when the
            // time scale is zero.
            if (Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 0.25f;
            try
            {
                // If any one of the three built objects is gone, the whole UI is rebuilt, so a
                // partial lobby recreation still gets a complete set.
                if (!Alive(_container) || !Alive(_screen) || !Alive(_button)) TryInject();
                if (Alive(_screen) && _screen.activeInHierarchy) Refresh();
            }
            catch (Exception ex)
            {
                // UI is never critical: log once and retry slowly instead of every frame.
                Mod.Log.Warning("[lobby-ui] " + ex.Message);
                // After an exception the next attempt waits five seconds instead of the usual
                // quarter second.
                _nextTick = Time.unscaledTime + 5f;
            }
        }

        private static void TryInject()
        {
            var botsUi = FindInScene<CustomLobbyBotsUI>();           // clone source: row style
            var hostUi = FindInScene<CustomLobbyHostOptionsUI>();    // clone sources: widgets + button
            if (botsUi == null || hostUi == null) return;

            // The lobby screen is the bots UI's parent, and it becomes the source the rules screen
            // is cloned from.
            var lobbyScreen = botsUi.transform.parent != null ? botsUi.transform.parent.gameObject : null;
            var content = botsUi.GetComponentInChildren<ScrollRect>(true)?.content;
            var cfg = hostUi.transform;
            var toggleRow = cfg.Find("Toggle_IsPrivate")?.gameObject;
            var sliderRow = cfg.Find("Slider_MaxPlayers")?.gameObject;
            var advanced = cfg.Find("Button_Advanced")?.gameObject;     // button clone source

            // The header style comes from the AddBots label, with the RemoveBots label used if
            // that one is absent.
            var headerTemplate = content?.Find("AddBots/Text (TMP)")?.gameObject
                              ?? content?.Find("RemoveBots/Text (TMP)")?.gameObject;
            // A MenuScreen is required on the source screen because BuildScreen takes _menu from
            // the clone's copy of it.
            if (lobbyScreen == null || lobbyScreen.GetComponent<MenuScreen>() == null ||
                toggleRow == null || sliderRow == null || advanced == null || headerTemplate == null)
            {
                Mod.Log.Warning("[lobby-ui] UI templates not found; the in-lobby rules screen is disabled.");
                // This overrides the quarter-second delay Tick already set, so a lobby without the
                // templates is checked only every ten seconds.
                _nextTick = Time.unscaledTime + 10f;
                return;
            }

            // Sweep old clones by sibling name, not by reference.
            DestroyChildNamed(lobbyScreen.transform.parent, ScreenName);
            // Removing the old screen and button first keeps clones from piling up when the cached
            // references were lost but the objects still exist.
            DestroyChildNamed(cfg, ButtonName);
            // The lists are cleared before building so they only hold widgets of the new screen.
            Rows.Clear();
            Controls.Clear();

            // BuildScreen also sets _menu, which OpenScreen and CloseScreen use.
            _screen = BuildScreen(lobbyScreen, out var screenContent);
            _container = BuildContainer(screenContent);
            var root = _container.transform;

            // The status text starts empty and is filled by Refresh.
            _statusLabel = AddHeader(headerTemplate, root, "");
            _statusLabel.fontSize *= 0.7f;                  // hint text, not a section header
            _statusLabel.color = new Color(0.85f, 0.85f, 0.85f);

            var buttonsRow = HorizontalRow(root, 95f);
            // The preset button's label is kept so Refresh can show the current preset name on it.
            _presetLabel = AddButton(advanced, buttonsRow, "Preset: -", CyclePreset);
            AddButton(advanced, buttonsRow, "save as preset", SavePreset);
            AddButton(advanced, buttonsRow, "reset all", ResetAll);

            // Each visible tab gets a header followed by its visible fields; boolean fields become
            // toggle rows and the rest become slider rows.
            foreach (var tab in RuleField.VisibleTabs)
            {
                AddHeader(headerTemplate, root, TabInfo.Title(tab));
                foreach (var field in RuleField.Visible.Where(f => f.Attr.Tab == tab))
                    Rows.Add(field.IsBool ? AddToggleRow(toggleRow, root, field)
                                          : AddSliderRow(sliderRow, root, field));
            }
            // The container can only be sized once all rows exist, because its height is summed
            // from them.
            FitContainer(screenContent);

            _button = BuildOpenButton(advanced, cfg);
            Mod.Log.Msg($"[lobby-ui] 'match rules' button and screen added ({Rows.Count} rules).");
        }

        /// <summary>
        /// Destroys every direct child with the given name; a null parent is ignored.
        /// </summary>
        private static void DestroyChildNamed(Transform parent, string name)
        {
            if (parent == null) return;
            // Walks backwards because DestroyImmediate removes the child at once, which would
            // shift the indices still to be visited.
            for (int i = parent.childCount - 1; i >= 0; i--)
                if (parent.GetChild(i).name == name)
                    GameObject.DestroyImmediate(parent.GetChild(i).gameObject);
        }

        private static GameObject BuildScreen(GameObject advanced, out RectTransform content)
        {
            // Clone the game's own menu screen: an identical MenuScreen with the same
            // scroll rect and header. The clone starts inactive until we show it.
            var screen = GameObject.Instantiate(advanced, advanced.transform.parent, false);
            screen.name = ScreenName;
            screen.SetActive(false);
            // The clone is placed directly after the source among its siblings.
            screen.transform.SetSiblingIndex(advanced.transform.GetSiblingIndex() + 1);
            // The source screen holds the bots UI, so its copy is removed too; otherwise
            // FindInScene<CustomLobbyBotsUI> could later pick the clone as a template.
            StripGameLogic(screen, alsoBots: true);

            content = screen.GetComponentInChildren<ScrollRect>(true).content;
            // Walks backwards for the same reason as DestroyChildNamed.
            for (int i = content.childCount - 1; i >= 0; i--)        // drop the cloned rows
                GameObject.DestroyImmediate(content.GetChild(i).gameObject);

            // Retitles any text reading "ADVANCED SETTINGS", ignoring case and surrounding spaces.
            foreach (var t in screen.GetComponentsInChildren<TMP_Text>(true))
                if (t.text != null && t.text.Trim().Equals("ADVANCED SETTINGS",
                        StringComparison.OrdinalIgnoreCase))
                    t.text = "MATCH RULES";

            var exit = screen.transform.Find("ExitButton")?.GetComponent<Button>();
            if (exit != null)
            {
                // A new event replaces the cloned one, so the exit button only calls CloseScreen.
                exit.onClick = new Button.ButtonClickedEvent();
                exit.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(
                    CloseScreen));
            }

            _menu = screen.GetComponent<MenuScreen>();
            return screen;
        }

        private static GameObject BuildOpenButton(GameObject advancedButton, Transform cfg)
        {
            // "match rules" button right below "ADVANCED SETTINGS" in the host options.
            var button = Clone(advancedButton, cfg);
            button.name = ButtonName;
            var src = advancedButton.GetComponent<RectTransform>();
            // Places the clone one source height plus Spacing plus one unit below the source; for
            // an 80-high button it moves down 95.
            button.GetComponent<RectTransform>().anchoredPosition =
                src.anchoredPosition + new Vector2(0, -(src.rect.height + Spacing + 1));
            SetText(button.GetComponentInChildren<TMP_Text>(true), "match rules");
            var b = button.GetComponentInChildren<Button>(true);
            b.onClick = new Button.ButtonClickedEvent();             // fresh delegate, not the cloned one
            // The managed method is wrapped as a UnityAction so it can be registered on the IL2CPP
            // event.
            b.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(OpenScreen));
            return button;
        }

        private static void OpenScreen()
        {
            if (!Alive(_screen)) return;
            _screen.SetActive(true);
            // If MenuScreen.Show throws, the CanvasGroup is made visible and interactive by hand.
            try { _menu?.Show(true); }
            catch (Exception e)
            {
                // Fall back to showing it directly so the panel still opens.
                Mod.Log.Warning("[lobby-ui] Show failed, opening directly: " + e.Message);
                var cg = _screen.GetComponent<CanvasGroup>();
                if (cg != null)
                {
                    cg.alpha = 1f;
                    cg.interactable = true;
                    cg.blocksRaycasts = true;
                }
            }
            // Refreshes at once so the controls show current values without waiting for the next
            // Tick.
            Refresh();
        }

        private static void CloseScreen()
        {
            if (!Alive(_screen)) return;
            // Errors from Hide are ignored so the screen is still deactivated.
            try { _menu?.Hide(false); } catch { }
            _screen.SetActive(false);
        }

        /// <summary>
        /// Cloned sections must not carry the source's logic scripts (localization,
        /// text animation, slider value text, tooltips, navigation).
        /// </summary>
        private static void StripGameLogic(GameObject go, bool alsoBots = false)
        {
            // Searches inactive children too, and matches components by IL2CPP type name, so only
            // those five types (plus the bots UI when asked) are destroyed.
            foreach (var c in go.GetComponentsInChildren(Il2CppType.Of<Component>(), true))
            {
                if (c == null) continue;
                var tn = c.GetIl2CppType().Name;
                if (tn == "LocalizeStringEvent" || tn == "TextAnimator"
                    || tn == "SliderValueText" || tn == "Tooltip" || tn == "DirectedNavigation"
                    || (alsoBots && tn == "CustomLobbyBotsUI"))
                    GameObject.DestroyImmediate(c);
            }
        }

        private static GameObject BuildContainer(RectTransform content)
        {
            var go = new GameObject(ContainerName);
            var rt = go.AddComponent<RectTransform>();
            // The container is parented to the emptied scroll content of the cloned screen.
            rt.SetParent(content, false);
            rt.SetAsLastSibling();
            rt.anchorMin = new Vector2(0.5f, 1); rt.anchorMax = new Vector2(0.5f, 1);
            rt.pivot = new Vector2(0.5f, 1);
            // Width is RowWidth plus 100, which is 1000; the height here is a placeholder until
            // FitContainer runs.
            rt.sizeDelta = new Vector2(RowWidth + 100f, 100f);     // resized by FitContainer
            var vlg = go.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = Spacing;
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childControlWidth = false;
            vlg.childControlHeight = false;
            vlg.childForceExpandWidth = false;
            vlg.childForceExpandHeight = false;
            // The 30 plus 30 padding matches the base height of 60 that FitContainer starts from.
            vlg.padding.top = 30;
            vlg.padding.bottom = 30;
            // An empty LayoutElement is added here so FitContainer can set its sizes.
            go.AddComponent<LayoutElement>();
            return go;
        }

        /// <summary>
        /// Sizes the layout container from its children and syncs its LayoutElement.
        /// If the scroll content has no layout group, the container is placed below
        /// the lowest existing child and the content is grown to fit it.
        /// </summary>
        private static void FitContainer(RectTransform content)
        {
            const float ExtraDownshift = 20f;
            // Height is 60 plus each child's height and Spacing; three 56-high headers give 60 + 3
            // × 70 = 270.
            var rt = _container.GetComponent<RectTransform>();
            float height = 60f;
            for (int i = 0; i < rt.childCount; i++)
                height += rt.GetChild(i).GetComponent<RectTransform>().rect.height + Spacing;
            rt.sizeDelta = new Vector2(RowWidth + 100f, height);

            // The same height is written to the LayoutElement, so a parent layout group sizes the
            // container the same way.
            var le = _container.GetComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            le.preferredWidth = RowWidth + 100f;

            // Content with no layout group gets no size-fitting: grow it, and place the
            // container below the existing children.
            if (content.GetComponent<LayoutGroup>() != null) return;
            // Searches the active siblings for the lowest bottom edge, meaning anchored y minus
            // height times pivot y, starting from zero.
            float topMost = 0f;
            for (int i = 0; i < content.childCount; i++)
            {
                var srt = content.GetChild(i).GetComponent<RectTransform>();
                if (srt == null || srt == rt || !srt.gameObject.activeSelf) continue;
                // For a child at y −100 with height 56 and pivot 0.5 this is −128.
                float top = srt.anchoredPosition.y - srt.rect.height * srt.pivot.y;
                topMost = Mathf.Min(topMost, top);
            }
            // With the lowest edge at −128 the container goes at −148, and the content is made at
            // least 148 plus the container height tall.
            rt.anchoredPosition = new Vector2(0, topMost - ExtraDownshift);
            content.sizeDelta = new Vector2(content.sizeDelta.x,
                Mathf.Max(content.sizeDelta.y, -topMost + ExtraDownshift + height));
        }

        private static GameObject Clone(GameObject template, Transform parent)
        {
            var go = GameObject.Instantiate(template, parent, false);
            // Clones are activated even when the template was inactive.
            go.SetActive(true);
            StripGameLogic(go);
            return go;
        }

        private static void SetText(TMP_Text t, string text)
        {
            if (t == null) return;
            t.text = text;
            // Auto-sizing lets long labels shrink down to size 12 instead of wrapping; the upper
            // bound is the larger of the current size and 30.
            t.enableAutoSizing = true;
            t.fontSizeMin = 12;
            t.fontSizeMax = Mathf.Max(t.fontSize, 30);
        }

        /// <summary>
        /// Centers the anchors and fixes the size both on the RectTransform and on the
        /// LayoutElement, reusing an existing LayoutElement.
        /// </summary>
        private static GameObject Sized(GameObject go, float width, float height)
        {
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(width, height);
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.preferredWidth = width;   // LayoutElements matter only inside layout groups —
            le.preferredHeight = height; // wrapped clones adopt the wrapper: size it too.
            return go;
        }

        // --- section header / button rows -------------------------------

        private static TMP_Text AddHeader(GameObject tpl, Transform root, string text)
        {
            // Headers are RowWidth wide and 56 high.
            var go = Sized(Clone(tpl, root), RowWidth, 56);
            // The text may sit on the clone itself or on one of its children.
            var t = go.GetComponent<TMP_Text>() ?? go.GetComponentInChildren<TMP_Text>(true);
            SetText(t, text);
            return t;
        }

        /// <summary>
        /// Builds an empty centered row whose horizontal layout leaves its children at their own
        /// sizes.
        /// </summary>
        private static Transform HorizontalRow(Transform root, float height)
        {
            var go = new GameObject("BBMR_Buttons");
            go.AddComponent<RectTransform>().SetParent(root, false);
            Sized(go, RowWidth, height);
            var hlg = go.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = 20;
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.childControlWidth = false;
            hlg.childControlHeight = false;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            return go.transform;
        }

        private static TMP_Text AddButton(GameObject tpl, Transform root, string text, Action onClick)
        {
            // Buttons are 285 by 85; three of them with 20 spacing take 895, within the 900 row.
            var go = Sized(Clone(tpl, root), 285, 85);
            var t = go.GetComponentInChildren<TMP_Text>(true);
            SetText(t, text);
            var b = go.GetComponentInChildren<Button>(true);
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(onClick));
            // The button is tracked so clients see it disabled.
            Controls.Add(b);
            return t;
        }

        // --- value rows ---------------------------------------------------

        private static Row AddToggleRow(GameObject tpl, Transform root, RuleField field)
        {
            var go = Clone(tpl, root);
            // Toggle labels get the default width of 560.
            WidenRow(go, "Label Variant");
            SetText(go.transform.Find("Label Variant/LabelText")?.GetComponent<TMP_Text>(), field.Attr.Label);
            var toggle = go.GetComponentInChildren<Toggle>(true);
            toggle.onValueChanged = new Toggle.ToggleEvent();
            // Checked stores 1 and unchecked stores 0; Refresh treats 0.5 and above as checked.
            toggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<bool>>((Action<bool>)
                (on => Set(field, on ? 1 : 0))));
            Controls.Add(toggle);
            return new Row { Field = field, Toggle = toggle };
        }

        private static Row AddSliderRow(GameObject tpl, Transform root, RuleField field)
        {
            // Fields with choices get a 450 label and a 200 value column, the others 540 and 110,
            // so both kinds keep 650 for label and value together.
            bool enumValue = field.Attr.Choices != null;
            var go = Clone(tpl, root);
            WidenRow(go, "Label Variant", enumValue ? 450f : 540f);
            SetText(go.transform.Find("Label Variant/LabelText")?.GetComponent<TMP_Text>(), field.Attr.Label);

            var a = field.Attr;
            // The slider works in step indices: Min 0, Max 10, Step 0.5 gives 20 steps, and
            // position 7 maps back to 0 + 7 × 0.5 = 3.5.
            int steps = (int)Math.Round((a.Max - a.Min) / a.Step);
            var slider = go.GetComponentInChildren<Slider>(true);
            // Start from a clean event instead of the cloned listeners.
            slider.onValueChanged = new Slider.SliderEvent();
            // Whole numbers keep the slider on step indices, so any value it reports maps onto the
            // field's grid.
            slider.wholeNumbers = true;
            slider.minValue = 0;
            slider.maxValue = steps;
            slider.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<float>>((Action<float>)
                (v => Set(field, a.Min + Math.Round(v) * a.Step))));
            // The slider is tracked so clients see it disabled.
            Controls.Add(slider);

            // Choice values are longer; shrink the slider column instead of wrapping.
            float valueWidth = enumValue ? 200f : 110f;
            var value = go.transform.Find("Label_Value/LabelText")?.GetComponent<TMP_Text>();
            var valueEl = go.transform.Find("Label_Value")?.GetComponent<LayoutElement>();
            if (valueEl != null) { valueEl.preferredWidth = valueWidth; valueEl.minWidth = valueWidth; }
            var valueRt = value?.GetComponent<RectTransform>();
            if (valueRt != null) valueRt.sizeDelta = new Vector2(valueWidth, valueRt.sizeDelta.y);

            // The value text starts empty and is written by Refresh.
            SetText(value, "");
            return new Row { Field = field, Slider = slider, Value = value, Steps = steps };
        }

        /// <summary>
        /// Widens a cloned row to the row width and gives its label a fixed width.
        /// </summary>
        private static void WidenRow(GameObject row, string labelName, float labelWidth = 560f)
        {
            var rt = row.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(RowWidth, rt.sizeDelta.y);
            var label = row.transform.Find(labelName);
            // A label without a LayoutElement gets one added; if the label is not found, nothing
            // is changed beyond the row width.
            var le = label?.GetComponent<LayoutElement>()
                     ?? (label != null ? label.gameObject.AddComponent<LayoutElement>() : null);
            if (le != null)
            {
                le.preferredWidth = labelWidth;
                le.minWidth = labelWidth;
            }
            var lrt = label?.GetComponent<RectTransform>();
            if (lrt != null) lrt.sizeDelta = new Vector2(labelWidth, lrt.sizeDelta.y);
        }

        /// <summary>
        /// Anyone who is not a client may edit, including solo players.
        /// </summary>
        private static bool Editable => Session.Role != Role.Client;
        /// <summary>
        /// Clients see the host's received rules, or an empty RuleSet before any arrive; everyone
        /// else sees Mod.Local.
        /// </summary>
        private static RuleSet Shown => Session.Role == Role.Client
            ? Session.Received ?? new RuleSet()
            : Mod.Local;

        private static void Set(RuleField field, double value)
        {
            // Ignores clients and events raised while Refresh is writing to the widgets.
            if (!Editable || _refreshing) return;
            // A value equal to the built-in default stores as unset.
            field.Set(Mod.Local, Math.Abs(value - field.Attr.Default)
                < field.Attr.Step / 2 ? null : value);
            RulesMenu.NotifyChanged();
        }

        private static void CyclePreset()
        {
            if (!Editable) return;
            var names = PresetStore.List();
            if (names.Count == 0) return;
            // With no matching preset, IndexOf usually returns −1, so the first preset is loaded;
            // from the last preset it wraps around to the first.
            int i = names.IndexOf(PresetStore.FindMatching(Mod.Local) ?? "");
            Mod.Local = PresetStore.Load(names[(i + 1) % names.Count]);
            RulesMenu.NotifyChanged();
        }

        private static void SavePreset()
        {
            if (!Editable) return;
            // SaveNew returns the name it chose, which the toast then shows.
            var name = PresetStore.SaveNew(Mod.Local);
            RulesMenu.Toast($"Saved preset \"{name}\" in UserData/MatchRules", 5f);
        }

        private static void ResetAll()
        {
            if (!Editable) return;
            // A new RuleSet leaves every field unset, so Refresh shows defaults in white.
            Mod.Local = new RuleSet();
            RulesMenu.NotifyChanged();
        }

        // --- rendering --------------------------------------------------

        private static void Refresh()
        {
            // Read once so every row and label shows the same rule set.
            var rules = Shown;
            _refreshing = true;          // guards Set against events fired while refreshing
            try
            {
                // Each tracked control follows Editable, so a client's screen is read-only.
                foreach (var c in Controls)
                    if (c != null) c.interactable = Editable;
                foreach (var row in Rows)
                {
                    var v = row.Field.Get(rules);
                    // Unset fields display their default value.
                    var shown = v ?? row.Field.Attr.Default;
                    if (row.Toggle != null) row.Toggle.SetIsOnWithoutNotify(shown >= 0.5);
                    if (row.Slider != null)
                    {
                        // Converts the value back to a step index: 3.5 with Min 0 and Step 0.5
                        // gives 7.
                        row.Slider.SetValueWithoutNotify(
                            (float)Math.Round((shown - row.Field.Attr.Min) / row.Field.Attr.Step));
                        if (row.Value != null)
                        {
                            row.Value.text = row.Field.FormatValue(shown);
                            // Values set explicitly are shown in a gold color and defaults in
                            // white.
                            row.Value.color = v.HasValue ? new Color(1f, 0.83f, 0.3f) : Color.white;
                        }
                    }
                }
                if (_presetLabel != null)
                    _presetLabel.text = "Preset: " + (PresetStore.FindMatching(rules) ?? "custom");
                if (_statusLabel != null)
                {
                    string missing = MissingModWarning(rules);
                    // A warning about members without the mod takes precedence over the role text.
                    _statusLabel.text = missing ?? (Session.Role switch
                    {
                        Role.Host => "Your rules are active for this room",
                        Role.Client => Session.Received != null
                            ? "Host's rules (read-only)" : "Host isn't using Match Rules",
                        _ => "Rules apply when you host"
                    });
                    _statusLabel.color = missing != null
                        ? new Color(1f, 0.6f, 0.3f) : new Color(0.85f, 0.85f, 0.85f);
                }
            }
            finally { _refreshing = false; }
        }

        private static string MissingModWarning(RuleSet rules)
        {
            // Checks only outside solo play and only when rules.HasAllPlayersRules is true.
            if (Session.Role == Role.Solo || !rules.HasAllPlayersRules) return null;
            // A member with an empty or null version counts as lacking the mod.
            var missing = Session.Members().Where(m => string.IsNullOrEmpty(m.Version))
                                 .Select(m => m.Name).ToList();
            if (missing.Count == 0) return null;
            // Names at most three members: with five missing this gives "a, b, c +2".
            string names = string.Join(", ", missing.Take(3)) + (missing.Count > 3 ? $" +{missing.Count - 3}" : "");
            return $"Without the mod: {names}. Physics & Arena rules won't work for them!";
        }

        private static T FindInScene<T>() where T : Component
        {
            // FindObjectsOfTypeAll also returns prefabs and assets, so only an object in a valid
            // scene is accepted, and the first such match wins.
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>()))
            {
                var c = o.TryCast<T>();
                if (c != null && c.gameObject.scene.IsValid()) return c;
            }
            return null;
        }
    }
}
