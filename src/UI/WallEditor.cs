using System;
using System.Collections.Generic;
using BeetleballMatchRules.Core;
using BeetleballMatchRules.Rules;
using Il2Cpp;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BeetleballMatchRules.UI;

/// <summary>
/// In-match tool for placing arena walls (F7). Walls are drawn as glass cuboids between corners
/// placed by hand. You stand in the field, aim where the wall should go, and F8 drops a point.
/// A ghost shows the wall that would go between the last placed point and the crosshair, so you
/// see exactly what you'll get.
///
/// Points can be mirrored to other quadrants so a map only needs walls for a part of the pitch.
/// </summary>
public static class WallEditor
{
    /// <summary>
    /// Heights run from 2 up to 60 in steps of 2; one step past 60 stores 1000, which
    /// WallLayout.IsInfinite reports as Infinite.
    /// </summary>
    const float MinHeight = 2f;
    const float MaxHeight = 60f;  // above this the height becomes Infinite instead
    const float HeightStep = 2f;

    public static bool Open { get; private set; }

    static WallLayout _layout;      // the scene being edited
    static GameObject _preview;     // the walls as they will be built
    static GameObject _cursor;      // marker at the aimed spot
    static GameObject _ghost;       // preview of the segment that will be added next
    static Material _glass, _rim, _faint, _marker, _ghostMat;
    static Vector3? _aim;
    static string _flash;
    static float _flashUntil;
    static float _confirmClearUntil;

    /// <summary>
    /// Creates the material on first use and again if the native object has been collected, for
    /// example after a scene change, so a cached reference is never handed out dead.
    /// </summary>
    static Material Mat(ref Material m, Color c) =>
        m != null && !m.WasCollected ? m : m = WallLayout.MakeMaterial(c);
    static Material GlassMat => Mat(ref _glass, new Color(0.55f, 0.85f, 1f, 0.30f));
    static Material RimMat => Mat(ref _rim, new Color(0.75f, 0.95f, 1f, 0.8f));
    static Material FaintMat => Mat(ref _faint, new Color(0.55f, 0.85f, 1f, 0.12f));
    static Material MarkerMat => Mat(ref _marker, new Color(1f, 0.8f, 0.2f, 0.95f));
    static Material GhostMat => Mat(ref _ghostMat, new Color(1f, 0.85f, 0.3f, 0.20f));

    static void Flash(string text)
    {
        _flash = text;
        _flashUntil = Time.unscaledTime + 3f;
    }

    // ---- Called from MonoBehaviours ----

