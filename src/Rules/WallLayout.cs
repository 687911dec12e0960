using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BeetleballMatchRules.Core;
using Il2Cpp;
using MelonLoader.Utils;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace BeetleballMatchRules.Rules;

/// <summary>
/// One hand-placed set of walls for a stadium, plus the rendering of it.
/// </summary>
public sealed class WallLayout
{
	public string Scene { get; set; } = "";

	/// <summary>0 just this half, 1 mirrored to the other half, 2 four way.</summary>
	public int Mirror { get; set; } = 1;

	/// <summary>
	/// How high the walls stand, in metres. <see cref="Infinite"/> or more means a
	/// wall with no top.
	/// </summary>
	public float Height { get; set; } = Infinite;

	/// <summary>
	/// Heights are stored as plain numbers, so this value stands for "no top" in saved layouts.
	/// </summary>
	public const float Infinite = 1000f;

	/// <summary>Whether a height means "a wall with no top".</summary>
	public static bool IsInfinite(float height) => height >= Infinite;

	public static string HeightText(float height)
	{
		return IsInfinite(height) ? "Infinite" : $"{height:0}m";
	}

	/// <summary>Fade out of solid glass beyond this height, in metres.</summary>
	private const float VisibleGlass = 30f;

	/// <summary>Vanish beyond this height, in metres.</summary>
	private const float FadedGlass = 80f;

	private const float Thickness = 2f;

	private static int? _nonWalkableLayer;

	private static bool _nonWalkableSearched;

	/// <summary>Polylines of points, each point stored as [x, y, z].</summary>
	public List<List<float[]>> Lines { get; set; } = new();

	public bool IsEmpty
	{
		get
		{
			foreach (List<float[]> line in Lines)
			{
				// A line with fewer than two points makes no segment, so a layout holding only
				// such lines counts as empty.
				if (line.Count >= 2)
				{
					return false;
				}
			}

			return true;
		}
	}

	public static readonly string Folder = Path.Combine(MelonEnvironment.UserDataDirectory, "MatchRules", "Walls");

