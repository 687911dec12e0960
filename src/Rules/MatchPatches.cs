using BeetleballMatchRules.Core;
using Il2Cpp;

namespace BeetleballMatchRules.Rules;

/// <summary>
/// The match-shape rules, applied only while the host's rules are in force, taken
/// from the active RuleSet.
///
/// Goals to win and the reset delay are applied fresh every InitializeMatch. The
/// match timer is only set once per controller instance.
/// </summary>
public static class MatchPatches
{
	/// <summary>
	/// One stored pointer, so a different controller gets the timer set again, while a repeated
	/// countdown on the same controller keeps its running clock.
	/// </summary>
	private static nint _timerSetFor;

	public static void Register(Patcher p)
	{
		p.Prefix(typeof(MatchStateController), nameof(MatchStateController.InitializeMatch),    nameof(InitializeMatchPrefix),  typeof(MatchPatches));
		p.Prefix(typeof(MatchStateController), nameof(MatchStateController.StartMatchTimerCountdown), nameof(StartTimerPrefix), typeof(MatchPatches));
		p.Prefix(typeof(MatchStateController), nameof(MatchStateController.BallEnteredGoalHandler), nameof(GoalPrefix),          typeof(MatchPatches));
	}

	public static void InitializeMatchPrefix(MatchStateController __instance)
	{
		if (!Session.HostRules)
		{
			return;
		}

		RuleSet r = Session.Active;

		// Null fields in the RuleSet leave the game's own values untouched.
		if (r.GoalsToWin is { } goals)            __instance.goalsRequired = goals;
		if (r.ResetAfterGoalDelay is { } reset)   __instance.resetAfterGoalDelay = reset;

		Mod.Log.Msg($"[match] start: goalsRequired={__instance.goalsRequired} resetDelay={__instance.resetAfterGoalDelay}");
	}

	public static void StartTimerPrefix(MatchStateController __instance)
	{
		if (!Session.HostRules || Session.Active.MatchSeconds is not { } secs)
		{
			return;
		}

		// Stops the time remaining being reset to full each time the countdown starts again on the
		// same controller.
		if (_timerSetFor == __instance.Pointer)
		{
			return;
		}

		_timerSetFor = __instance.Pointer;
		__instance.MatchSecondsRemaining.Value = secs;
		Mod.Log.Msg($"[match] timer set to {secs}s");
	}

	/// <summary>
	/// Override points awarded for a goal at the source.
	/// </summary>
	public static void GoalPrefix(ref int points)
	{
		if (Session.HostRules && Session.Active.PointsPerGoal is { } p)
		{
			points = p;
		}
	}
}
