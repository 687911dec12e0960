using System;
using BeetleballMatchRules.Core;
using Il2Cpp;
using UnityEngine;

namespace BeetleballMatchRules.Rules;

/// <summary>
/// Dung rules. All host side: the host simulates the balls and the network spawner replicates
/// whatever the host's game instances create, so changing them where balls are spawned makes it
/// true for everyone. Clients are deliberately untouched here: whatever a client did locally
/// would be immediately overwritten by the host's state.
/// </summary>
public static class DungPatches
{
    /// <summary>
    /// Reentrancy flags: set around the game's calls so SpawnPrefix and SpawnPostfix know what
    /// caused the spawn.
    /// </summary>
    static bool _inBunny;
    static bool _inStartingBalls;
    static bool _spawningExtras;
    static bool _kickoffSpawn;
    static TeamType _singleBallTeam;
    static int _singleBallFrame = -1;
    static int _centerBallFrame = -1;
    static nint _singleBallMatch;
    static TeamType _scoredOn;

    // ---- Registration ----

    public static void Register(Patcher p)
    {
        // Called from BunnySpawner.Update: gone when that toggle is off, faster when we say so.
        p.Prefix(typeof(BunnySpawner), nameof(BunnySpawner.SpawnBunnyAndUpdateTime), nameof(BunnySpawnPrefix), typeof(DungPatches));

        p.Prefix(typeof(BunnyPathJumper), nameof(BunnyPathJumper.Update), nameof(BunnyUpdatePrefix), typeof(DungPatches));
        p.Postfix(typeof(BunnyPathJumper), nameof(BunnyPathJumper.Update), nameof(BunnyUpdatePostfix), typeof(DungPatches));

        p.Prefix(typeof(MatchStateController), nameof(MatchStateController.SpawnStartingBallsAtTeam), nameof(StartingPrefix), typeof(DungPatches));
        p.Postfix(typeof(MatchStateController), nameof(MatchStateController.SpawnStartingBallsAtTeam), nameof(StartingPostfix), typeof(DungPatches));

        p.Prefix(typeof(NetworkPrefabSpawner), nameof(NetworkPrefabSpawner.SpawnDungBallAsServer), nameof(SpawnPrefix), typeof(DungPatches));
        p.Postfix(typeof(NetworkPrefabSpawner), nameof(NetworkPrefabSpawner.SpawnDungBallAsServer), nameof(SpawnPostfix), typeof(DungPatches));

        p.Prefix(typeof(DungBall), nameof(DungBall.IncrementSize_ServerRpc), nameof(IncrementSizePrefix), typeof(DungPatches));

        p.Prefix(typeof(MatchStateController), nameof(MatchStateController.BallEnteredGoalHandler), nameof(GoalPrefix), typeof(DungPatches));
    }

    public static void ResetFlags()
    {
        // Defaults for an inactive mod; harmless, and means no stale state across matches.
        _inBunny = false;
        _inStartingBalls = false;
        _spawningExtras = false;
        _kickoffSpawn = false;
    }

    // ---- Prefixes / postfixes ----

    public static bool BunnySpawnPrefix(BunnySpawner __instance)
    {
        RuleSet rs = Session.Active;
        // Unchanged game behaviour unless the host's rules apply.
        if (!Session.HostRules)
            return true;
        // Skipping the original stops this spawn and its timer update.
        if (rs.BunniesEnabled == false)
            return false;
        if (rs.BunnyInterval is { } interval) __instance.spawnInterval = interval;
        if (rs.BunnyIntervalSuddenDeath is { } fast) __instance.spawnIntervalSuddenDeath = fast;
        return true;
    }

    public static void BunnyUpdatePrefix() => _inBunny = true;
    public static void BunnyUpdatePostfix() => _inBunny = false;

    public static bool StartingPrefix(MatchStateController __instance, TeamType team)
    {
        // Set before the host check so the matching postfix always clears it.
        _inStartingBalls = true;
        if (!Session.HostRules)
            return true;
        if (Session.Active.StartingBallsPerTeam == 0)
            return false;
        // Returning false skips this team's starting balls; only the team SingleBallTeam picks
        // keeps its spawn.
        if (Session.Active.SingleStartingBall is { } single && single > 0)
            return team == SingleBallTeam(__instance, single);   // one ball, at the first team asked
        return true;
    }