    public static void Update()
    {
        // No keyboard device means no input this frame, so the editor neither opens nor updates.
        Keyboard kb = Keyboard.current;
        if (kb == null)
            return;

        if (kb.f7Key.wasPressedThisFrame)
        {
            if (Open)
                Close();
            else
                TryOpen();
        }
        if (!Open)
            return;

        // The match is over: don't carry the editor across the results screen into the lobby.
        MatchStateController match = null;
        // Instance can throw when no match is loaded, so the lookup is wrapped and treated as no
        // match.
        try { match = MatchStateController.Instance; } catch { /* no match */ }
        // Also closes when the scene changed under the editor, so a layout is never saved under a
        // map other than the one it was drawn on.
        if (match == null || Mod.CurrentScene != _layout.Scene)
        {
            Close();
            return;
        }
        // Keys are ignored while the rules menu is open, but the editor stays open.
        if (RulesMenu.Open)
            return;   // clicking around the menu shouldn't place geometry

        _aim = Aim();
        // Fetched once here, so F8 and F10 act on the line that was current at the start of this
        // frame.
        List<float[]> line = CurrentLine();

        // Place a corner where you're aiming.
        if (kb.f8Key.wasPressedThisFrame)
        {
            if (_aim.HasValue)
            {
                // The aimed point is stored as a float triple with its height, not only x and z.
                line.Add(WallLayout.P(_aim.Value));
                Rebuild(match);
            }
            else
                Flash("Aim the crosshair at the ground first.");
        }
        // Undo the last corner, or step back onto the previous line.
        if (kb.f9Key.wasPressedThisFrame)
        {
            Undo();
            Rebuild(match);
        }
        // Finish a detached line (wall interrupted) or start a second closed shape
        // (goal pocket, walled-off half): the next corner begins a fresh shape.
        if (kb.f10Key.wasPressedThisFrame)
        {
            if (line.Count > 0)
            {
                // An empty trailing line is the marker for the next corner begins a fresh shape; a
                // second one is not added when the current line is already empty.
                _layout.Lines.Add(new List<float[]>());
                Flash("New wall line started.");
            }
            else
                Flash("This line is already empty: just place points.");
        }
        // Close the shape: connect the last corner back to the first without moving.
        if (kb.f11Key.wasPressedThisFrame)
            CloseShape(match);
        // Mirror to other quadrants.
        if (kb.insertKey.wasPressedThisFrame)
        {
            // Cycles 0, 1, 2, 0 through MirrorNames, so Mirror always indexes that array.
            _layout.Mirror = (_layout.Mirror + 1) % MirrorNames.Length;
            Rebuild(match);
            Flash($"Mirror: {MirrorNames[_layout.Mirror]}");
        }
        // Wall height: 2m steps up past 60m become Infinite (INF), step down leaves INF again.
        if (kb.homeKey.wasPressedThisFrame && !WallLayout.IsInfinite(_layout.Height))
        {
            // Example: 58 + 2 = 60 stays 60, while 60 + 2 = 62 is over MaxHeight and becomes 1000.
            _layout.Height = _layout.Height + HeightStep > MaxHeight ? WallLayout.Infinite
                : _layout.Height + HeightStep;
            Rebuild(match);
        }
        if (kb.endKey.wasPressedThisFrame)
        {
            // From Infinite it drops straight back to 60; otherwise it goes down by 2 but never
            // below 2.
            _layout.Height = WallLayout.IsInfinite(_layout.Height) ? MaxHeight
                : Mathf.Max(MinHeight, _layout.Height - HeightStep);
            Rebuild(match);
        }
        // Clear this map's walls (two presses so it can't happen by accident).
        if (kb.deleteKey.wasPressedThisFrame)
        {
            // The first press only arms a 3 second window; clearing needs a second press inside
            // it.
            if (Time.unscaledTime < _confirmClearUntil)
            {
                _layout.Lines.Clear();
                // One empty line is kept so CurrentLine and the next F8 have a line to add to.
                _layout.Lines.Add(new List<float[]>());
                Rebuild(match);
                Flash("All walls on this map removed.");
                // Disarms the window so a third press has to start the confirmation over.
                _confirmClearUntil = 0f;
            }
            else
            {
                _confirmClearUntil = Time.unscaledTime + 3f;
                Flash("Press Delete again to remove ALL walls on this map.");
            }
        }

        // Runs after the edits above, so the ghost starts at the corner just placed or undone.
        UpdateCursorAndGhost();
    }

    static void TryOpen()
    {
        MatchStateController match = null;
        try { match = MatchStateController.Instance; } catch { /* no match */ }
        if (match == null)
        {
            RulesMenu.Toast("Wall editor: start a match on the map you want to edit, then press F7.", 8f);
            return;
        }
        // Maps with no saved file start from an empty layout.
        _layout = WallLayout.Load(Mod.CurrentScene) ?? new WallLayout { Scene = Mod.CurrentScene };
        // Overwrites the name stored in the file so Save and the scene check in Update use the
        // current scene name.
        _layout.Scene = Mod.CurrentScene;   // the name the server actually reported

        // A map keeps one layout, but may hold several lines: new points start a fresh line
        // unless the last one is still empty.
        if (_layout.Lines.Count == 0 || _layout.Lines[^1].Count > 0)
            _layout.Lines.Add(new List<float[]>());
        Open = true;
        // Removes the play walls so they don't stand in the same place as the preview or get in
        // the way of aiming.
        ArenaWalls.Invalidate();    // the editor shows preview walls, not the play walls
        Rebuild(match);
        Mod.Log.Msg($"[wall-editor] editing {_layout.Scene}");
    }

