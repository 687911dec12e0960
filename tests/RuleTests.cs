/*
 * Unit checks of RuleField and PresetStore. RuleField.Set clamps and rounds a number before
 * storing it in the rule's own type, FormatValue turns numbers into words, times and units, and
 * PresetStore lists, numbers and matches preset files. The preset test writes its own files and
 * deletes them in a finally block, so a failure does not leave them behind.
 */
using System.IO;
using System.Linq;
using BeetleballMatchRules.Core;
using UnityEngine;
using Xunit;

namespace BeetleballMatchRules.Tests;

public class RuleTests
{
    static RuleField F(string name) => RuleField.All.Single(f => f.Field.Name == name);

    [Fact]
    public void Set_clamps_then_stores_by_the_rule_type()
    {
        var r = new RuleSet();
        // 0.04 is raised to the 0.1 minimum, and 1.23456 is rounded to three decimals, giving
        // 1.235.
        F(nameof(RuleSet.DungMassMult)).Set(r, 0.04);
        Assert.Equal(0.1f, r.DungMassMult);
        F(nameof(RuleSet.DungMassMult)).Set(r, 1.23456);
        Assert.Equal(1.235f, r.DungMassMult);
        // Whole-number rules round 2.6 up to 3 and clamp 1000 down to 99.
        F(nameof(RuleSet.GoalsToWin)).Set(r, 2.6);
        Assert.Equal(3, r.GoalsToWin);
        F(nameof(RuleSet.GoalsToWin)).Set(r, 1000);
        Assert.Equal(99, r.GoalsToWin);
        // Bool rules treat 0.5 and above as true and 0.4 as false.
        F(nameof(RuleSet.BunniesEnabled)).Set(r, 0.5);
        Assert.True(r.BunniesEnabled);
        F(nameof(RuleSet.BunniesEnabled)).Set(r, 0.4);
        Assert.False(r.BunniesEnabled);
        // Passing null unsets the rule.
        F(nameof(RuleSet.GoalsToWin)).Set(r, null);
        Assert.Null(r.GoalsToWin);
    }

    [Fact]
    public void FormatValue_shows_words_zero_text_and_units()
    {
        Assert.Equal(("On", "Off"), (F(nameof(RuleSet.ArenaWalls)).FormatValue(1), F(nameof(RuleSet.ArenaWalls)).FormatValue(0)));
        Assert.Equal(("Scored-on team", "7"), (F(nameof(RuleSet.SingleStartingBall)).FormatValue(2), F(nameof(RuleSet.SingleStartingBall)).FormatValue(7)));
        Assert.Equal(("None", "3"), (F(nameof(RuleSet.CenterBallSize)).FormatValue(0), F(nameof(RuleSet.CenterBallSize)).FormatValue(3)));
        Assert.Equal("1:05", F(nameof(RuleSet.MatchSeconds)).FormatValue(65));
        Assert.Equal("2.5s", F(nameof(RuleSet.ResetAfterGoalDelay)).FormatValue(2.5));
        Assert.Equal("x1.25", F(nameof(RuleSet.BeetleSpeedMult)).FormatValue(1.25));
        // Format on an empty rule set shows the default value marked as normal.
        Assert.Equal("15s (normal)", F(nameof(RuleSet.BunnyInterval)).Format(new RuleSet()));
    }

    [Fact]
    public void Presets_are_listed_numbered_and_matched()
    {
        string Preset(string name) => Path.Combine(Game.Presets, name + ".json");
        File.WriteAllText(Preset("_notes"), "{}");
        File.WriteAllText(Preset("A Custom"), "{\"GoalsToWin\": 4}");
        File.WriteAllText(Preset("My Rules 1"), "{}");
        try
        {
            // Vanilla and Competitive come first, then A Custom and Center Showdown in name order;
            // names starting with an underscore are not listed.
            Assert.Equal(new[] { "Vanilla", "Competitive", "A Custom", "Center Showdown" }, PresetStore.List().Take(4));
            Assert.DoesNotContain("_notes", PresetStore.List());
            // SaveNew picks the lowest free number, so with My Rules 1 present it returns 2, and
            // after deleting 1 it returns 1 again.
            Assert.Equal("My Rules 2", PresetStore.SaveNew(new RuleSet()));
            File.Delete(Preset("My Rules 1"));
            Assert.Equal("My Rules 1", PresetStore.SaveNew(new RuleSet()));

            Time.unscaledTime += 3;
            // FindMatching returns the preset whose content equals the rules, or null when none
            // does.
            Assert.Equal("A Custom", PresetStore.FindMatching(new RuleSet { GoalsToWin = 4 }));
            Assert.Equal("Competitive", PresetStore.FindMatching(PresetStore.Load("Competitive").Clone()));
            Assert.Null(PresetStore.FindMatching(new RuleSet { GoalsToWin = 6 }));
        }
        finally
        {
            foreach (string name in new[] { "_notes", "A Custom", "My Rules 1", "My Rules 2" }) File.Delete(Preset(name));
        }
    }
}
