/*
 * Drives the mod end to end through the Game helper: each test calls Start with a rule set and a
 * script of commands such as host, join, scene, match, key, aim, frame and wait, then uses Run for
 * further steps. Assertions read the game's assets and objects, the lobby data, the files in the
 * preset and wall folders, and the on-screen text. Start is called more than once in a test to
 * compare the host side of a rule with the client side, where the client only gets the rules
 * through the bbmr.rules lobby data.
 */
using System;
using System.IO;
using System.Linq;
using BeetleballMatchRules.Core;
using BeetleballMatchRules.Rules;
using GameHost;
using HarmonyLib;
using Il2Cpp;
using UnityEngine;
using Xunit;
using static BeetleballMatchRules.Tests.Game;

namespace BeetleballMatchRules.Tests;

/// <summary>
/// Each fact checks one rule group; the preset files it counts or lists are shared with RuleTests,
/// so files a test creates there are deleted again.
/// </summary>
public class JobTests
{
    [Fact]
    public void Load_lays_out_presets_and_applies_every_patch()
    {
        string log = LoadLog;
        // Sums prefixes and postfixes over every patched method but keeps only those owned by the
        // mod's Harmony id, so patches from any other owner are not counted.
        int patches = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .Sum(i => i.Prefixes.Concat(i.Postfixes).Count(p => p.owner == Host.Mod.HarmonyInstance.Id));
        Assert.Equal(9 + 3 + 9, patches);   // DungPatches, MatchPatches, KickoffFreeze
        // The load log must report the same total with no failures.
        Assert.Contains($"Loaded. {patches} patches ok, 0 failed.", log);
        // All eleven built-in presets must exist as json files in the preset folder after loading.
        Assert.Equal(11, new[] { "Vanilla", "Dung Frenzy", "Indestructible", "Mega Merge", "Tanky Dung", "No Bunnies", "Competitive",
            "Full Grown Kickoff", "Center Showdown", "Quick Match", "Marathon" }.Count(n => File.Exists(Path.Combine(Presets, n + ".json"))));
        Assert.False(File.Exists(Path.Combine(Presets, "_current.json")));
        // Checks one preset's content as well as its presence: Tanky Dung sets the merges-past-max
        // rule to 20.
        Assert.Equal(20, PresetStore.Load("Tanky Dung").MergesPastMaxToExplode);
    }

    [Fact]
    public void Menu_tabs_rows_changes_and_read_only_client()
    {
        // Opening the menu with F6 during a match registers the bbmr.menu input lock, and closing
        // it removes the lock again.
        Start(new RuleSet(), "host", "scene Arena", "match", "key f6", "frame");
        Assert.Contains("bbmr.menu", PlayerInputManager.Locks);
        Tab("Match");
        // The asserts imply a step of 30 seconds from the 600-second default (600 to 630), while
        // Shift gives a step of 300 (630 to 930).
        Run("key right", "frame");
        Assert.Equal(630, Mod.Local.MatchSeconds);
        Run("key shift right", "frame");
        Assert.Equal(930, Mod.Local.MatchSeconds);
        Run("key down", "frame", "key right", "frame");
        Assert.Equal(4, Mod.Local.GoalsToWin);
        // Backspace clears the selected row, leaving the rule unset rather than zero.
        Run("key backspace", "frame");
        Assert.Null(Mod.Local.GoalsToWin);
        Run("key f6", "frame");
        Assert.DoesNotContain("bbmr.menu", PlayerInputManager.Locks);

        // As a client whose host publishes GoalsToWin 7, right arrow leaves the local rules
        // untouched, shows a notice, and the menu displays the host's value.
        Start(new RuleSet(), "join Bob", "hostdata bbmr.rules {\"GoalsToWin\":7}", "frame", "key f6", "frame");
        Tab("Match");
        Run("key right", "frame");
        Assert.Null(Mod.Local.MatchSeconds);
        Assert.Contains("Only the host can change the rules.", OnScreen);
        Assert.Contains("Goals to win: 7", OnScreen);
        Run("key f6", "frame");
    }