    static void Close()
    {
        if (!Open)
            return;
        // Cleared before saving, so a failed save still leaves the editor closed and the previews
        // destroyed below.
        Open = false;
        try
        {
            // Empty lines were only ever pending next clicks: drop them before measuring.
            _layout.Lines.RemoveAll(l => l.Count == 0);
            if (_layout.IsEmpty)
            {
                // Removing the last piece of geometry has to remove the file too, or nothing
                // could ever take walls off a map.
                _layout.Delete();
                RulesMenu.Toast($"No walls on {_layout.Scene}.", 8f);
            }
            else
            {
                _layout.Save();
                RulesMenu.Toast($"Walls saved for {_layout.Scene}. They appear when \"Glass walls\" is On.", 8f);
            }
            Mod.Log.Msg($"[wall-editor] saved {_layout.Scene}: {_layout.Lines.Count} lines, " +
                $"mirror {_layout.Mirror}, height {_layout.Height}");
        }
        catch (Exception ex)
        {
            Mod.Log.Warning("[wall-editor] save failed: " + ex.Message);
        }
        // Runs whether or not the save succeeded.
        Destroy(ref _preview);
        Destroy(ref _cursor);
        Destroy(ref _ghost);
        ArenaWalls.Invalidate();    // play walls appear again on the next frame
    }

    static void Destroy(ref GameObject go)
    {
        // Skips objects whose native side is already gone; the field is cleared in every case.
        if (go != null && !go.WasCollected)
            UnityEngine.Object.Destroy(go);
        go = null;
    }

    // ---- Points ----

    static List<float[]> CurrentLine()
    {
        // Guarantees at least one line, so callers can always index the last one.
        if (_layout.Lines.Count == 0)
            _layout.Lines.Add(new List<float[]>());
        return _layout.Lines[^1];
    }

    /// <summary>
    /// Close the current shape by connecting its last corner back to the first, and open a fresh
    /// line.
    /// </summary>
    static void CloseShape(MatchStateController match)
    {
        List<float[]> line = CurrentLine();
        if (line.Count < 3)
        {
            Flash("Place at least 3 points before closing the shape.");
            return;
        }
        float[] first = line[0], last = line[^1];
        // Exact float comparison works here because a closing point is an exact clone of the first
        // point.
        if (first[0] == last[0] && first[1] == last[1] && first[2] == last[2])
        {
            Flash("This shape is already closed.");
            return;
        }
        // Cloned so that the last and first points are separate arrays and undoing or editing one
        // leaves the other alone.
        line.Add((float[])first.Clone());
        // The closed shape is finished; the next corner goes on a fresh line.
        _layout.Lines.Add(new List<float[]>());
        Rebuild(match);
        Flash("Shape closed. Place points to start a new wall line.");
    }

    /// <summary>
    /// With points on the current line, only the last point is removed; on an empty line, the line
    /// is dropped and the previous line loses its last point as well. The first line is never
    /// removed.
    /// </summary>
    static void Undo()
    {
        List<float[]> line = CurrentLine();
        if (line.Count > 0)
        {
            line.RemoveAt(line.Count - 1);
            return;
        }
        if (_layout.Lines.Count > 1)
        {
            _layout.Lines.RemoveAt(_layout.Lines.Count - 1);
            List<float[]> prev = CurrentLine();
            if (prev.Count > 0)
                prev.RemoveAt(prev.Count - 1);
        }
    }

