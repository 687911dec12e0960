/*
 * Draws and runs an in-game rules menu that is driven only by the keyboard. Update is called every
 * frame: it opens and closes the menu, moves between tabs and rows, and edits the local RuleSet or
 * loads and saves presets. Draw renders either a short toast or the full panel from the same
 * static state (_tab, _row and the flash and toast timers). Every edit ends in Changed, which asks
 * Session to reapply the rules. Opening and closing go through SetOpen, so the game's input lock
 * is taken and released in pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BeetleballMatchRules.Core;
using Il2Cpp;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BeetleballMatchRules.UI;

/// <summary>
/// Minimal settings screen. Toggle with F6. It uses IMGUI text and the keyboard only, so it
/// needs no in-game UI prefabs. Input lockout uses the game's own keyed input locks, so
/// moving/shooting stops while it is open.
/// </summary>
public static class RulesMenu
{
    /// <summary>
    /// Tab indices run in this order: the visible rule tabs first, then Presets at RuleTabs, then
    /// Players at RuleTabs + 1, which is the last index.
    /// </summary>
    private static readonly string[] Tabs = RuleField.VisibleTabs.Select(TabInfo.Short).Concat(new[] { "Presets", "Players" }).ToArray();
    private static readonly int RuleTabs = RuleField.VisibleTabs.Count;
    /// <summary>
    /// This is refreshed from disk only when the menu opens and after a save, so files added in the
    /// meantime appear at the next open.
    /// </summary>
    private static List<string> _presets = new();
    private static int PresetsTab => RuleTabs;

    /// <summary>
    /// This is null on the Presets and Players tabs, so the tab-specific notes in DrawRules match
    /// none of them.
    /// </summary>
    private static Tab? CurrentTab => _tab < RuleTabs ? RuleField.VisibleTabs[_tab] : null;

    private const string InputLockKey = "bbmr.menu";

    private static int _tab;
    private static int _row;
    private static string _flash;
    private static float _flashUntil;
    private static string _toast;
    private static float _toastUntil;

    public static bool Open { get; private set; }

    /// <summary>
    /// Unscaled time is used so the timeout still runs while the game's time scale is changed or
    /// paused.
    /// </summary>
    public static void Toast(string text, float seconds = 8)
    {
        _toast = text;
        _toastUntil = Time.unscaledTime + seconds;
    }

    private static void Flash(string text)
    {
        _flash = text;
        _flashUntil = Time.unscaledTime + 3f;
    }

    // --- Editing: the menu edits the local copy; the host is the only editor in a room ---

    private static bool Editable => Session.Role != Role.Client;

    /// <summary>What the UI shows: the local copy, or the host's rules.</summary>
    private static RuleSet Shown =>
        Session.Role == Role.Client ? Session.Received ?? new RuleSet() : Mod.Local;

    // --- Input ---

    public static void Update()
    {
        // With no keyboard present, everything is skipped, including the F6 toggle.
        Keyboard kb = Keyboard.current;
        if (kb == null)
        {
            return;
        }

        if (kb.f6Key.wasPressedThisFrame)
        {
            SetOpen(!Open);
        }

        if (!Open)
        {
            return;
        }

        if (kb.qKey.wasPressedThisFrame || kb.pageUpKey.wasPressedThisFrame)
        {
            // Adding Tabs.Length - 1 instead of subtracting 1 keeps the modulo non-negative. With
            // 5 tabs and _tab 0, (0 + 4) % 5 gives 4, the last tab.
            _tab = (_tab + Tabs.Length - 1) % Tabs.Length;
            _row = 0;
        }

        if (kb.eKey.wasPressedThisFrame || kb.pageDownKey.wasPressedThisFrame)
        {
            _tab = (_tab + 1) % Tabs.Length;
            _row = 0;
        }

        // The Players tab reports 0 rows, so it has no selection and arrow keys do nothing there.
        int rows = RowCount();
        if (rows > 0)
        {
            if (kb.upArrowKey.wasPressedThisFrame)
            {
                _row = (_row + rows - 1) % rows;
            }

            if (kb.downArrowKey.wasPressedThisFrame)
            {
                _row = (_row + 1) % rows;
            }

            // This pulls _row back into range when the row count has shrunk since it was set, for
            // example after the preset list changed.
            _row = Math.Clamp(_row, 0, rows - 1);
        }

        bool fast = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        // Right takes priority if both arrows are pressed in the same frame.
        int dir = kb.rightArrowKey.wasPressedThisFrame ? +1 : kb.leftArrowKey.wasPressedThisFrame ? -1 : 0;

        if (_tab < RuleTabs)
        {
            // This gives null when the tab has no field at this row, for example on an empty tab,
            // and then no input is handled.
            RuleField field = FieldsFor(_tab).ElementAtOrDefault(_row);
            if (field == null)
            {
                return;
            }

            if (!Editable)
            {
                if (dir != 0 || kb.backspaceKey.wasPressedThisFrame)
                {
                    Flash("Only the host can change the rules.");
                }

                return;
            }

            // Edits always go to Mod.Local. On a host, or outside a room, that is the same object
            // Shown displays.
            if (dir != 0)
            {
                // An unset field starts from its attribute default, so the first press steps away
                // from the default rather than from 0.
                double cur = field.Get(Mod.Local) ?? field.Attr.Default;
                // A bool field flips on either arrow: 0.7 reads as on and becomes 0. A numeric
                // field moves by Step, or by ten Steps with Shift: Step 0.5 plus Shift adds or
                // subtracts 5.
                double next = field.IsBool ? (cur >= 0.5 ? 0 : 1) : cur + dir * field.Attr.Step * (fast ? 10 : 1);
                field.Set(Mod.Local, next);
                Changed();
            }

            if (kb.backspaceKey.wasPressedThisFrame || kb.deleteKey.wasPressedThisFrame)
            {
                // Null clears the override, so the field falls back to its default and DrawRules
                // no longer highlights it.
                field.Set(Mod.Local, null);
                Changed();
            }
        }
        else if (_tab == PresetsTab)
        {
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                UsePresetRow();
            }
        }
    }

    /// <summary>Apply after loading a preset without going through the menu (custom lobby button).</summary>
    public static void NotifyChanged()
    {
        Changed();
    }

    private static void Changed()
    {
        Session.ForceReapply();
    }

    /// <summary>
    /// Rows below _presets.Count load that preset. The row equal to _presets.Count is the extra
    /// save row drawn last by DrawPresets.
    /// </summary>
    private static void UsePresetRow()
    {
        if (!Editable)
        {
            Flash("Only the host can change the rules.");
            return;
        }

        try
        {
            if (_row < _presets.Count)
            {
                // If loading throws, Mod.Local is left unchanged and the message is shown as a
                // flash by the catch below.
                Mod.Local = PresetStore.Load(_presets[_row]);
                Changed();
                Flash($"Loaded preset \"{_presets[_row]}\"");
            }
            else if (_row == _presets.Count)
            {
                string saved = PresetStore.SaveNew(Mod.Local);
                // The list is reloaded so the new preset shows up at once. The selected row stays
                // on the save entry's old index.
                RefreshPresets();
                Flash($"Saved as \"{saved}\" in UserData/MatchRules");
            }
        }
        catch (Exception ex)
        {
            Flash($"Preset error: {ex.Message}");
        }
    }

    private static void RefreshPresets()
    {
        _presets = PresetStore.List();
    }

    private static IEnumerable<RuleField> FieldsFor(int tab)
    {
        // Tabs from RuleTabs onward have no rule fields. Rule tabs keep the order of
        // RuleField.Visible.
        return tab >= RuleTabs
            ? Enumerable.Empty<RuleField>()
            : RuleField.Visible.Where(f => f.Attr.Tab == RuleField.VisibleTabs[tab]);
    }

    private static int RowCount()
    {
        return _tab switch
        {
            _ when _tab < RuleTabs => FieldsFor(_tab).Count(),
            _ when _tab == PresetsTab => _presets.Count + 1,
            _ => 0,
        };
    }

    /// <summary>
    /// The early return makes repeated calls harmless, so the keyed lock is never added twice or
    /// removed when it was never taken.
    /// </summary>
    private static void SetOpen(bool open)
    {
        if (open == Open)
        {
            return;
        }

        Open = open;
        if (open)
        {
            // The preset list is reloaded from disk each time the menu opens.
            RefreshPresets();
        }

        try
        {
            InputActionMap map = PlayerInputManager.Controls?.Actions.Get();
            // Without the game's control map, the menu still opens and closes but gameplay input
            // is not locked.
            if (map == null)
            {
                return;
            }

            if (open)
            {
                // The lock is registered under InputLockKey, and removal below uses the same key,
                // so the two calls must stay matched.
                PlayerInputManager.AddKeyedGroupInputLock(InputLockKey, map, allowLockOnSelf: false);
            }
            else
            {
                PlayerInputManager.RemoveKeyedGroupInputLock(InputLockKey, map);
            }
        }
        catch (Exception ex)
        {
            Mod.Log.Warning($"[menu] input lock failed: {ex.Message}");
        }
    }

    // --- Drawing ---

    public static void Draw()
    {
        try
        {
            EnsureStyle();
            // The layout is built for a 1080-pixel-high screen and only ever scaled up. 2160 gives
            // 2, while 720 stays at 1 because of the Max.
            float scale = Mathf.Max(1f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

            // While closed, only the toast is drawn. Flash messages are shown only inside the open
            // panel.
            if (!Open)
            {
                if (_toast != null && Time.unscaledTime < _toastUntil)
                {
                    DrawPanel(new Rect(20, 20, 520, 40), "<b>Match Rules</b>  " + _toast);
                }

                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("<size=22><b>Beetleball Match Rules</b></size>   <color=#aaaaaa>v0.1.0</color>");
            sb.AppendLine(StatusLine());
            sb.AppendLine();

            for (int i = 0; i < Tabs.Length; i++)
            {
                sb.Append(i == _tab ? $"<color=#ffd34d><b>[{Tabs[i]}]</b></color>  " : $"<color=#bbbbbb>{Tabs[i]}</color>  ");
            }

            sb.AppendLine();
            sb.AppendLine();

            if (_tab < RuleTabs)
            {
                DrawRules(sb);
            }
            else if (_tab == PresetsTab)
            {
                DrawPresets(sb);
            }
            else
            {
                DrawPlayers(sb);
            }

            sb.AppendLine();

            // A flash disappears three seconds after it was set, measured in unscaled time.
            if (_flash != null && Time.unscaledTime < _flashUntil)
            {
                sb.AppendLine($"<color=#7fff7f>{_flash}</color>");
            }

            sb.Append("<color=#999999>F6 close · Q/E tab · ↑↓ select · ←→ change (Shift ×10) · Backspace normal · Enter use preset</color>");

            DrawPanel(new Rect(20, 20, 640, 700), sb.ToString());
        }
        catch (Exception ex)
        {
            Mod.Log.Warning($"[menu] draw failed: {ex.Message}");
            // Closing stops a repeated draw error from flooding the log every frame. SetOpen also
            // releases the input lock taken when the menu opened.
            SetOpen(false);
        }
    }

    private static string StatusLine()
    {
        return Session.Role switch
        {
            Role.Host => "<color=#7fff7f>Hosting a custom room: these rules are active and shared with the room.</color>",
            Role.Client => Session.Received != null
                ? "<color=#7fd4ff>Host's rules (read-only).</color>"
                : "<color=#ffb04d>The host is not using Match Rules: normal rules.</color>",
            _ => "<color=#bbbbbb>Not in a custom room. Rules take effect when you host one.</color>",
        };
    }

    private static void DrawRules(StringBuilder sb)
    {
        RuleSet shown = Shown;
        int row = 0;
        foreach (RuleField field in FieldsFor(_tab))
        {
            // The counter is compared before it is incremented, so the first field matches _row 0.
            bool selected = row++ == _row;
            string value = field.Format(shown);
            // A non-null value means the rule set overrides this field, and only those values are
            // highlighted.
            bool overridden = field.Get(shown) != null;
            string line = $"{field.Attr.Label}: " + (overridden ? $"<color=#ffd34d>{value}</color>" : value);
            sb.AppendLine(selected ? "<color=#ffffff><b>> " + line + "</b></color>" : "  <color=#dddddd>" + line + "</color>");
        }

        if (CurrentTab == Tab.AllPlayers)
        {
            sb.AppendLine();
            sb.AppendLine("<color=#ffb04d>Every player needs the mod for these. Players without it will see glitchy balls/movement.</color>");
        }
        else if (CurrentTab == Tab.RoundStart)
        {
            sb.AppendLine();
            sb.AppendLine("<color=#999999>Applies at match start and after every goal. \"Full grown\" = max dung size (5 normally).</color>");
        }
        else if (CurrentTab == Tab.Match)
        {
            sb.AppendLine();
            sb.AppendLine("<color=#999999>Match length and goals apply from the next match start.</color>");
        }
    }

    private static void DrawPresets(StringBuilder sb)
    {
        // The loop runs one step past the list to draw the save entry, which matches RowCount's
        // _presets.Count + 1.
        for (int i = 0; i <= _presets.Count; i++)
        {
            string name = i < _presets.Count ? _presets[i] : "+ Save current rules as a new preset";
            sb.AppendLine(i == _row ? "<color=#ffffff><b>> " + name + "</b></color>" : "  <color=#dddddd>" + name + "</color>");
        }

        sb.AppendLine();
        sb.AppendLine("<color=#999999>Preset files: UserData/MatchRules/*.json (share them with friends).</color>");
    }

    private static void DrawPlayers(StringBuilder sb)
    {
        List<Session.MemberStatus> members = Session.Members();
        if (members.Count == 0)
        {
            sb.AppendLine("<color=#bbbbbb>Not in a room.</color>");
            return;
        }

        foreach (Session.MemberStatus member in members)
        {
            // An empty or missing version is treated as a player without the mod.
            string ver = string.IsNullOrEmpty(member.Version) ? "<color=#ff7f7f>no mod</color>" : $"<color=#7fff7f>mod v{member.Version}</color>";
            sb.AppendLine($"  {member.Name}: {ver}");
        }

        // Checks Shown, the rules in force: on a client that is the host's rules.
        if (Shown.HasAllPlayersRules && members.Any(m => string.IsNullOrEmpty(m.Version)))
        {
            sb.AppendLine("\n<color=#ffb04d>Physics & Arena rules are on, but some players don't have the mod.</color>");
        }
    }

    // --- GUI helpers ---

    private static GUIStyle _label;

    private static void EnsureStyle()
    {
        // The style is set up once, on the first Draw call, and reused after that.
        if (_label != null)
        {
            return;
        }

        _label = GUI.skin.label;
        _label.richText = true;
        _label.fontSize = 17;
        _label.wordWrap = true;
    }

    private static void DrawPanel(Rect r, string text)
    {
        // Both boxes use the same rectangle, and the label sits inside it with 14 pixels of side
        // padding and 10 pixels top and bottom.
        GUI.Box(r, "");
        GUI.Box(r, "");
        GUI.Label(new Rect(r.x + 14, r.y + 10, r.width - 28, r.height - 20), text);
    }
}