    [Fact]
    public void Presets_load_and_save_from_the_menu()
    {
        Start(new RuleSet(), "host", "key f6", "frame");
        Tab("Presets");
        // Down then Enter loads the second entry, which the assertion expects to be Competitive;
        // both sides are compared in their ToJson(false) form.
        Run("key down", "frame", "key enter", "frame");
        Assert.Equal(PresetStore.Load("Competitive").ToJson(false), Mod.Local.ToJson(false));
        // Moving up twice and pressing Enter saves the current rules as a new preset, expected as
        // My Rules 1, whose text is ToJson() with its default argument.
        Run("key up", "frame", "key up", "frame", "key enter", "frame", "key f6", "frame");
        string saved = Path.Combine(Presets, "My Rules 1.json");
        Assert.Equal(Mod.Local.ToJson(), File.ReadAllText(saved));
        File.Delete(saved);

        // Out-of-range values in a hand-written file are clamped on load: 500 goals to 99, mass
        // 0.01 to 0.1 and 10 seconds to 30.
        File.WriteAllText(Path.Combine(Presets, "Hand Edited.json"), "{\"GoalsToWin\": 500, \"DungMassMult\": 0.01, \"MatchSeconds\": 10}");
        RuleSet loaded = PresetStore.Load("Hand Edited");
        File.Delete(Path.Combine(Presets, "Hand Edited.json"));
        Assert.Equal((99, 0.1f, 30), (loaded.GoalsToWin, loaded.DungMassMult, loaded.MatchSeconds));
    }

    [Fact]
    public void Host_publishes_rules_and_client_receives_them()
    {
        // Carl reports version 0.1.0 and Dan reports none, so Dan's version is an empty string in
        // the member list.
        Start(new RuleSet { GoalsToWin = 7, DungMaxSize = 8 }, "host", "member Carl 0.1.0", "member Dan", "frame");
        string json = Lobby.Current.GetData("bbmr.rules");
        // The host publishes its rules under bbmr.rules in exactly the ToJson(false) form.
        Assert.Equal(Mod.Local.ToJson(false), json);
        Assert.Equal(new[] { ("You", "0.1.0"), ("Carl", "0.1.0"), ("Dan", "") }, Session.Members().Select(m => (m.Name, m.Version)));

        Start(new RuleSet(), "join Bob", "hostdata bbmr.rules " + json, "frame");
        RuleSet received = Session.Received;
        Assert.Equal((Role.Client, 7, 8), (Session.Role, received.GoalsToWin, received.DungMaxSize));
        Assert.Contains("The host is using custom match rules", OnScreen);
        // A frame with unchanged lobby data keeps the same Received instance; only changed data
        // yields a new one.
        Run("frame");
        Assert.Same(received, Session.Received);
        Run("hostdata bbmr.rules {\"GoalsToWin\":4}", "frame");
        Assert.NotSame(received, Session.Received);
        Assert.Equal(4, Session.Received.GoalsToWin);
        // Malformed json clears Received to null, and so does leaving for a lobby that has no
        // rules data.
        Run("hostdata bbmr.rules {oops", "frame");
        Assert.Null(Session.Received);
        Run("leave", "join Eve", "frame");
        Assert.Null(Session.Received);
        Assert.Equal(new[] { ("Eve", ""), ("You", "0.1.0") }, Session.Members().Select(m => (m.Name, m.Version)));
    }

