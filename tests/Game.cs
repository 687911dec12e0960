using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BeetleballMatchRules.Core;
using BeetleballMatchRules.Rules;
using GameHost;
using Il2Cpp;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeetleballMatchRules.Tests;

/// <summary>The mod loaded once in the host program, over a UserData folder laid out beforehand.</summary>
public static class Game
{
    public static readonly string Presets = Path.Combine(AppContext.BaseDirectory, "UserData", "MatchRules");
    public static readonly string LoadLog;

    static Game()
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        if (Directory.Exists("UserData")) Directory.Delete("UserData", true);
        Directory.CreateDirectory(Presets);
        File.WriteAllText(Path.Combine(Presets, "_current.json"), "{}");
        File.WriteAllText(Path.Combine(Presets, "Tanky Dung.json"), "{\"MergesPastMaxToExplode\": 20}");
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        Host.Load();
        Console.SetOut(console);
        LoadLog = log.ToString();
    }

    /// <summary>Commands for the host program, one per line as a user types them.</summary>
    public static void Run(params string[] lines)
    {
        foreach (string line in lines) Host.Run(line);
    }

    /// <summary>A fresh arena out of any lobby, with the given local rules and no saved walls, then the commands.</summary>
    public static void Start(RuleSet rules, params string[] lines)
    {
        if (UI.RulesMenu.Open) Run("key f6", "frame");
        Run("leave");
        Mod.Local = rules;
        if (Directory.Exists(WallLayout.Folder)) Directory.Delete(WallLayout.Folder, true);
        Run("scene Arena", "frame");
        Run(lines);
    }

    /// <summary>The text drawn on screen last frame, without its rich-text tags.</summary>
    public static string OnScreen => Regex.Replace(string.Join("\n", GUI.Drawn), "<[^>]+>", "");

    /// <summary>The menu on the named tab, with its first row selected.</summary>
    public static void Tab(string name)
    {
        do Run("key e", "frame");
        while (!OnScreen.Contains($"[{name}]"));
    }

    public static List<DungBall> Balls => Host.Balls();
    public static MatchStateController Match => MatchStateController.Instance;

    public static List<BoxCollider> Walls => Host.Walls();
}
