/*
 * Defines the match rules as nullable public fields, each tagged with a RuleAttribute that gives
 * its tab, label, default, limits, step, tier and display style. RuleSet serializes to JSON that
 * leaves unset fields out, so a rule set with nothing set writes as an empty object. RuleField
 * wraps each tagged field through reflection. Callers can read and write any rule as a nullable
 * double, with Set clamping the value and converting it back to the field's own type, and can
 * format values for display. Sanitize and HasAllPlayersRules both work through RuleField.All.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeetleballMatchRules.Core;

/// <summary>Each rule appears once per category tab, with its limits and display format.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class RuleAttribute : Attribute
{
    public Tab Tab;
    public string Label;
    /// <summary>
    /// Default is what the display shows for an unset rule; Min and Max bound every value stored
    /// through RuleField.Set.
    /// </summary>
    public double Default, Min, Max, Step;
    /// <summary>
    /// Rules in Tier.AllPlayers are the ones counted by HasAllPlayersRules.
    /// </summary>
    public Tier Tier;
    public Unit Unit;
    public string? Choices; // "Off|Alternate sides|Scored-on team": the value picks a word
    public string? ZeroText; // e.g. "None": shown at zero instead of 0
    public RuleAttribute(Tab tab, string label, double @default, double min, double max, double step, Tier tier = Tier.Host)
    { Tab = tab; Label = label; Default = @default; Min = min; Max = max; Step = step; Tier = tier; }
}

/// <summary>
/// The single, serializable source of truth for the match rules.
/// A value left unset means "keep the game's normal behaviour".
/// </summary>
public sealed class RuleSet
{
    // --- Dung & bunnies ---
    [Rule(Tab.Dung, "Bunnies bring new dung", 1, 0, 1, 1, Tier.Host)]
    public bool? BunniesEnabled;

    [Rule(Tab.Dung, "Time between bunnies", 15, 1, 120, 1, Tier.Host, Unit = Unit.Seconds)]
    public int? BunnyInterval;

    [Rule(Tab.Dung, "Time between bunnies in sudden death", 12, 1, 120, 1, Tier.Host, Unit = Unit.Seconds)]
    public int? BunnyIntervalSuddenDeath;

    [Rule(Tab.Dung, "Balls per bunny poop", 1, 1, 10, 1, Tier.Host)]
    public int? DungPerDrop;

    [Rule(Tab.Dung, "Size of bunny poop balls", 1, 1, 10, 1, Tier.Host)]
    public int? DropSize;

    [Rule(Tab.Dung, "Extra merges until a max-size ball explodes", 3, 1, 50, 1, Tier.Host)]
    public int? MergesPastMaxToExplode;

    [Rule(Tab.Dung, "Indestructible dung (balls never explode)", 0, 0, 1, 1, Tier.Host)]
    public bool? IndestructibleDung;

    // --- Kickoff ---
    [Rule(Tab.RoundStart, "Kickoff balls per team", 1, 0, 6, 1, Tier.Host, ZeroText = "None")]
    public int? StartingBallsPerTeam;

    /// <summary>
    /// Stored as 0, 1 or 2; FormatValue maps the value to the matching word in Choices.
    /// </summary>
    [Rule(Tab.RoundStart, "Only one kickoff ball (first one at center)", 0, 0, 2, 1, Tier.Host,
        Choices = "Off|Alternate sides|Scored-on team")]
    public int? SingleStartingBall;

    [Rule(Tab.RoundStart, "Kickoff ball size", 1, 1, 10, 1, Tier.Host)]
    public int? StartingBallSize;

    [Rule(Tab.RoundStart, "Kickoff balls start full grown", 0, 0, 1, 1, Tier.Host)]
    public bool? StartFullGrown;

    [Rule(Tab.RoundStart, "Extra ball at center (size)", 0, 0, 10, 1, Tier.Host, ZeroText = "None")]
    public int? CenterBallSize;

    [Rule(Tab.RoundStart, "Kickoff balls stay still until a player touches them", 0, 0, 1, 1, Tier.Host)]
    public bool? FreezeKickoffBall;

    // --- Match ---
    [Rule(Tab.Match, "Match time", 600, 30, 3600, 30, Tier.Host, Unit = Unit.Clock)]
    public int? MatchSeconds;

    [Rule(Tab.Match, "Goals to win", 3, 1, 99, 1, Tier.Host)]
    public int? GoalsToWin;

    [Rule(Tab.Match, "Points per goal", 1, 1, 10, 1, Tier.Host)]
    public int? PointsPerGoal;

    /// <summary>
    /// A float rule, so Set keeps it to at most three decimals.
    /// </summary>
    [Rule(Tab.Match, "Pause after a goal", 5, 0, 30, 0.5, Tier.Host, Unit = Unit.Seconds)]
    public float? ResetAfterGoalDelay;

    // --- Applies to all players ---
    [Rule(Tab.AllPlayers, "Glass walls on the arena sides", 0, 0, 1, 1, Tier.AllPlayers)]
    public bool? ArenaWalls;

    [Rule(Tab.AllPlayers, "Walls can't be walked or climbed on", 0, 0, 1, 1, Tier.AllPlayers)]
    public bool? WallsNotWalkable;

    [Rule(Tab.AllPlayers, "Max dung size (full grown)", 5, 1, 10, 1, Tier.AllPlayers)]
    public int? DungMaxSize;

    [Rule(Tab.AllPlayers, "Dung weight", 1, 0.1, 10, 0.1, Tier.AllPlayers, Unit = Unit.Multiplier)]
    public float? DungMassMult;

    [Rule(Tab.AllPlayers, "Dung gravity", 1, 0.1, 5, 0.1, Tier.AllPlayers, Unit = Unit.Multiplier)]
    public float? DungGravityMult;

    [Rule(Tab.AllPlayers, "Beetle move speed", 1, 0.25, 4, 0.05, Tier.AllPlayers, Unit = Unit.Multiplier)]
    public float? BeetleSpeedMult;

    [Rule(Tab.AllPlayers, "Beetle jump power", 1, 0.25, 4, 0.05, Tier.AllPlayers, Unit = Unit.Multiplier)]
    public float? BeetleJumpMult;

    [Rule(Tab.AllPlayers, "Headbutt cooldown (lower = more often)", 1, 0.1, 4, 0.05, Tier.AllPlayers, Unit = Unit.Multiplier)]
    public float? HeadbuttCooldownMult;

    [Rule(Tab.AllPlayers, "Ball shot power", 1, 0.25, 4, 0.05, Tier.AllPlayers, Unit = Unit.Multiplier)]
    public float? ShotPowerMult;

    public const bool AllowAllPlayersRules = true;

    /// <summary>
    /// IncludeFields is needed because the rules are public fields rather than properties;
    /// WhenWritingNull drops unset rules from the output.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    public string ToJson(bool indented = true)
    {
        // Builds a copy of the shared options, so the shared instance keeps indented output.
        if (!indented) return JsonSerializer.Serialize(this, new JsonSerializerOptions(Json) { WriteIndented = false });
        return JsonSerializer.Serialize(this, Json);
    }

    public static RuleSet FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new RuleSet();
        // Blank text or a JSON null both yield an empty rule set.
        return JsonSerializer.Deserialize<RuleSet>(json, Json) ?? new RuleSet();
    }

    /// <summary>
    /// Round-trips through JSON, so the copy shares no object with the source.
    /// </summary>
    public RuleSet Clone() => FromJson(ToJson(indented: false));

    /// <summary>Brings every set value into its rule's Min..Max, stored the way Set stores it.</summary>
    public RuleSet Sanitize()
    {
        // Reading each value and writing it back clamps and rounds it; unset rules stay null.
        foreach (var f in RuleField.All) f.Set(this, f.Get(this));
        return this;
    }

    [JsonIgnore]
    public bool HasAllPlayersRules => RuleField.All.Any(f => f.Attr.Tier == Tier.AllPlayers && f.Get(this) != null);
}

/// <summary>
/// A rule viewed generically: a double holding 0/1 for toggles, or null for
/// "use the game's value". This lets the UI generate every row the same way.
/// </summary>
public sealed class RuleField
{
    public readonly FieldInfo Field;
    public readonly RuleAttribute Attr;
    private readonly Type _valueType;

    private RuleField(FieldInfo f)
    {
        Field = f;
        Attr = f.GetCustomAttribute<RuleAttribute>()!;
        // Every tagged field is expected to be a nullable value type, and its underlying type
        // decides how Set converts.
        _valueType = Nullable.GetUnderlyingType(f.FieldType)!;
    }

    public bool IsBool => _valueType == typeof(bool);

    public double? Get(RuleSet r)
    {
        var v = Field.GetValue(r);
        if (v == null) return null;
        // Toggles read as 1 or 0, and numbers are widened to double.
        return v is bool b ? (b ? 1 : 0) : Convert.ToDouble(v);
    }

    public void Set(RuleSet r, double? value)
    {
        if (value == null)
        {
            Field.SetValue(r, null);
            return;
        }
        // Example: MatchSeconds set to 45.5 stays within 30..3600 and Math.Round gives 46;
        // BeetleSpeedMult set to 5 clamps to 4.
        var d = Math.Clamp(value.Value, Attr.Min, Attr.Max);
        // Toggles are on at 0.5 or above, ints are rounded to whole numbers, and floats keep three
        // decimals.
        object boxed =
            _valueType == typeof(bool) ? d >= 0.5
            : _valueType == typeof(int) ? (object)(int)Math.Round(d)
            : (float)Math.Round(d, 3);
        Field.SetValue(r, boxed);
    }

    /// <summary>True for values shown as words ("On"/"Off") instead of numbers.</summary>
    public bool HasWordValues => IsBool || Attr.Choices != null;

    public string FormatValue(double v)
    {
        if (IsBool) return v >= 0.5 ? "On" : "Off";
        if (Attr.Choices != null)
        {
            var names = Attr.Choices.Split('|');
            // The index counts from Min, so SingleStartingBall 2 picks Scored-on team; an index
            // outside the list falls back to the plain number.
            int i = (int)Math.Round(v - Attr.Min);
            return i >= 0 && i < names.Length ? names[i] : v.ToString("0");
        }
        // ZeroText replaces any value within 1e-6 of zero, such as None for no kickoff balls.
        if (Attr.ZeroText != null && Math.Abs(v) < 1e-6) return Attr.ZeroText;
        // Clock shows 90 as 1:30, Seconds shows 2.5 as 2.5s, Multiplier shows 1.25 as x1.25, and
        // other numbers get up to two decimals only when the step is fractional.
        return Attr.Unit switch
        {
            Unit.Clock => $"{(int)v / 60}:{(int)v % 60:00}",
            Unit.Seconds => $"{v:0.#}s",
            Unit.Multiplier => $"x{v:0.##}",
            _ => v.ToString(Attr.Step < 1 ? "0.##" : "0"),
        };
    }

    /// <summary>Display text for the current value, including "(normal)" for unset ones.</summary>
    public string Format(RuleSet r)
    {
        var v = Get(r);
        // An unset rule displays its Default followed by (normal).
        var s = FormatValue(v ?? Attr.Default);
        return v == null ? s + " (normal)" : s;
    }

    /// <summary>
    /// Collects the public instance fields of RuleSet that carry a RuleAttribute, built once for
    /// the process.
    /// </summary>
    public static readonly IReadOnlyList<RuleField> All = typeof(RuleSet)
        .GetFields(BindingFlags.Instance | BindingFlags.Public)
        .Where(f => f.GetCustomAttribute<RuleAttribute>() != null)
        .Select(f => new RuleField(f))
        .ToList();

    public static readonly IReadOnlyList<RuleField> Visible = All;

    /// <summary>
    /// Keeps only the tabs that own at least one visible rule, in enum value order.
    /// </summary>
    public static readonly IReadOnlyList<Tab> VisibleTabs = ((Tab[])Enum.GetValues(typeof(Tab)))
        .Where(t => Visible.Any(f => f.Attr.Tab == t)).ToList();
}