    /// <summary>
    /// The team that keeps its kickoff ball under "only one kickoff ball", asked once per team in
    /// the same kickoff frame and answering both the same. A match's first kickoff answers None
    /// (the ball goes to the center); later ones alternate sides (mode 1) or go to the team that
    /// was just scored on (mode 2).
    /// </summary>
    static TeamType SingleBallTeam(MatchStateController match, int mode)
    {
        if (_singleBallFrame == Time.frameCount)
            return _singleBallTeam;
        _singleBallFrame = Time.frameCount;
        nint id = match.Pointer;
        if (_singleBallMatch != id)
        {
            _singleBallMatch = id;
            _scoredOn = TeamType.None;
            _singleBallTeam = TeamType.None;
        }
        else if (mode == 2 && _scoredOn != TeamType.None)
            _singleBallTeam = _scoredOn;
        else
            _singleBallTeam = _singleBallTeam == TeamType.Home ? TeamType.Away : TeamType.Home;
        return _singleBallTeam;
    }

    /// <summary>Remembers whose goal the ball entered: that team was scored on.</summary>
    public static void GoalPrefix(TeamType team) => _scoredOn = team;

    /// <summary>
    /// The ball size for a starting ball (any of them): full grown when that toggle is active,
    /// otherwise the dial value, otherwise the game's rule (smallest).
    /// </summary>
    static int StartingSize()
    {
        RuleSet rs = Session.Active;
        return rs.StartFullGrown == true ? CurrentMaxSize() : (rs.StartingBallSize ?? 1);
    }

    /// <summary>
    /// Where a neutral ball goes: the map's own sudden death spot when the map has one,
    /// otherwise a little above the midpoint between the two goals.
    /// </summary>
    static Vector3 NeutralSpot(MatchStateController match, int size)
    {
        try
        {
            if (match.MapInitializer?.GetSuddenDeathStartingBallSpawnPoint() is { } spawnPoint
                && spawnPoint != Vector3.zero)
                return spawnPoint;
        }
        catch (Exception ex) { Mod.Log.Warning("[dung] neutral spot lookup failed: " + ex.Message); }
        return (match.GetGoalPosition(TeamType.Home) + match.GetGoalPosition(TeamType.Away)) * 0.5f
            + Vector3.up * (2f + ScaleFor(size) * 0.5f);
    }

    /// <summary>One ball nobody's side: used by both the single kickoff ball and the center ball.</summary>
    static void SpawnNeutral(MatchStateController match, int size, string what)
    {
        try
        {
            Vector3 spot = NeutralSpot(match, size);
            // With this set, SpawnPrefix leaves the given size alone and SpawnPostfix adds no
            // copies.
            _spawningExtras = true;
            _kickoffSpawn = true;   // the kickoff freeze applies to this spawn too
            NetworkPrefabSpawner.Instance.SpawnDungBallAsServer(spot, Vector3.zero, size, 0UL, 0f, 0f, 0f);
            Mod.Log.Msg($"[dung] {what} size {size} at {spot}");
        }
        catch (Exception ex) { Mod.Log.Warning($"[dung] {what} failed: " + ex.Message); }
        finally { _spawningExtras = false; _kickoffSpawn = false; }
    }

    public static void StartingPostfix(MatchStateController __instance)
    {
        _inStartingBalls = false;
        if (!Session.HostRules)
            return;

        // Runs once per team in the same frame: the neutral balls are spawned only once.
        if (_centerBallFrame == Time.frameCount)
            return;
        _centerBallFrame = Time.frameCount;

        // Neutral balls, outside anyone's goal. Not dependent on the per-side toggle: they're
        // extra balls, not attached to a team.
        RuleSet rs = Session.Active;
        if (rs.SingleStartingBall is { } single && single > 0
            && _singleBallTeam == TeamType.None && _singleBallFrame == Time.frameCount)
            SpawnNeutral(__instance, StartingSize(), "neutral kickoff ball");
        if (rs.CenterBallSize is { } center && center > 0)
            SpawnNeutral(__instance, center, "center ball");
    }

