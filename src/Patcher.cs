/*
 * Applies Harmony prefix or postfix hooks by method name and counts how many succeed or fail.
 * Errors are caught and logged per patch, so one failing patch does not stop the others from being
 * applied.
 */
using System;
using HarmonyLib;

namespace BeetleballMatchRules;

public sealed class Patcher
{
    private readonly HarmonyLib.Harmony _harmony;
    /// <summary>
    /// Read by Mod after all patch groups are registered, for the load summary.
    /// </summary>
    public int Ok { get; private set; }
    public int Failed { get; private set; }

    public Patcher(HarmonyLib.Harmony harmony) { _harmony = harmony; }

    public void Prefix(Type target, string method, string hook, Type hooks) => Patch(target, method, hook, hooks, true);
    public void Postfix(Type target, string method, string hook, Type hooks) => Patch(target, method, hook, hooks, false);

    private void Patch(Type target, string method, string hook, Type hooks, bool prefix)
    {
        try
        {
            var orig = AccessTools.Method(target, method);
            // A missing method is turned into an exception so the catch below counts and logs it
            // like any other failure.
            if (orig == null) throw new MissingMethodException(target.Name, method);
            var pm = new HarmonyMethod(hooks, hook);
            // The null slot means each call adds only one hook, either prefix or postfix.
            _harmony.Patch(orig, prefix ? pm : null, prefix ? null : pm);
            Ok++;
        }
        catch (Exception e)
        {
            Failed++;
            Mod.Log.Error($"[patch] {target.Name}.{method} -> {hook} failed: {e.Message}");
        }
    }
}