    [Fact]
    public void Asset_overrides_for_host_and_client_and_restore()
    {
        var rules = new RuleSet { DungMaxSize = 7, DungMassMult = 2, DungGravityMult = 0.5f, BeetleSpeedMult = 1.5f, BeetleJumpMult = 2,
            HeadbuttCooldownMult = 0.5f, ShotPowerMult = 2, MergesPastMaxToExplode = 10, MatchSeconds = 120 };
        DungBallDataSO dung = Host.All<DungBallDataSO>().First();
        BeetleStatsSO beetle = Host.All<BeetleStatsSO>().First();
        GameModeSO mode = Host.All<GameModeSO>().First();
        // Expected values come from the base assets restored further down: speed 8 x 1.5 = 12,
        // jump 10 x 2 = 20, cooldown 1 x 0.5, shot force 10 and 20 each x 2, and mass and gravity
        // 1 times their multipliers.
        var physics = (7, 2f, 0.5f, 12f, 20f, 0.5f, 20f, 40f);
        (int, float, float, float, float, float, float, float) Physics() => (dung.MaxSize, dung.BaseMass, dung.GravityMult, beetle.Data.MoveSpeed,
            beetle.Data.JumpForce, beetle.Data.HeadbuttCooldown, beetle.Data.ShootBallForceMinSize, beetle.Data.ShootBallForceMaxSize);

        Start(rules, "host", "frame");
        Assert.Equal(physics, Physics());
        Assert.Equal((10, 120), (dung.NumRequiredBallsPastMaxToExplode, mode.MatchDuration));

        // A client with the same host rules gets the same physics, but the explode count and match
        // length keep their asset values 3 and 600.
        Start(new RuleSet(), "join Bob", "hostdata bbmr.rules " + rules.ToJson(false), "frame");
        Assert.Equal(physics, Physics());
        Assert.Equal((3, 600), (dung.NumRequiredBallsPastMaxToExplode, mode.MatchDuration));

        // RestoreAll puts each overridden asset value back to its base.
        AssetOverrides.RestoreAll();
        Assert.Equal((5, 1f, 1f, 8f, 10f, 1f, 10f, 20f), Physics());
    }

    [Fact]
    public void Dung_rules_on_bunnies_and_growth()
    {
        // With bunnies disabled, the bunny command adds no dung and only the 2 kickoff balls
        // remain.
        Start(new RuleSet { BunniesEnabled = false }, "host", "match", "frame", "bunny");
        Assert.Equal(2, Balls.Count);
        Start(new RuleSet { BunnyInterval = 4, DungPerDrop = 3, DropSize = 2, IndestructibleDung = true }, "host", "match", "frame", "bunny");
        Assert.Equal(4f, Host.All<BunnySpawner>().Single().spawnInterval);
        // Two size-1 kickoff balls are followed by the 3 drops of size 2 from one bunny.
        Assert.Equal(new[] { 1, 1, 2, 2, 2 }, Balls.Select(b => b.Size));
        // Growing the first ball stops at 5, the default maximum size seen in the restore check.
        Run("grow 1 9");
        Assert.Equal(5, Balls[0].Size);
        // On a client the host's bunny and drop-size rules do not change the result: one bunny
        // adds a single size-1 ball.
        Start(new RuleSet(), "join Bob", "hostdata bbmr.rules {\"BunniesEnabled\":false,\"DropSize\":2}", "match", "frame", "bunny");
        Assert.Equal(new[] { 1, 1, 1 }, Balls.Select(b => b.Size));
    }

    [Fact]
    public void Kickoff_balls_count_size_and_center_ball()
    {
        Start(new RuleSet { StartingBallsPerTeam = 0 }, "host", "frame", "match");
        Assert.Empty(Balls);
        Start(new RuleSet { StartingBallsPerTeam = 3, StartingBallSize = 3 }, "host", "frame", "match");
        // Balls are split by side through the sign of x, three per team.
        Assert.Equal(3, Balls.Count(b => b.transform.position.x < 0));
        Assert.Equal(3, Balls.Count(b => b.transform.position.x > 0));
        Assert.All(Balls, b => Assert.Equal(3, b.Size));
        Start(new RuleSet { StartFullGrown = true, DungMaxSize = 7, CenterBallSize = 4 }, "host", "frame", "match");
        // Full-grown kickoff balls take DungMaxSize 7 at x = -25 and 25, with the center ball of
        // size 4 at x = 0.
        Assert.Equal(new[] { (7, -25f), (4, 0f), (7, 25f) }, Balls.Select(b => (b.Size, b.transform.position.x)));
    }

