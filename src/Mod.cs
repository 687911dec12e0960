/*
 * Entry point of a MelonLoader mod that changes match rules. On load it prepares the preset
 * folder, creates the local RuleSet and registers every Harmony patch group through one Patcher,
 * then logs how many patches applied or failed. Each scene load records the scene name, clears the
 * kickoff freeze and forces the session to reapply rules. Each frame it ticks the session with the
 * local rules plus the UI, kickoff and wall helpers, and OnGUI draws the menus. Unloading restores
 * overridden assets.
 */
using MelonLoader;
using BeetleballMatchRules.Core;
using BeetleballMatchRules.Rules;

[assembly: MelonInfo(typeof(BeetleballMatchRules.Mod), "Beetleball Match Rules", "0.1.0", "BeetleballMatchRules")]

namespace BeetleballMatchRules;

public class Mod : MelonMod
{
    /// <summary>
    /// Set first in OnInitializeMelon; until then it is null despite the non-null type.
    /// </summary>
    internal static MelonLogger.Instance Log = null!;
    internal static string CurrentScene = "";      // set in OnSceneWasInitialized
    internal static RuleSet Local = null!;     // local settings (applied on your client)


    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        PresetStore.EnsureFolder();
        PresetStore.DeleteLegacyCurrent();
        Local = new RuleSet();
        var patcher = new Patcher(HarmonyInstance);

        DungPatches.Register(patcher);
        MatchPatches.Register(patcher);
        KickoffFreeze.Register(patcher);
        Log.Msg($"Loaded. {patcher.Ok} patches ok, {patcher.Failed} failed. Set rules in the custom lobby: Lobby Config > match rules.");
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        CurrentScene = sceneName;
        KickoffFreeze.Clear();
        Session.ForceReapply();
    }

    public override void OnUpdate()
    {
        DungPatches.ResetFlags();
        Session.Tick(Local);                             // Local = current settings
        UI.LobbyRulesPanel.Tick();
        UI.RulesMenu.Update();
        UI.WallEditor.Update();
        KickoffFreeze.Tick();
        ArenaWalls.Tick();
        // New received rules (client): notify once per game.
        if (Session.Role == Role.Client && Session.Received != null && _toastedFor != Session.Received)
        {
            // Stored before the JSON check, so an empty rule set is also marked as handled and not
            // rechecked each frame.
            _toastedFor = Session.Received;
            // An empty JSON object means no custom rules were received, so no toast is shown.
            if (Session.Received.ToJson(false) != "{}")
                UI.RulesMenu.Toast("The host is using custom match rules (Lobby Config > match rules).", 8f);
        }
    }

    public override void OnGUI()
    {
        UI.RulesMenu.Draw();
        UI.WallEditor.Draw();
    }

    /// <summary>
    /// The received RuleSet the client was last notified about, so the toast fires once per new
    /// value of Session.Received.
    /// </summary>
    private RuleSet? _toastedFor;

    public override void OnDeinitializeMelon() => AssetOverrides.RestoreAll();
}