    /// <summary>The ground under the crosshair, ignoring the walls being built.</summary>
    static Vector3? Aim()
    {
        Camera cam = Camera.main;
        if (cam == null)
            return null;
        Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        Vector3? best = null;
        float bestDist = float.MaxValue;
        // RaycastAll returns hits in no set order, so the nearest valid hit is chosen by hand.
        foreach (RaycastHit h in Physics.RaycastAll(ray, 500f, WallLayout.GroundMask()))
        {
            Collider c = h.collider;
            // Triggers and anything with a rigidbody, such as balls and players, are not ground.
            if (c == null || c.isTrigger || c.attachedRigidbody != null)
                continue;
            // Compared with null, the collected native state is not checked here.
            if (_preview != null && c.transform.IsChildOf(_preview.transform))
                continue;   // the walls being built are not the ground
            if (h.distance < bestDist)
            {
                bestDist = h.distance;
                best = h.point;
            }
        }
        return best;
    }

    // ---- Preview geometry ----

    /// <summary>Everything rebuilt from scratch: the set is small and edits are rare.</summary>
    static void Rebuild(MatchStateController match)
    {
        Destroy(ref _preview);
        // The preview is destroyed and recreated on every edit, so nothing from the old set
        // survives.
        _preview = new GameObject("BBMR_WallEditor");

        // Unwalkability and the mirrors are part of the preview: you should see what you'll
        // actually get, including what it does behind your back.
        RuleSet rs = Session.Active ?? Mod.Local;
        (int layer, PhysicsMaterial mat) = WallLayout.WallPhysics(rs.WallsNotWalkable == true);
        try
        {
            // Segments applies the mirror setting, so mirrored copies show up in the preview as
            // well.
            foreach ((Vector3 a, Vector3 b) in _layout.Segments(match))
                WallLayout.AddWall(_preview.transform, a, b, _layout.Height,
                    layer, GlassMat, RimMat, FaintMat, collide: true, mat);
        }
        catch (Exception ex)
        {
            // A failed wall still leaves the corner markers below, so the points can still be seen
            // and undone.
            Mod.Log.Warning("[wall-editor] preview failed: " + ex.Message);
        }

        // Corner markers, so you can see what you placed and where a line ends.
        foreach (List<float[]> line in _layout.Lines)
            foreach (float[] p in line)
                Marker(_preview.transform, WallLayout.V(p), new Vector3(0.8f, 3f, 0.8f));
    }