    [Fact]
    public void Single_kickoff_ball_alternates_or_goes_to_the_scored_on_team()
    {
        Start(new RuleSet { SingleStartingBall = 1 }, "host", "frame", "match");
        // With mode 1 the single ball starts at the center; after each goal its x changes sign, so
        // it alternates sides.
        Assert.Equal(new Vector3(0, 1, 0), Balls.Single().transform.position);
        Run("goal away");
        float first = Balls.Single().transform.position.x;
        Run("goal away");
        Assert.Equal(-first, Balls.Single().transform.position.x);

        // With mode 2 the ball follows the goal: the away goal puts it at x = 25 and the home goal
        // at x = -25.
        Start(new RuleSet { SingleStartingBall = 2 }, "host", "frame", "match", "goal away");
        Assert.Equal(25f, Balls.Single().transform.position.x);
        Run("goal home");
        Assert.Equal(-25f, Balls.Single().transform.position.x);

        Start(new RuleSet { SingleStartingBall = 0 }, "host", "frame", "match");
        Assert.Equal(2, Balls.Count);
    }

    [Fact]
    public void Kickoff_freeze_pins_until_touched_or_bumped()
    {
        // The extra frame after the match starts lets the freeze take effect before the balls are
        // checked.
        Start(new RuleSet { FreezeKickoffBall = true }, "host", "frame", "match", "frame");
        // A pinned ball has X and Z position and all rotation frozen while Y stays free.
        bool Pinned(int i) => Balls[i].GetComponent<Rigidbody>().constraints ==
            (RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotation);
        Assert.True(Pinned(0) && Pinned(1));
        GameObject ground = Host.All<BoxCollider>().First(c => c.name == "Ground").gameObject;
        // Contact with the ground does not release a pinned ball.
        Balls[0].OnCollisionEnter(new Collision { gameObject = ground });
        Assert.True(Pinned(0));
        // Touching releases only the first ball; bumping then releases the second.
        Run("touch 1");
        Assert.Equal(RigidbodyConstraints.None, Balls[0].GetComponent<Rigidbody>().constraints);
        Assert.True(Pinned(1));
        Run("bump 2");
        Assert.Equal(RigidbodyConstraints.None, Balls[1].GetComponent<Rigidbody>().constraints);
    }

    [Fact]
    public void Match_rules_goals_pause_time_and_points()
    {
        Start(new RuleSet { GoalsToWin = 5, ResetAfterGoalDelay = 2, PointsPerGoal = 3 }, "host", "frame", "match");
        // With MatchSeconds unset, the match keeps 600 seconds remaining.
        Assert.Equal((5, 2f, 600f), (Match.goalsRequired, Match.resetAfterGoalDelay, Match.MatchSecondsRemaining.Value));
        Mod.Local.MatchSeconds = 120;
        Run("frame");
        Match.StartMatchTimerCountdown();
        Assert.Equal(120f, Match.MatchSecondsRemaining.Value);
        Run("wait 1");
        // Calling the countdown start again after one second reads 119 within 0.01, so the second
        // call does not reset the clock to the full 120.
        Match.StartMatchTimerCountdown();
        Assert.Equal(119f, Match.MatchSecondsRemaining.Value, 0.01f);
        // The goal home command credits Away with 3 points, the PointsPerGoal value.
        Run("goal home");
        Assert.Equal(3, Match.Score[TeamType.Away]);
    }