	private static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
	};

	/// <summary>
	/// Where the file for a scene lives. Public so tools and tests read one spelling
	/// instead of each working out a path for themselves.
	/// </summary>
	public static string PathFor(string scene)
	{
		return Path.Combine(Folder, scene + ".json");
	}

	/// <summary>
	/// The saved layout for a scene, else the one shipped with the mod, else null.
	/// </summary>
	public static WallLayout? Load(string scene)
	{
		try
		{
			string path = PathFor(scene);
			if (File.Exists(path))
			{
				return FromJson(File.ReadAllText(path));
			}

			// A saved file takes priority; deleting it makes the built-in layout show again.
			return BuiltIn(scene);
		}
		catch (Exception e)
		{
			Mod.Log.Warning($"[walls] could not read layout for {scene}: {e.Message}");
			return null;
		}
	}

	private static WallLayout? BuiltIn(string scene)
	{
		using Stream? stream = typeof(WallLayout).Assembly.GetManifestResourceStream("Walls." + scene + ".json");
		if (stream == null)
		{
			return null;
		}

		using StreamReader reader = new(stream);
		return FromJson(reader.ReadToEnd());
	}

	public void Save()
	{
		Directory.CreateDirectory(Folder);
		File.WriteAllText(PathFor(Scene), ToJson(true));
	}

	public void Delete()
	{
		string path = PathFor(Scene);
		if (File.Exists(path))
		{
			File.Delete(path);
		}
	}

	public string ToJson(bool indented = false)
	{
		return JsonSerializer.Serialize(this, indented ? Json : new JsonSerializerOptions());
	}

	public static WallLayout? FromJson(string json)
	{
		if (string.IsNullOrWhiteSpace(json))
		{
			return null;
		}

		return JsonSerializer.Deserialize<WallLayout>(json);
	}

	/// <summary>
	/// Rounds to two decimals to keep saved files short, for example 3.14159 becomes 3.14.
	/// </summary>
	public static float[] P(Vector3 v) => new[] { (float)Math.Round(v.x, 2), (float)Math.Round(v.y, 2), (float)Math.Round(v.z, 2) };

	public static Vector3 V(float[] p) => new(p[0], p[1], p[2]);

	/// <summary>
	/// The walls as flat segments, mirrored as the config asks.
	/// </summary>
	public List<(Vector3, Vector3)> Segments(MatchStateController? match)
	{
		List<(Vector3, Vector3)> result = new();
		// Without a match there are no goals to mirror around, so only the drawn lines come out.
		List<Func<Vector3, Vector3>> copies = new() { p => p };

		if (Mirror > 0 && match != null)
		{
			Vector3 a = match.GetGoalPosition(TeamType.Home);
			Vector3 b = match.GetGoalPosition(TeamType.Away);
			Vector3 c = (a + b) * 0.5f;
			// Flattened so the mirror planes stand upright even when the goals sit at different
			// heights.
			Vector3 axis = b - a;
			axis.y = 0;
			axis.Normalize();
			Vector3 perp = new(-axis.z, 0f, axis.x);

			Vector3 Across(Vector3 p, float sa, float sp)
			{
				Vector3 d = p - c;
				// The sign on each axis chooses the reflection: (1,-1) flips across the goal line,
				// (-1,1) swaps the ends, and (-1,-1) does both. Height is kept.
				return c + axis * (Vector3.Dot(d, axis) * sa) + perp * (Vector3.Dot(d, perp) * sp) + Vector3.up * d.y;
			}

			copies = Mirror == 1
				? new List<Func<Vector3, Vector3>> { p => p, p => Across(p, 1f, -1f) }
				: new List<Func<Vector3, Vector3>> { p => p, p => Across(p, 1f, -1f), p => Across(p, -1f, 1f), p => Across(p, -1f, -1f) };
		}

		foreach (List<float[]> line in Lines)
		{
			for (int i = 0; i + 1 < line.Count; i++)
			{
				foreach (Func<Vector3, Vector3> copy in copies)
				{
					result.Add((copy(V(line[i])), copy(V(line[i + 1]))));
				}
			}
		}

		return result;
	}

	/// <summary>
	/// One wall piece, standing on the ground and reaching <paramref name="height"/>
	/// above the highest point on its footprint.
	/// </summary>
	public static void AddWall(Transform? root, Vector3 a, Vector3 b, float height, int layer, Material? glass, Material? rim, Material? faint, bool collide = true, PhysicsMaterial? surface = null)
	{
		Vector3 d = b - a;
		d.y = 0;
		float length = d.magnitude;
		// Segments shorter than 0.2m in plan, including purely vertical ones, are skipped so
		// LookRotation always gets a nonzero direction.
		if (length < 0.2f)
		{
			return;
		}

		// Where the glass bottom edge sits: on the ground for a side line, or near the
		// floor for a line drawn inside the pitch. The collider goes below this so
		// nothing slides underneath either.
		float bottom = Mathf.Min(a.y, b.y);
		float top = Mathf.Max(a.y, b.y);
		bool infinite = IsInfinite(height);

		// An infinite wall's collider reaches as far below the bottom edge as it does
		// above the top; a finite one goes 3m below.
		float colliderBottom = infinite ? bottom - Infinite : bottom - 3f;

		// Centre the piece on the line, square to the drawn top so sloped walls are
		// tall enough at every point along their length.
		Vector3 mid = (a + b) * 0.5f;
		Quaternion rot = Quaternion.LookRotation(d / length, Vector3.up);

		// A bit long at each end so two walls meeting at a corner isn't left with a
		// hole where the diagonal between them runs past both ends.
		float lengthPad = length + 1f;

		if (collide)
		{
			GameObject collider = new("WallCollider") { layer = layer };
			collider.transform.SetParent(root, false);
			// Top is measured from the higher end, so a sloped line is at least the requested
			// height above every point along it.
			Place(collider.transform, mid, rot, colliderBottom, top + (infinite ? Infinite : height), Thickness, lengthPad);
			BoxCollider collider3d = collider.AddComponent<BoxCollider>();

			// Slippery when the walls aren't walkable (see WallPhysics).
			if (surface != null)
			{
				collider3d.sharedMaterial = surface;
			}
		}

		if (infinite)
		{
			// Solid glass a short way below and above the line, fading out beyond that,
			// and gone by FadedGlass.
			// With the line at y=0 that gives a faint panel from -80 to -30, solid glass from -30
			// to +30, and a faint panel from +30 to +80.
			Panel(root, "GlassFadeDown", mid, rot, bottom - FadedGlass, bottom - VisibleGlass, Thickness, lengthPad, faint);
			Panel(root, "Glass", mid, rot, bottom - VisibleGlass, top + VisibleGlass, Thickness, lengthPad, glass);
			Panel(root, "GlassFadeUp", mid, rot, top + VisibleGlass, top + FadedGlass, Thickness, lengthPad, faint);
		}
		else
		{
			// The glass reaches down as far as the collider, with a rim along its top.
			Panel(root, "Glass", mid, rot, colliderBottom, top + height, Thickness, lengthPad, glass);
			// A 0.3m band, 0.1m thicker than the glass, so it shows on both faces.
			Panel(root, "Rim", mid, rot, top + height - 0.15f, top + height + 0.15f, Thickness + 0.1f, lengthPad, rim);
		}
	}

	private static void Place(Transform t, Vector3 mid, Quaternion rot, float bottom, float top, float thickness, float length)
	{
		t.position = new Vector3(mid.x, (bottom + top) * 0.5f, mid.z);
		t.rotation = rot;
		t.localScale = new Vector3(thickness, top - bottom, length);
	}

	private static void Panel(Transform? root, string name, Vector3 mid, Quaternion rot, float bottom, float top, float thickness, float length, Material? mat)
	{
		if (mat == null)
		{
			return;
		}

		GameObject panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
		panel.name = name;
		// Panels are visual only; collision comes from the separate WallCollider box.
		UnityEngine.Object.Destroy(panel.GetComponent<Collider>());

		panel.transform.SetParent(root, false);
		Place(panel.transform, mid, rot, bottom, top, thickness, length);

		Style(panel, mat);
	}

	public static void Style(GameObject go, Material? mat)
	{
		MeshRenderer? r = go.GetComponent<MeshRenderer>();
		if (r == null)
		{
			return;
		}

		// No material means the piece is simply not drawn.
		// Leaving the renderer on with the default material would put a white tile back.
		if (mat == null)
		{
			r.enabled = false;
			return;
		}

		r.sharedMaterial = mat;
		r.shadowCastingMode = Rendering.ShadowCastingMode.Off;
		r.receiveShadows = false;
	}

	/// <summary>
	/// Transparent, from the first built-in shader found, so the mod doesn't ship an
	/// asset bundle just for sheets of glass.
	/// </summary>
	public static Material? MakeMaterial(Color color)
	{
		foreach (string name in new[] { "Sprites/Default", "UI/Default" })
		{
			Shader shader = Shader.Find(name);
			if (shader == null)
			{
				continue;
			}

			Material m = new(shader) { color = color, renderQueue = (int)Rendering.RenderQueue.Transparent };
			// Keeps the shared material when Unity unloads unused assets.
			m.hideFlags = HideFlags.DontUnloadUnusedAsset;
			return m;
		}

		Mod.Log.Warning("[walls] no transparent shader found; walls will be invisible");
		return null;
	}

	/// <summary>
	/// The layers the ball counts as ground, pulled off the ball asset; falls back to
	/// every layer but Ignore Raycast.
	/// </summary>
	public static int GroundMask()
	{
		try
		{
			foreach (DungBallDataSO d in AssetOverrides.All<DungBallDataSO>())
			{
				if (d.GroundMask.value != 0)
				{
					return d.GroundMask.value;
				}
			}
		}
		catch
		{
		}

		// Layer 2 is Unity's built-in Ignore Raycast layer.
		return ~(1 << 2);
	}

	public static int WallLayer()
	{
		int mask = GroundMask();
		// Walls go on the lowest layer the ball counts as ground, so the ball treats a walkable
		// wall as ground; an empty mask gives layer 0.
		for (int i = 0; i < 32; i++)
		{
			if ((mask & (1 << i)) != 0)
			{
				return i;
			}
		}

		return 0;
	}

	/// <summary>
	/// The physics material walls are built with when the match doesn't want them
	/// walkable: frictionless, no bounce, friction combined by its minimum.
	/// </summary>
	private static PhysicsMaterial? _slippery;

	private static PhysicsMaterial Slippery
	{
		get
		{
			// Built again if the native object has been collected, since the cached wrapper would
			// then be stale.
			if (_slippery != null && !_slippery.WasCollected)
			{
				return _slippery;
			}

			// Minimum friction combine, so the other collider's grip doesn't count.
			_slippery = new PhysicsMaterial
			{
				dynamicFriction = 0f,
				staticFriction = 0f,
				frictionCombine = PhysicsMaterialCombine.Minimum,
				bounciness = 0f,
				bounceCombine = PhysicsMaterialCombine.Average,
			};
			_slippery.hideFlags = HideFlags.DontUnloadUnusedAsset;
			return _slippery;
		}
	}

	/// <summary>
	/// An unused layer that no ground check counts as ground, for the "not walkable"
	/// wall option. The layer is set to collide with every layer the beetles' and the
	/// ball's solid colliders sit on.
	///
	/// Only indices 8 and above are considered, and only unnamed ones outside every
	/// ground mask. Searched once; null when no such layer exists.
	/// </summary>
	public static int? NonWalkableLayer()
	{
		if (_nonWalkableSearched)
		{
			return _nonWalkableLayer;
		}

		try
		{
			int mask = GroundMask();
			foreach (GroundChecker gc in AssetOverrides.All<GroundChecker>())
			{
				mask |= gc.groundMask.value;
			}

			foreach (GroundRaycaster gr in AssetOverrides.All<GroundRaycaster>())
			{
				mask |= gr.groundMask.value;
			}

			foreach (GroundIndicator gi in AssetOverrides.All<GroundIndicator>())
			{
				mask |= gi.groundMask.value;
			}

			// The layers the walls must still block: every solid collider on the
			// beetles and the ball.
			HashSet<int> mustHit = new();
			void Collect(GameObject go)
			{
				foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
				{
					if (c != null && !c.isTrigger)
					{
						mustHit.Add(c.gameObject.layer);
					}
				}
			}

			foreach (BeetleActor actor in AssetOverrides.All<BeetleActor>())
			{
				Collect(actor.gameObject);
			}

			foreach (DungBallDataSO d in AssetOverrides.All<DungBallDataSO>())
			{
				if (d.DungBallPrefab != null)
				{
					Collect(d.DungBallPrefab.gameObject);
				}
			}

			if (mustHit.Count == 0)
			{
				// The result is not cached here, so a later call can try again once the actors and
				// ball prefab are loaded.
				return null;
			}

			_nonWalkableSearched = true;
			// Searches from the top down and takes the first layer that is both unnamed and
			// outside every ground mask.
			for (int layer = 31; layer >= 8; layer--)
			{
				if (LayerMask.LayerToName(layer) != "" || (mask & (1 << layer)) != 0)
				{
					continue;
				}

				foreach (int other in mustHit)
				{
					// Turns collision back on for each layer that must be blocked, in case it had
					// been switched off for the chosen layer.
					Physics.IgnoreLayerCollision(layer, other, false);
				}

				_nonWalkableLayer = layer;
				Mod.Log.Msg($"[walls] non-walkable walls on unused layer {layer}; collides with layers [{string.Join(",", mustHit)}]; ground mask {mask:X8}");
				return layer;
			}

			Mod.Log.Warning($"[walls] no unused layer available; walls stay walkable (but slippery). ground mask {mask:X8}");
		}
		catch (Exception e)
		{
			Mod.Log.Warning($"[walls] layer setup failed: {e.Message}");
			_nonWalkableSearched = true;
		}

		return null;
	}

	/// <summary>
	/// The physics material and collider layer a wall of the given walkability gets.
	/// Walkable walls get the ground layer and no material override (null, see
	/// <see cref="AddWall"/>).
	/// </summary>
	public static (int layer, PhysicsMaterial? surface) WallPhysics(bool notWalkable)
	{
		if (!notWalkable)
		{
			return (WallLayer(), null);
		}

		// With no free layer the wall stays on the ground layer, and the frictionless material is
		// the only thing that stops beetles walking on it.
		return (NonWalkableLayer() ?? WallLayer(), Slippery);
	}
}
