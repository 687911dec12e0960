using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BeetleballMatchRules.Rules;
using Il2Cpp;
using MelonLoader;

namespace BeetleballMatchRules.Core;

/// <summary>
/// Where this player stands (offline, hosting a room, a guest in one) and which rules are in
/// force: the host publishes its rules to the lobby, a guest reads them from there.
/// </summary>
public static class Session
{
    /// <summary>The host's rules as compact JSON, beside ArenaWalls' layout.</summary>
    private const string RulesKey = "bbmr.rules";
    /// <summary>Each member's mod version, in their own member data.</summary>
    private const string VersionKey = "bbmr.version";

    private static readonly string Version = typeof(Mod).Assembly.GetCustomAttribute<MelonInfoAttribute>()!.Version;

    public sealed record MemberStatus(string Name, string Version);

    public static Role Role { get; private set; }
    public static Lobby? CurrentLobby => Lobby.Current;

    /// <summary>Client: the host's rules; a new instance only when what the host published changes.</summary>
    public static RuleSet? Received { get; private set; }

    /// <summary>The rules in force: your own as host, the host's as a guest, none otherwise.</summary>
    public static RuleSet? Active => Role == Role.Host ? _local : Role == Role.Client ? Received : null;

    /// <summary>This player hosts, so the host-side rules run here.</summary>
    public static bool HostRules => Role == Role.Host;

    private static RuleSet? _local;
    private static string? _receivedJson;
    private static bool _reapply = true;
    private static Role _appliedRole;
    private static string? _appliedJson;

    /// <summary>The next Tick applies the rules again.</summary>
    public static void ForceReapply() => _reapply = true;

    public static void Tick(RuleSet local)
    {
        _local = local;
        Lobby? lobby = CurrentLobby;
        Role = lobby != null ? (lobby.IsOwner ? Role.Host : Role.Client)
            : MatchStateController.Instance != null ? Role.Solo : Role.None;

        if (lobby != null && lobby.GetMemberData(Lobby.LocalPlayer, VersionKey) != Version)
            lobby.SetMemberData(VersionKey, Version);
        ReadReceived(Role == Role.Client ? lobby!.GetData(RulesKey) : "");
        string? json = Active?.ToJson(false);
        if (Role == Role.Host && lobby!.GetData(RulesKey) != json)
            lobby.SetData(RulesKey, json!);

        if (!_reapply && Role == _appliedRole && json == _appliedJson)
            return;
        _reapply = false;
        _appliedRole = Role;
        _appliedJson = json;
        AssetOverrides.Apply(Active, Role);
        // Walls built under the old rules are rebuilt under the new ones.
        ArenaWalls.Invalidate();
    }

    private static void ReadReceived(string json)
    {
        if (json == _receivedJson)
            return;
        _receivedJson = json;
        Received = null;
        // Nothing published: the host doesn't run the mod.
        if (json == "")
            return;
        try { Received = RuleSet.FromJson(json).Sanitize(); }
        catch (Exception e) { Mod.Log.Warning("[session] could not read the host's rules: " + e.Message); }
    }

    /// <summary>Every member of the lobby with the mod version they published ("" without the mod).</summary>
    public static List<MemberStatus> Members()
    {
        Lobby? lobby = CurrentLobby;
        if (lobby == null) return new List<MemberStatus>();
        return lobby.Members.Select(m => new MemberStatus(m, lobby.GetMemberData(m, VersionKey))).ToList();
    }
}