    [Fact]
    public void Arena_walls_from_the_layout_for_host_and_client()
    {
        // One line of two points at x = 10, running from z = 10 to z = -10 in the Arena scene.
        var layout = new WallLayout { Scene = "Arena", Lines = { new() { new[] { 10f, 0f, 10f }, new[] { 10f, 0f, -10f } } } };
        Start(new RuleSet { ArenaWalls = true }, "host", "frame");
        layout.Save();
        Run("match", "wait 0.3");
        Assert.Equal(2, Walls.Count);
        // Walls sit on the ground layer, and the host publishes the layout under the walls lobby
        // key.
        Assert.All(Walls, w => Assert.Equal(Host.GroundLayer, w.gameObject.layer));
        Assert.Equal(layout.ToJson(false), Lobby.Current.GetData(ArenaWalls.LobbyKey));
        // Clearing ArenaWalls removes the built walls within the next 0.3 seconds.
        Mod.Local.ArenaWalls = null;
        Run("wait 0.3");
        Assert.Empty(Walls);

        Start(new RuleSet { ArenaWalls = true, WallsNotWalkable = true }, "host", "frame");
        layout.Save();
        Run("match", "wait 0.3");
        Assert.Equal(2, Walls.Count);
        // Non-walkable walls are expected on an unnamed layer of index 8 or above, with a
        // zero-friction material.
        Assert.All(Walls, w => Assert.True(w.gameObject.layer >= 8 && LayerMask.LayerToName(w.gameObject.layer) == "" && w.sharedMaterial.dynamicFriction == 0f));

        layout.Mirror = 2;
        // On a client, Mirror 2 doubles the two walls to four; a layout naming another scene
        // removes them.
        Start(new RuleSet(), "join Bob", "hostdata bbmr.rules {\"ArenaWalls\":true}", "hostdata bbmr.walls " + layout.ToJson(false), "match", "wait 0.3");
        Assert.Equal(4, Walls.Count);
        layout.Scene = "Other";
        Run("hostdata bbmr.walls " + layout.ToJson(false), "wait 0.3");
        Assert.Empty(Walls);
    }

    [Fact]
    public void Wall_editor_places_saves_and_deletes()
    {
        string file = WallLayout.PathFor("Arena");
        Start(new RuleSet(), "host", "key f7", "frame");
        // F7 outside a match leaves the editor closed and shows a hint to start a match.
        Assert.False(UI.WallEditor.Open);
        Assert.Contains("Wall editor: start a match", OnScreen);

        // Aimed points are stored with y = 0, so aiming at 10 10 records (10, 0, 10).
        Run("match", "key f7", "frame", "aim 10 10", "key f8", "frame", "aim 10 -10", "key f8", "frame");
        Assert.Contains("Points: 2", OnScreen);
        Run("key f7", "frame");
        Assert.Equal(new[] { 10f, 0f, 10f, 10f, 0f, -10f }, WallLayout.FromJson(File.ReadAllText(file)).Lines.Single().SelectMany(p => p));

        // After F9 and one more point at -10 10, Insert sets the mirror mode, expected to be saved
        // as 2.
        Run("key f7", "frame", "key f9", "frame", "aim -10 10", "key f8", "frame", "key insert", "frame");
        Assert.Contains("Mirror: All 4 corners", OnScreen);
        // Home reaches the Infinite height setting; pressing End afterwards leaves a saved height
        // of 60.
        Run("key end", "frame", "key home", "frame");
        Assert.Contains("Height: Infinite", OnScreen);
        Run("key end", "frame", "key f7", "frame");
        WallLayout saved = WallLayout.FromJson(File.ReadAllText(file));
        Assert.Equal((2, 60f, -10f), (saved.Mirror, saved.Height, saved.Lines.Single()[1][0]));

        // Deleting twice and closing leaves the layout empty, and the file is removed.
        Run("key f7", "frame", "key delete", "frame", "key delete", "frame", "key f7", "frame");
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void Unload_puts_every_asset_value_back()
    {
        Start(new RuleSet { DungMaxSize = 9, MergesPastMaxToExplode = 20, BeetleSpeedMult = 3, MatchSeconds = 60 }, "host", "frame");
        // Deinitializing the mod restores the base asset values 5, 3, 8 and 600.
        Host.Mod.OnDeinitializeMelon();
        DungBallDataSO dung = Host.All<DungBallDataSO>().First();
        Assert.Equal((5, 3), (dung.MaxSize, dung.NumRequiredBallsPastMaxToExplode));
        Assert.Equal(8f, Host.All<BeetleStatsSO>().First().Data.MoveSpeed);
        Assert.Equal(600, Host.All<GameModeSO>().First().MatchDuration);
    }
}