    static GameObject Marker(Transform parent, Vector3 groundPos, Vector3 size)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = "Marker";
        // The collider is removed so a marker is never hit by the aim raycast or by players.
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        if (parent != null)
            go.transform.SetParent(parent, false);
        // The cube is lifted by half its height so its base sits on the ground point.
        go.transform.position = groundPos + Vector3.up * (size.y * 0.5f);
        go.transform.localScale = size;
        WallLayout.Style(go, MarkerMat);
        return go;
    }

    /// <summary>
    /// The cursor marker and the ghost segment. The ghost goes from the last placed point to the
    /// aimed spot, with the same height as a real wall, so there are no surprises when you
    /// confirm the point.
    /// </summary>
    static void UpdateCursorAndGhost()
    {
        // The cursor has no parent, so Rebuild never destroys it; only Close does.
        if (_cursor == null || _cursor.WasCollected)
            _cursor = Marker(null, Vector3.zero, new Vector3(0.5f, 8f, 0.5f));
        _cursor.SetActive(_aim.HasValue);
        if (_aim.HasValue)
            _cursor.transform.position = _aim.Value + Vector3.up * 4f;

        List<float[]> line = CurrentLine();
        bool ghostOn = _aim.HasValue && line.Count > 0;
        if (_ghost == null || _ghost.WasCollected)
        {
            _ghost = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _ghost.name = "Ghost";
            UnityEngine.Object.Destroy(_ghost.GetComponent<Collider>());
            WallLayout.Style(_ghost, GhostMat);
        }
        _ghost.SetActive(ghostOn);
        if (!ghostOn)
            return;

        Vector3 from = WallLayout.V(line[^1]), to = _aim.Value;
        Vector3 flat = to - from;
        flat.y = 0f;
        // Only horizontal distance counts: a point straight above or below, closer than 0.2m,
        // gives no direction for LookRotation.
        if (flat.magnitude < 0.2f)
        {
            _ghost.SetActive(false);    // nothing to draw between two near-identical points
            return;
        }
        bool inf = WallLayout.IsInfinite(_layout.Height);
        // Example: points at y 0 and 1 with a 10m wall give a ghost from -3 to 11, 14m tall; when
        // Infinite, the range is 30m below to 30m above.
        float minY = Mathf.Min(from.y, to.y) - (inf ? 30f : 3f);
        float maxY = Mathf.Max(from.y, to.y) + (inf ? 30f : _layout.Height);
        Vector3 mid = (from + to) * 0.5f;
        _ghost.transform.position = new Vector3(mid.x, (minY + maxY) * 0.5f, mid.z);
        // Local z follows the segment, so scale z is its length and x its 2m thickness.
        _ghost.transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
        _ghost.transform.localScale = new Vector3(2f, maxY - minY, flat.magnitude);
    }

    // ---- Overlay ----

    /// <summary>
    /// Drawing and key handling are split: keys run in Update, boxes and labels in OnGUI. Must be
    /// called from OnGUI, or Unity silently ignores the draw calls.
    /// </summary>
    public static void Draw()
    {
        if (!Open || _layout == null)
            return;
        try
        {
            // Laid out for 1080p and scaled up on taller screens.
            float uiScale = Mathf.Max(1f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(uiScale, uiScale, 1f));

            int points = 0;
            foreach (List<float[]> line in _layout.Lines)
                points += line.Count;
            string aimText = _aim.HasValue ? "" : "   <color=#ffb04d>(aim at the ground)</color>";
            string hostNote = Session.Role == Role.Client
                ? "\n<color=#ffb04d>You're not the host: your walls are only used in rooms you host.</color>"
                : "";
            string flash = _flash != null && Time.unscaledTime < _flashUntil
                ? $"\n<color=#7fff7f>{_flash}</color>" : "";
            string text =
                $"<size=20><b>WALL EDITOR</b></size>  <color=#aaaaaa>{_layout.Scene}</color>{aimText}\n" +
                $"Lines: {_layout.Lines.FindAll(l => l.Count > 0).Count}   Points: {points}   " +
                $"Mirror: <color=#ffd34d>{MirrorNames[_layout.Mirror]}</color>   " +
                $"Height: <color=#ffd34d>{WallLayout.HeightText(_layout.Height)}</color>\n" +
                $"<color=#dddddd>F8</color> place point at crosshair   " +
                $"<color=#dddddd>F9</color> undo   <color=#dddddd>F10</color> new wall line   <color=#dddddd>F11</color> close shape\n" +
                $"<color=#dddddd>Insert</color> mirror   <color=#dddddd>Home/End</color> height (above 60m = Infinite)   " +
                $"<color=#dddddd>Delete</color> x2 clear map   <color=#dddddd>F7</color> save & exit" + hostNote + flash;

            // The screen height is divided by the scale so the box stays 20 units above the bottom
            // edge once scaled.
            Rect box = new Rect(20f, Screen.height / uiScale - 210f, 760f, 190f);
            // Drawing the box twice makes the default translucent background darker.
            GUI.Box(box, ""); GUI.Box(box, "");
            GUI.Label(new Rect(box.x + 14f, box.y + 10f, box.width - 28f, box.height - 20f), text);
        }
        catch (Exception ex)
        {
            Mod.Log.Warning("[wall-editor] draw failed: " + ex.Message);
        }
    }

    static readonly string[] MirrorNames = { "Off", "Other side of the pitch", "All 4 corners" };
}
