/*
 * Stores named rule sets as JSON files in a user-data folder, seeding it with built-in presets,
 * listing, loading and saving them, and finding which preset equals a given rule set. Loading runs
 * Sanitize, so hand-edited files come back clamped into each rule's limits. FindMatching compares
 * compact JSON text and reuses its answer for a short while. File names beginning with an
 * underscore are kept out of the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader.Utils;

namespace BeetleballMatchRules.Core;

/// <summary>
/// Named rule sets are saved as JSON files in <c>UserData/MatchRules/*.json</c>.
/// </summary>
public static class PresetStore
{
    public static readonly string Folder = Path.Combine(MelonEnvironment.UserDataDirectory, "MatchRules");

    /// <summary>
    /// Factories rather than instances, so each call builds a fresh RuleSet; Vanilla leaves every
    /// rule unset.
    /// </summary>
    private static readonly Dictionary<string, Func<RuleSet>> BuiltIn = new()
    {
        ["Vanilla"] = () => new RuleSet(),
        ["Dung Frenzy"] = () => new RuleSet
        {
            BunnyInterval = 5, BunnyIntervalSuddenDeath = 4, DungPerDrop = 3, StartingBallsPerTeam = 3,
        },
        ["Indestructible"] = () => new RuleSet { IndestructibleDung = true },
        ["Mega Merge"] = () => new RuleSet
        {
            MergesPastMaxToExplode = 10, DropSize = 2, StartingBallSize = 3,
        },
        ["Tanky Dung"] = () => new RuleSet { MergesPastMaxToExplode = 8 },
        ["No Bunnies"] = () => new RuleSet { BunniesEnabled = false, StartingBallsPerTeam = 3 },
        ["Competitive"] = () => new RuleSet
        {
            SingleStartingBall = 2,
            StartFullGrown = true,
            FreezeKickoffBall = true,
            IndestructibleDung = true,
            BunniesEnabled = false,
            ArenaWalls = true,
            WallsNotWalkable = true,
        },
        ["Full Grown Kickoff"] = () => new RuleSet
        {
            StartFullGrown = true,
        },
        ["Center Showdown"] = () => new RuleSet { StartingBallsPerTeam = 0, CenterBallSize = 5 },
        ["Quick Match"] = () => new RuleSet { MatchSeconds = 180, GoalsToWin = 2, ResetAfterGoalDelay = 2 },
        ["Marathon"] = () => new RuleSet { MatchSeconds = 1800, GoalsToWin = 10 },
    };

    public static void EnsureFolder()
    {
        Directory.CreateDirectory(Folder);
        foreach (var (name, make) in BuiltIn)
        {
            var path = PathFor(name);
            // Only missing files are written, so a user's edits to a built-in preset survive later
            // runs, and a deleted built-in comes back.
            if (!File.Exists(path))
                File.WriteAllText(path, make().ToJson());
        }
    }

    private static string CurrentPath => Path.Combine(Folder, "_current.json");

    private static string PathFor(string name) => Path.Combine(Folder, name + ".json");

    /// <summary>Every saved preset: Vanilla and Competitive first, then the rest by name.</summary>
    public static List<string> List()
    {
        if (!Directory.Exists(Folder)) return new List<string>();
        // Vanilla sorts first and Competitive second; every other name follows alphabetically.
        int GroupOf(string n) => n == "Vanilla" ? 0 : n == "Competitive" ? 1 : 2;
        // Underscore-prefixed files such as _current.json are hidden from the list.
        return Directory.GetFiles(Folder, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(n => !n.StartsWith("_"))
            .OrderBy(GroupOf)
            .ThenBy(n => n)
            .ToList();
    }

    private static string? _matchJson;
    private static string? _matchName;
    private static float _matchTime;

    /// <summary>
    /// The preset (if any) whose values exactly match these rules. The answer is cached
    /// for two seconds so we don't re-read the folder on every frame.
    /// </summary>
    public static string? FindMatching(RuleSet? rules)
    {
        if (rules == null) return null;
        var json = rules.ToJson(indented: false);
        // The cached answer is reused only while the rules serialize to the same text and less
        // than two seconds of unscaled time have passed, so pausing or changing the time scale
        // does not stretch the cache.
        if (json == _matchJson && UnityEngine.Time.unscaledTime - _matchTime < 2f) return _matchName;
        _matchJson = json;
        _matchTime = UnityEngine.Time.unscaledTime;
        _matchName = null;
        foreach (var name in List())
        {
            // Presets that fail to read or parse are skipped, and the first match in List order
            // wins.
            try { if (Load(name).ToJson(indented: false) == json) { _matchName = name; break; } }
            catch { }
        }
        return _matchName;
    }

    /// <summary>Reads a saved preset.</summary>
    public static RuleSet Load(string name)
        => RuleSet.FromJson(File.ReadAllText(PathFor(name))).Sanitize();

    /// <summary>Saves the rules as a new numbered preset.</summary>
    public static string SaveNew(RuleSet rules)
    {
        // Takes the lowest free number: with My Rules 1 and My Rules 3 on disk, this returns My
        // Rules 2.
        int i = 1;
        while (File.Exists(PathFor("My Rules " + i))) i++;
        var name = "My Rules " + i;
        File.WriteAllText(PathFor(name), rules.ToJson());
        return name;
    }

    /// <summary>Removes the old _current.json file if it is still there.</summary>
    public static void DeleteLegacyCurrent()
    {
        try { if (File.Exists(CurrentPath)) File.Delete(CurrentPath); }
        catch (Exception e) { Mod.Log.Warning("Could not remove _current.json: " + e.Message); }
    }
}
