using RagnarokJobs.Creatures;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
///     a skill's message said out loud: sent to every client and shown as NPC text above the caster
/// </summary>
public static class SkillShout
{
    private const string Rpc = "RO_SkillShout";

    public static void RegisterRpc()
    {
        if (ZRoutedRpc.instance == null) return;
        // any handler already registered under the name is dropped first, so registering twice
        // replaces it rather than adding a second
        ZRoutedRpc.instance.m_functions.Remove(Rpc.GetStableHashCode());
        ZRoutedRpc.instance.Register<ZDOID, string>(Rpc, OnShout);
    }

    public static void Send(Player caster, string text)
    {
        if (ZRoutedRpc.instance == null) return;
        // target 0 routes the call to every client, so the caster's own client also shows the text
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, caster.GetZDOID(), text);
    }

    private static void OnShout(long sender, ZDOID caster, string text)
    {
        // a caster not loaded on this client has no instance, and then neither the sense nor the
        // text happens
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(caster) : null;
        if (go) RoAiBrain.CastSensed(go.GetComponent<Player>());
        // text floats 2.3 units above the caster's origin
        if (go && Chat.instance) Chat.instance.SetNpcText(go, Vector3.up * 2.3f, 20f, 1.2f, "", text, false);
    }
}
