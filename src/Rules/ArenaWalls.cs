using System;
using BeetleballMatchRules.Core;
using Il2Cpp;
using UnityEngine;

namespace BeetleballMatchRules.Rules;

/// <summary>
/// The per-map glass walls in a match. The host publishes its layout for the current map in
/// the lobby data, and clients read it from there.
/// </summary>
public static class ArenaWalls
{
    const string RootName = "BBMR_ArenaWalls";
    /// <summary>Host-coords JSON of the arena's current layout (its own, a default, or none).</summary>
    public const string LobbyKey = "bbmr.walls";

    static GameObject _root;
    /// <summary>
    /// Pointer of what the walls were last built for; zero means rebuild.
    /// </summary>
    static nint _builtFor;
    static float _next;
    static string _published;

    static Material _glass, _rim, _faint;
    public static Material Glass => Alive(_glass)
        ? _glass : _glass = WallLayout.MakeMaterial(new Color(0.65f, 0.9f, 1f, 0.12f));
    public static Material Rim => Alive(_rim)
        ? _rim : _rim = WallLayout.MakeMaterial(new Color(0.75f, 0.95f, 1f, 0.5f));
    public static Material Faint => Alive(_faint)
        ? _faint : _faint = WallLayout.MakeMaterial(new Color(0.65f, 0.9f, 1f, 0.05f));
    static bool Alive(Material m) => m != null && !m.WasCollected;

    /// <summary>Remove the walls so they are rebuilt, and publish the layout again.</summary>
    public static void Invalidate()
    {
        Remove();
        _builtFor = IntPtr.Zero;
        // Clearing the cache forces PublishLayout to write the data again, even when the JSON is
        // unchanged.
        _published = null;  // republish: the lobby may be new
    }

    /// <summary>
    /// A few times a second: the host publishes its layout; walls stand while a match runs with
    /// "Glass walls" on in the rules in force and the editor closed, built once per match and
    /// again after Invalidate or, on a client, when the host's layout changes.
    /// </summary>
    public static void Tick()
    {
        if (Time.unscaledTime < _next)
            return;
        _next = Time.unscaledTime + 0.25f;
        if (Session.Role == Role.Host)
            PublishLayout();

        MatchStateController match = MatchStateController.Instance;
        RuleSet rules = Session.Active;
        if (match == null || rules?.ArenaWalls != true || UI.WallEditor.Open)
        {
            Remove();
            return;
        }

        WallLayout layout = null;
        if (Session.Role == Role.Client)
        {
            TryReadHostLayout(out layout);
            string seen = layout?.ToJson(false) ?? "";
            // On a client the cache holds the host's layout the walls were built from.
            if (seen != _published)
            {
                _published = seen;
                _builtFor = IntPtr.Zero;
            }
        }

        nint id = match.Pointer;
        if (_builtFor == id)
            return;
        Remove();
        _builtFor = id;
        if (Session.Role != Role.Client)
            layout = WallLayout.Load(Mod.CurrentScene);
        if (layout == null || layout.IsEmpty)
            return;

        _root = new GameObject(RootName);
        (int layer, PhysicsMaterial surface) = WallLayout.WallPhysics(rules.WallsNotWalkable == true);
        foreach ((Vector3 a, Vector3 b) in layout.Segments(match))
            WallLayout.AddWall(_root.transform, a, b, layout.Height, layer, Glass, Rim, Faint, true, surface);
        Mod.Log.Msg($"[walls] {_root.transform.childCount} pieces for {Mod.CurrentScene}");
    }

    static void Remove()
    {
        if (_root != null && !_root.WasCollected)
            UnityEngine.Object.Destroy(_root);
        _root = null;
    }

    // --- Lobby data: the host's walls for the scene, for every client ----------------------

    /// <summary>Host: publish this map's walls (own file or scene default) so clients show them.</summary>
    static void PublishLayout()
    {
        // With no saved file, an empty layout is published, so clients drop walls left over from
        // an earlier map.
        WallLayout l = WallLayout.Load(Mod.CurrentScene) ?? new WallLayout { Scene = Mod.CurrentScene };
        string json = l.ToJson(false);
        // Skips the lobby write when nothing changed since the last publish.
        if (json == _published)
            return;
        try
        {
            Session.CurrentLobby?.SetData(LobbyKey, json);
            // Only recorded after SetData returns, so a failed or thrown write is tried again next
            // time.
            _published = json;
        }
        catch (Exception ex)
        {
            Mod.Log.Warning("[walls] publish failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Client: the host's walls for THIS scene; a stale layout from another map is rejected by
    /// the scene name.
    /// </summary>
    static bool TryReadHostLayout(out WallLayout layout)
    {
        layout = null;
        try
        {
            WallLayout l = WallLayout.FromJson(Session.CurrentLobby?.GetData(LobbyKey));
            // Missing, unparsable or other-map data all come back as false.
            if (l == null || l.Scene != Mod.CurrentScene)
                return false;
            layout = l;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
