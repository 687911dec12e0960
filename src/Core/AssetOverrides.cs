/*
 * Changes shared game data assets for dung balls, beetle stats and match-mode duration to follow a
 * rule set. It records each touched value's original the first time that value is seen, so it can
 * be written back later. Apply first restores and forgets everything, then walks every loaded
 * asset of each type, keyed by its native pointer plus a field name, and passes each value through
 * SetInt or SetFloat. Those helpers compute the target from the recorded original, so repeated
 * calls never stack multipliers. Host-only rules, the explosion threshold and match duration, are
 * skipped for other roles.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace BeetleballMatchRules.Core;

/// <summary>
/// Pokes the game's shared <see cref="ScriptableObject"/> data (dung balls, beetle stats,
/// match duration) and remembers the original values so they can be put back.
/// </summary>
public static class AssetOverrides
{
    /// <summary>
    /// One recorded value: the original as first seen, a setter that writes it back, and whether
    /// this class actually changed it.
    /// </summary>
    private sealed class Entry
    {
        public object Original = null!;
        public Action<object> Restore = null!;
        public bool Changed;
    }

    private static readonly Dictionary<string, Entry> Entries = new();

    /// <summary>
    /// Creates the entry only on first use of a key, so Original stays the value seen before any
    /// change until RestoreAll clears the dictionary.
    /// </summary>
    private static Entry EntryFor<T>(string key, Func<T> get, Action<T> set)
    {
        if (!Entries.TryGetValue(key, out var e))
        {
            e = new Entry { Original = get(), Restore = o => set((T)o) };
            Entries[key] = e;
        }
        return e;
    }

    private static void SetInt(string key, Func<int> get, Action<int> set, Func<int, int> change)
    {
        var e = EntryFor(key, get, set);
        // The target comes from the original, not the current value: with DungMaxSize unset the
        // change returns the original and nothing is written.
        var target = change((int)e.Original);
        if (get() == target) return;
        set(target);
        e.Changed = true;
    }

    private static void SetFloat(string key, Func<float> get, Action<float> set, Func<float, float> change)
    {
        var e = EntryFor(key, get, set);
        // Example: a BaseMass original of 2 with DungMassMult 1.5 gives 3; with the multiplier
        // unset it stays 2 and Changed stays false.
        var target = change((float)e.Original);
        if (Mathf.Approximately(get(), target)) return;
        set(target);
        e.Changed = true;
    }

    /// <summary>Puts back everything this class changed, from memory (no need to reload assets).</summary>
    public static void RestoreAll()
    {
        foreach (var e in Entries.Values)
            if (e.Changed)
            {
                // Failures are swallowed so that one asset which can no longer be written does not
                // block the others.
                try { e.Restore(e.Original); } catch { }
            }
        Entries.Clear();
    }

    /// <summary>Must be called on the main thread. Each piece is guarded so one odd asset can't stop the rest.</summary>
    public static void Apply(RuleSet? rules, Role role)
    {
        // Restoring first means each Apply starts from the game's own values, and a null rule set
        // or Role.None leaves everything restored.
        RestoreAll();
        if (rules == null || role == Role.None) return;
        var host = role == Role.Host;

        Guard("dung data", () =>
        {
            foreach (var so in All<DungBallDataSO>())
            {
                var key = so.Pointer.ToString();
                SetInt(key + ".MaxSize", () => so.MaxSize, v => so.MaxSize = v, o => rules.DungMaxSize ?? o);
                SetFloat(key + ".BaseMass", () => so.BaseMass, v => so.BaseMass = v,
                    o => o * (rules.DungMassMult ?? 1f));
                SetFloat(key + ".GravityMult", () => so.GravityMult, v => so.GravityMult = v,
                    o => o * (rules.DungGravityMult ?? 1f));
                // IndestructibleDung takes precedence over MergesPastMaxToExplode by demanding 999
                // extra merges.
                if (host)
                    SetInt(key + ".Explode", () => so.NumRequiredBallsPastMaxToExplode,
                        v => so.NumRequiredBallsPastMaxToExplode = v,
                        o => rules.IndestructibleDung == true ? 999 : rules.MergesPastMaxToExplode ?? o);
            }
        });

        Guard("beetle stats", () =>
        {
            foreach (var so in All<BeetleStatsSO>())
            {
                var key = so.Pointer.ToString();
                StatF(so, key + ".Move", d => d.MoveSpeed, (d, v) => d.MoveSpeed = v, rules.BeetleSpeedMult);
                StatF(so, key + ".Jump", d => d.JumpForce, (d, v) => d.JumpForce = v, rules.BeetleJumpMult);
                StatF(so, key + ".HeadbuttCD", d => d.HeadbuttCooldown, (d, v) => d.HeadbuttCooldown = v, rules.HeadbuttCooldownMult);
                StatF(so, key + ".ShootMin", d => d.ShootBallForceMinSize, (d, v) => d.ShootBallForceMinSize = v, rules.ShotPowerMult);
                StatF(so, key + ".ShootMax", d => d.ShootBallForceMaxSize, (d, v) => d.ShootBallForceMaxSize = v, rules.ShotPowerMult);
            }
        });

        if (!host) return; // the duration is the host's alone

        Guard("match duration", () =>
        {
            foreach (var so in All<GameModeSO>())
                if (so.Type == GameMode.Match)
                    SetInt(so.Pointer.ToString() + ".MatchDuration",
                        () => so.MatchDuration, v => so.MatchDuration = v,
                        o => rules.MatchSeconds ?? o);
        });
    }

    private static void StatF(BeetleStatsSO so, string key, Func<BeetleStats, float> get,
        Action<BeetleStats, float> set, float? mult)
    {
        // An unset multiplier creates no entry at all, so that stat is neither written nor
        // restored.
        if (mult == null) return;
        SetFloat(key, () => get(so.Data), v =>
        {
            var d = so.Data;
            set(d, v);
            so.Data = d; // store it back (structs can't be changed in place)
        }, o => o * mult.Value);
    }

    private static void Guard(string what, Action a)
    {
        try { a(); }
        catch (Exception ex) { Mod.Log.Warning($"[assets] {what} failed: {ex.Message}"); }
    }

    internal static T[] All<T>() where T : Il2CppSystem.Object
    {
        // FindObjectsOfTypeAll also returns assets that are not part of an active scene; TryCast
        // drops any object that does not convert to T.
        var arr = Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>());
        var list = new List<T>(arr.Length);
        foreach (var o in arr)
        {
            var c = o.TryCast<T>();
            if (c != null) list.Add(c);
        }
        return list.ToArray();
    }
}
