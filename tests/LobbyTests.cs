/*
 * Checks the match rules screen that the mod adds to the Lobby scene. Helpers find the screen, its
 * slider rows by their label and the status text by their paths in the object tree. The test edits
 * the rules as host through the sliders and the preset button, then joins as a client to see a
 * read-only view, and finally reloads the scene to check that the screen and its button are not
 * created twice.
 */
using System.Linq;
using BeetleballMatchRules.Core;
using GameHost;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static BeetleballMatchRules.Tests.Game;

namespace BeetleballMatchRules.Tests;

public class LobbyTests
{
    /// <summary>
    /// Single also asserts that exactly one screen object exists.
    /// </summary>
    static GameObject Screen => Host.All<GameObject>().Single(g => g.name == "BBMR_MatchRulesScreen");

    static string Text(Transform row, string path) => row.Find(path).GetComponent<TMP_Text>().text;

    static Slider Row(string label) => Screen.GetComponentsInChildren<Slider>(true).Single(s => Text(s.transform, "Label Variant/LabelText") == label);

    /// <summary>
    /// The first text that is not the title is taken as the status line.
    /// </summary>
    static string Status => Screen.GetComponentsInChildren<TMP_Text>(true).First(t => t.text != "MATCH RULES").text;

    [Fact]
    public void Lobby_match_rules_screen_edits_the_rules_for_the_room()
    {
        Start(new RuleSet(), "host", "member Carl", "scene Lobby", "wait 0.3");
        Assert.False(Screen.activeSelf);
        // The screen has one toggle for each visible bool rule and one slider for each other
        // visible rule.
        Assert.Equal(RuleField.Visible.Count(f => f.IsBool), Screen.GetComponentsInChildren<Toggle>(true).Length);
        Assert.Equal(RuleField.Visible.Count(f => !f.IsBool), Screen.GetComponentsInChildren<Slider>(true).Length);
        Assert.All(RuleField.VisibleTabs, tab => Assert.Contains(Screen.GetComponentsInChildren<TMP_Text>(true), t => t.text == TabInfo.Title(tab)));

        // The slider at 4 gives 5 goals, and at 6 it shows 7, so the slider value here is one
        // below the goal count; moving it to 2 clears the rule.
        Run("click match rules", "slider Goals to win 4", "wait 0.3");
        Assert.True(Screen.activeInHierarchy);
        Assert.Equal(5, Mod.Local.GoalsToWin);
        Assert.Equal("5", Text(Row("Goals to win").transform, "Label_Value/LabelText"));
        Run("slider Goals to win 2");
        Assert.Null(Mod.Local.GoalsToWin);
        Run("slider Match time 2", "click reset all");
        Assert.Equal("{}", Mod.Local.ToJson(false));
        Assert.Equal("Your rules are active for this room", Status);

        Run("click Preset", "wait 0.3");
        Assert.Equal(PresetStore.Load("Competitive").ToJson(false), Mod.Local.ToJson(false));
        Assert.Contains(Screen.GetComponentsInChildren<TMP_Text>(true), t => t.text == "Preset: Competitive");
        // Carl joined without a version, so the status warns that he lacks the mod.
        Assert.Equal("Without the mod: Carl. Physics & Arena rules won't work for them!", Status);

        Start(new RuleSet(), "join Bob", "hostdata bbmr.rules {\"GoalsToWin\":7}", "scene Lobby", "wait 0.3", "click match rules", "wait 0.3");
        // As a client, every control except ExitButton is disabled and the host's value is shown.
        Assert.All(Screen.GetComponentsInChildren<Selectable>(true).Where(s => s.name != "ExitButton"), s => Assert.False(s.interactable));
        Assert.Equal((6f, "7"), (Row("Goals to win").value, Text(Row("Goals to win").transform, "Label_Value/LabelText")));
        Assert.Equal("Host's rules (read-only)", Status);

        // Reloading the Lobby must not create a second screen or button.
        Run("scene Lobby", "wait 1");
        Assert.Single(Host.All<GameObject>(), g => g.name == "BBMR_MatchRulesScreen");
        Assert.Single(Host.All<GameObject>(), g => g.name == "Button_MatchRules");
    }
}
