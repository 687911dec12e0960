namespace BeetleballMatchRules.Core;

/// <summary>The rule tabs, in the order the menus list them.</summary>
public enum Tab { Dung, RoundStart, Match, AllPlayers }

/// <summary>Who a rule needs: the host alone, or every player in the room.</summary>
public enum Tier { Host, AllPlayers }

/// <summary>How a rule's number is shown.</summary>
public enum Unit { None, Seconds, Clock, Multiplier }

/// <summary>This player's place: not playing, offline match, hosting a room, or a guest in one.</summary>
public enum Role { None, Solo, Host, Client }
