using System.Reflection;
using HarmonyLib;

namespace RagnarokJobs.Patches;

/// <summary>
/// SeneaL's PadNav keeps its D-pad focus rings and its tabs pad scope in static fields that can outlive their widgets.
/// A later Tick would then move a stale ring. Forget a stamp once its widget is gone.
/// </summary>
[HarmonyPatch]
public static class SeneaLPadStalePatch
{
    private static FieldInfo _ring;
    private static FieldInfo _craftRing;
    private static FieldInfo _tabsScope;
    private static FieldInfo _ringRoot;
    private static FieldInfo _scopeRoot;

    private static bool Prepare()
    {
        var navType = AccessTools.TypeByName("SeneaLUI.Inv.PadNav");
        var ringType = AccessTools.TypeByName("SeneaLUI.Components.FocusRing");
        var scopeType = AccessTools.TypeByName("SeneaLUI.Components.PadScope");
        if (navType is null || ringType is null || scopeType is null)
        {
            return false;
        }
        _ring = AccessTools.Field(navType, "_ring");
        _craftRing = AccessTools.Field(navType, "_craftRing");
        _tabsScope = AccessTools.Field(navType, "_tabsScope");
        _ringRoot = AccessTools.Field(ringType, "Root");
        _scopeRoot = AccessTools.Field(scopeType, "_root");
        // The patch is skipped unless every field is found, so Clear never gets a null field.
        return _ring is not null && _craftRing is not null && _tabsScope is not null && _ringRoot is not null && _scopeRoot is not null;
    }

    private static MethodBase TargetMethod() =>
        AccessTools.Method(AccessTools.TypeByName("SeneaLUI.Inv.PadNav"), "Tick");

    private static void Prefix()
    {
        Clear(_ring, _ringRoot);
        Clear(_craftRing, _ringRoot);
        Clear(_tabsScope, _scopeRoot);
    }

    private static void Clear(FieldInfo field, FieldInfo root)
    {
        // A stamp whose widget has been destroyed fails Unity's object check and is cleared before
        // Tick can use it.
        var stamp = field.GetValue(null);
        if (stamp is not null && !(root.GetValue(stamp) as UnityEngine.Object))
        {
            field.SetValue(null, null);
        }
    }
}
