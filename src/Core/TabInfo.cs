/*
 * Maps each rule tab to a short label and a longer heading; any tab other than Dung, RoundStart
 * and Match gets the physics-and-arena text.
 */
namespace BeetleballMatchRules.Core;

public static class TabInfo
{
    public static string Short(Tab t) => t switch
    {
        Tab.Dung => "Dung",
        Tab.RoundStart => "Kickoff",
        Tab.Match => "Match",
        _ => "Physics",
    };

    public static string Title(Tab t) => t switch
    {
        Tab.Dung => "Dung Balls",
        Tab.RoundStart => "Kickoff (match start and after every goal)",
        Tab.Match => "Match",
        _ => "Physics & Arena (everyone in the room needs the mod)",
    };
}
