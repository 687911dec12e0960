using System.Collections.Generic;
using UnityEngine;
using Il2Cpp;

namespace BeetleballMatchRules.Rules;

/// <summary>
/// Keeps the ball on the spot when a point restarts, so it can't bounce or drift
/// away as play resumes.
///
/// Released the moment anything acts on the ball - pushed, kicked, carried - or a
/// beetle bumps into it.
/// </summary>
public static class KickoffFreeze
{
	/// <summary>
	/// Only horizontal position and rotation are locked, so the ball can still fall and settle
	/// under gravity while pinned.
	/// </summary>
	private const RigidbodyConstraints Lock = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotation;

	private sealed class Entry
	{
		public DungBall Ball = null!;
		public Rigidbody Body = null!;
		public RigidbodyConstraints Original;
		public float ApplyAt;
		public bool Applied;
	}

	/// <summary>
	/// Keyed by the native object pointer, so a managed wrapper created again for the same ball
	/// still finds its entry.
	/// </summary>
	private static readonly Dictionary<nint, Entry> Balls = new();

	public static void Register(Patcher p)
	{
		// Every one of these is a way a player acts on the ball; each gets the same prefix, so any
		// of them releases it.
		string[] actions =
		{
			nameof(DungBall.TryTakePossession_ServerRpc),
			nameof(DungBall.AddForceAndTryChangeOwnership_ServerRpc),
			nameof(DungBall.ChangeOwnership_ServerRpc),
			nameof(DungBall.ReportPlayerForceTouch_ServerRpc),
			nameof(DungBall.TrySetLastTouchedPlayers),
			nameof(DungBall.AddForce),
			nameof(DungBall.IRigidbodyForceRpcTarget_TryApplyForce),
			nameof(DungBall.OnReleaseCalled_ServerRpc),
		};

		foreach (string action in actions)
		{
			p.Prefix(typeof(DungBall), action, nameof(TouchedPrefix), typeof(KickoffFreeze));
		}

		p.Prefix(typeof(DungBall), nameof(DungBall.OnCollisionEnter), nameof(CollisionPrefix), typeof(KickoffFreeze));
	}

	/// <summary>
	/// Schedule the ball to be pinned once <paramref name="delay"/> seconds have passed,
	/// remembering its constraints so they can be given back on release.
	/// </summary>
	public static void Freeze(DungBall ball, float delay)
	{
		try
		{
			Rigidbody? body = ball.GetComponent<Rigidbody>() ?? ball.GetComponentInChildren<Rigidbody>();
			if (body == null)
			{
				return;
			}

			// A second Freeze on the same ball replaces the pending entry and takes the ball's
			// current constraints as the ones to give back.
			Balls[ball.Pointer] = new Entry
			{
				Ball = ball,
				Body = body,
				Original = body.constraints,
				ApplyAt = Time.time + delay,
			};
		}
		catch (System.Exception ex)
		{
			Mod.Log.Warning($"[kickoff] freeze failed: {ex.Message}");
		}
	}

	/// <summary>
	/// Apply the lock once the delay has passed.
	/// Drop the entry if the ball went away or was collected during the delay.
	/// </summary>
	public static void Tick()
	{
		if (Balls.Count == 0)
		{
			return;
		}

		List<nint>? dead = null;

		foreach ((nint key, Entry entry) in Balls)
		{
			// Removal waits until after the loop, because changing the dictionary while
			// enumerating it throws.
			if (entry.Ball == null || entry.Ball.WasCollected || entry.Body == null || entry.Body.WasCollected)
			{
				(dead ??= new List<nint>()).Add(key);
				continue;
			}

			// Applied entries stay in the map until Release or Clear, so a touch still finds them
			// and gives back the constraints.
			if (entry.Applied || Time.time < entry.ApplyAt)
			{
				continue;
			}

			try
			{
				// Keep the fall speed so gravity still settles it onto the ground,
				// then take away every sideways push and spin.
				Vector3 v = entry.Body.linearVelocity;
				entry.Body.linearVelocity = new Vector3(0f, v.y, 0f);
				entry.Body.angularVelocity = Vector3.zero;
				// Adds to the ball's own constraints instead of replacing them, so Release can
				// give back exactly Original.
				entry.Body.constraints = entry.Original | Lock;
				entry.Applied = true;
			}
			catch
			{
				(dead ??= new List<nint>()).Add(key);
			}
		}

		if (dead != null)
		{
			foreach (nint key in dead)
			{
				Balls.Remove(key);
			}
		}
	}

	/// <summary>
	/// Drops every entry without giving back constraints, so a ball still locked at this point
	/// stays locked.
	/// </summary>
	public static void Clear()
	{
		Balls.Clear();
	}

	/// <summary>
	/// Give the ball back to physics, and say why, so a release shows up in the log.
	/// </summary>
	private static void Release(DungBall ball, string how)
	{
		// A touch on a ball that is not registered does nothing and logs nothing.
		if (ball == null || !Balls.Remove(ball.Pointer, out Entry? entry))
		{
			return;
		}

		try
		{
			if (entry.Body != null && !entry.Body.WasCollected)
			{
				entry.Body.constraints = entry.Original;
			}
		}
		catch
		{
		}

		Mod.Log.Msg($"[kickoff] ball released ({how})");
	}

	/// <summary>
	/// Someone got to the ball, so stop freezing it.
	/// </summary>
	public static void TouchedPrefix(DungBall __instance)
	{
		// Cheap early exit, since these prefixes run on every ball action during normal play.
		if (Balls.Count == 0)
		{
			return;
		}

		Release(__instance, "player action");
	}

	/// <summary>
	/// A beetle bumping the ball puts it back in play, so it has to go back to physics.
	/// Ordinary physics (the ball hitting the ground) is not a release.
	/// </summary>
	public static void CollisionPrefix(DungBall __instance, Collision collision)
	{
		// Only a registered ball cares about collisions; the early exit keeps ground contact
		// cheap.
		if (Balls.Count == 0 || !Balls.ContainsKey(__instance.Pointer) || collision == null)
		{
			return;
		}

		try
		{
			Rigidbody? body = collision.rigidbody;
			// Takes the hit body's object when there is one, so a beetle part without its own
			// rigidbody still resolves to the beetle root through GetComponentInParent.
			GameObject? go = body != null ? body.gameObject : collision.gameObject;
			if (go != null && go.GetComponentInParent<BeetleActor>() != null)
			{
				Release(__instance, "bumped by a beetle");
			}
		}
		catch
		{
		}
	}
}