    /// <summary>
    /// The size of bunny drops and starting balls; the mod's own extra spawns keep the size they
    /// were given.
    /// </summary>
    public static void SpawnPrefix(ref int size)
    {
        if (!Session.HostRules || _spawningExtras)
            return;
        RuleSet rs = Session.Active;
        // The bunny check comes first, so a drop during starting balls takes the drop size.
        if (_inBunny && rs.DropSize is { } drop)
            size = drop;
        else if (_inStartingBalls && rs.StartFullGrown == true)
            size = CurrentMaxSize();    // every starting ball grows to the active max (ball limit dial included)
        else if (_inStartingBalls && rs.StartingBallSize is { } start)
            size = start;
    }

    public static void SpawnPostfix(NetworkPrefabSpawner __instance, DungBall __result,
        Vector3 pos, Vector3 force, int size, ulong ownerClientId)
    {
        if (!Session.HostRules)
            return;
        RuleSet rs = Session.Active;

        if (_inStartingBalls || _kickoffSpawn)
        {
            // Freeze the kickoff balls in place when that rule is on.
            if (rs.FreezeKickoffBall == true && __result != null)
                KickoffFreeze.Freeze(__result, _spawningExtras && _inStartingBalls ? 1.5f : 0f);
        }
        // Copies and neutral balls never spawn copies of their own, which stops the recursion
        // through this postfix.
        if (_spawningExtras)
            return;

        // The setting counts the total, so one less is spawned: DungPerDrop 3 gives 2 copies.
        int extra = _inBunny
            ? (rs.DungPerDrop ?? 1) - 1
            : _inStartingBalls ? (rs.StartingBallsPerTeam ?? 1) - 1 : 0;
        if (extra <= 0)
            return;

        _spawningExtras = true;
        try
        {
            // Enough distance that the copies' colliders (sized by their own, possibly bigger, scale) don't interpenetrate.
            float offset = ScaleFor(size) * 1.3f + 1f;
            for (int i = 0; i < extra; i++)
            {
                // The copies spread evenly round the circle with up to 0.3 rad of jitter; for 2
                // copies, near 120 and 240 degrees.
                float angle = (i + 1) * Mathf.PI * 2f / (extra + 1) + UnityEngine.Random.Range(-0.3f, 0.3f);
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 edgeForce = force + dir * UnityEngine.Random.Range(6f, 12f) + Vector3.up * 4f;
                __instance.SpawnDungBallAsServer(pos + dir * offset, edgeForce, size, ownerClientId, 0f, 1.5f, 0f);
            }
        }
        catch (Exception ex)
        {
            Mod.Log.Warning("[dung] extra spawn failed: " + ex.Message);
        }
        finally
        {
            _spawningExtras = false;
        }
    }

    public static void IncrementSizePrefix(DungBall __instance, ref int increment)
    {
        if (!Session.HostRules || Session.Active.IndestructibleDung != true || increment <= 0)
            return;
        // Cap the growth at the max size.
        increment = Math.Max(0, Math.Min(increment, CurrentMaxSize() - __instance.Size));
    }

    // ---- Game data ----

    /// <summary>
    /// The effective max size for this match: the rule's value when set, otherwise the game's
    /// own.
    /// </summary>
    static int CurrentMaxSize()
    {
        if (Session.Active?.DungMaxSize is { } cap)
            return cap;
        // Uses 5 when there is no data asset.
        return Data?.MaxSize ?? 5;
    }

    static DungBallDataSO Data
    {
        // Cached while the instance lives; prefers the asset named Data_DungBall.
        get
        {
            if (_data != null && !_data.WasCollected)
                return _data;
            _data = null;
            foreach (DungBallDataSO d in AssetOverrides.All<DungBallDataSO>())
                if (_data == null || d.name == "Data_DungBall")
                    _data = d;
            return _data;
        }
    }
    static DungBallDataSO _data;

    static float ScaleFor(int size)
    {
        DungBallDataSO data = Data;
        // No data asset gives a rough scale of 1.5 plus the size.
        if (data == null)
            return 1.5f + size;
        // Max at least 2, so the divisor below is never zero.
        int maxSize = Math.Max(2, CurrentMaxSize());
        // Size 1 maps to MinLocalScale and the max size to MaxLocalScale; sizes past the max are
        // clamped.
        return Mathf.Lerp(data.MinLocalScale, data.MaxLocalScale, Mathf.Clamp01((size - 1f) / (maxSize - 1f)));
    }
}
