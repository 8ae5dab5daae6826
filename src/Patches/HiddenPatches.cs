using System.Collections.Generic;
using HarmonyLib;
using RagnarokJobs.Creatures;
using RagnarokJobs.Dev;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Patches;

/// <summary>
/// When a monster's target is a hidden player, the target is picked again and hidden players
/// are skipped. The new target is another enemy or, for a monster that hunts players, the
/// closest visible player. If nothing is found, the monster drops its aggro and goes back to
/// idling where it stands.
/// </summary>
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
public static class HiddenDropAggroPatch
{
    /// <summary>
    /// Runs after the game picks a target, so a hidden player chosen by any path is replaced here
    /// before the AI acts on it in this update.
    /// </summary>
    private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
    {
        Character current = __instance.m_targetCreature;
        if (current == null || !Thief.IsHidden(current))
            return;

        // FindEnemy can return a hidden player too, so its answer is checked again and dropped if
        // hidden.
        Character found = __instance.FindEnemy();
        if (found != null && Thief.IsHidden(found))
            found = null;

        // Only monsters that hunt players fall back to a player search; others with no visible
        // enemy lose their target.
        if (found == null && __instance.HuntPlayer())
            found = ClosestVisiblePlayer(__instance.transform.position);

        // A static target is cleared in both branches so the monster cannot keep attacking a
        // structure near the hidden player.
        __instance.m_targetStatic = null;
        __instance.m_timeSinceAttacking = 0f;
        if (found != null)
        {
            __instance.m_targetCreature = found;
            // The last known position moves to the new target, so the monster does not walk to
            // where the hidden player was.
            __instance.m_lastKnownTargetPos = found.transform.position;
            __instance.m_beenAtLastPos = false;
            __instance.SetTargetInfo(found.GetZDOID());
            // The caller reads these flags after UpdateTarget returns, so they must describe the
            // new target, not the hidden one.
            canHearTarget = __instance.CanHearTarget(found);
            canSeeTarget = __instance.CanSeeTarget(found);
        }
        else
        {
            __instance.m_targetCreature = null;
            // Marking the current spot as already reached, with the last known position set to it,
            // keeps the monster from searching the hidden player's last position and leaves it
            // idling in place.
            __instance.m_beenAtLastPos = true;
            __instance.m_lastKnownTargetPos = __instance.transform.position;
            // A zero timer makes the next UpdateTarget look for a target again at once.
            __instance.m_updateTargetTimer = 0f;
            __instance.SetAlerted(false);
            // Clearing the target info keeps other clients from seeing the monster still aimed at
            // the hidden player.
            __instance.SetTargetInfo(ZDOID.None);
            canHearTarget = canSeeTarget = false;
        }
    }

    /// <summary>
    /// Returns null when no eligible player is within 200 m; a player exactly at 200 m is not
    /// taken, because the test is strictly less.
    /// </summary>
    private static Player ClosestVisiblePlayer(Vector3 point)
    {
        Player best = null;
        float bestDistance = 200f;
        foreach (Player player in Player.GetAllPlayers())
        {
            // Dead, hidden, ghost-mode and debug-fly players are never picked.
            if (player == null || player.IsDead() || Thief.IsHidden(player) ||
                player.InGhostMode() || player.InDebugFlyMode())
                continue;
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < bestDistance)
            {
                best = player;
                bestDistance = distance;
            }
        }

        return best;
    }
}

/// <summary>
/// A hidden local player cannot jump, run, auto-run or dodge, and cannot move at all unless
/// cloaked.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
public static class HiddenControlsPatch
{
    private static void Prefix(Player __instance, ref Vector3 movedir,
        ref bool jump, ref bool run, ref bool autoRun, ref bool dodge)
    {
        // Only the local player's input is changed; remote players send their own controls.
        if (__instance != Player.m_localPlayer || !Thief.IsHidden(__instance))
            return;
        // A cloaked player may still walk, but every movement modifier below is cleared
        // regardless.
        if (!Thief.IsCloaked(__instance))
            movedir = Vector3.zero;
        jump = run = autoRun = dodge = false;
    }
}

/// <summary>
/// Attacking ends it, as it does in Ragnarok.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
public static class HiddenAttackPatch
{
    private static void Postfix(Humanoid __instance, bool __result)
    {
        // Only an attack that actually started reveals the player; an attack that did not start
        // leaves the hide in place.
        if (__result && __instance == Player.m_localPlayer)
            Thief.Reveal(Player.m_localPlayer);
    }
}

/// <summary>
/// Registers the per-character RPCs. Players get the hidden view and the Acolyte's Cure;
/// other characters get Steal, Provoke and the Acolyte's curses.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
public static class ThiefAwakePatch
{
    private static void Postfix(Character __instance)
    {
        // Every Player gets a HiddenView, so hidden players are shown correctly on every client,
        // not just their own.
        if (__instance is Player)
        {
            __instance.gameObject.AddComponent<HiddenView>();
            ZNetView nview = __instance.m_nview;
            Character player = __instance;
            // RPCs are registered only with a live network view; a character without a ZDO gets
            // none.
            if (nview != null && nview.GetZDO() != null)
            {
                nview.Register("RO_AcolyteCure",
                    (long sender) => AcolyteBuffs.RPC_Cure(player, sender));
            }

            // Players return here, so Steal, Provoke and curses are never registered on a player.
            return;
        }

        ZNetView view = __instance.m_nview;
        if (view == null || view.GetZDO() == null)
            return;

        Character mob = __instance;
        view.Register<ZDOID, float>("RO_Steal",
            (long sender, ZDOID thief, float chance) => Thief.RPC_Steal(mob, sender, thief, chance));
        view.Register<ZDOID, int>("RO_Provoke",
            (long sender, ZDOID provoker, int lv) => Provoke.RPC_Provoke(mob, sender, provoker, lv));
        // The handler's parameter order (kind, lv, seconds, chance) must match the sender's
        // argument order.
        view.Register<int, int, float, float>("RO_AcolyteCurse",
            (long sender, int kind, int lv, float seconds, float chance) =>
                AcolyteBuffs.RPC_Curse(mob, sender, kind, lv, seconds, chance));
    }
}

/// <summary>
/// Shows hidden players: to other clients a hidden player is invisible, and a hidden local
/// player sees themselves as a translucent ghost. The state is checked five times a second.
/// </summary>
public class HiddenView : MonoBehaviour
{
    /// <summary>
    /// Alpha of the ghost tint: 0.3 shows 30% of the player over the background.
    /// </summary>
    private const float Alpha = 0.3f;
    /// <summary>
    /// Shared across all instances so each original material gets one ghost material, never one per
    /// frame or per player.
    /// </summary>
    private static readonly Dictionary<Material, Material> Ghosts = new();

    private readonly Dictionary<Renderer, Material[]> _originals = new();
    private Player _player;
    private bool _invisible;
    private bool _ghosted;
    private float _nextCheck;

    private void Awake()
    {
        _player = GetComponent<Player>();
    }

    private void Update()
    {
        if (!_player || Time.time < _nextCheck)
            return;
        // 0.2 s between checks gives the five checks a second.
        _nextCheck = Time.time + 0.2f;

        bool hidden = Thief.IsHidden(_player);
        bool local = _player == Player.m_localPlayer;
        GameObject visual = _player.GetVisual();
        if (!visual)
            return;

        bool invisible = hidden && !local;
        // While invisible, renderers are disabled on every check, catching ones added since, such
        // as newly equipped gear; they are re-enabled only when the state flips back.
        if (invisible || invisible != _invisible)
        {
            _invisible = invisible;
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = !invisible;
        }

        bool ghosted = hidden && local;
        // MakeGhost runs on every check while hidden, picking up renderers added since, such as
        // newly equipped gear; ones already swapped are skipped.
        if (ghosted)
            MakeGhost(visual);
        else if (_ghosted)
            Restore();
        _ghosted = ghosted;
    }

    private void OnDestroy()
    {
        // Puts the real materials back if the object goes away while still ghosted.
        if (_ghosted)
            Restore();
    }

    private void MakeGhost(GameObject visual)
    {
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            // Only meshes are swapped; particles and trails are left alone.
            if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer)
                continue;
            if (!_originals.ContainsKey(renderer))
            {
                Material[] originals = renderer.sharedMaterials;
                Material[] ghosts = new Material[originals.Length];
                for (int i = 0; i < originals.Length; i++)
                    ghosts[i] = Ghost(originals[i]);
                // If the base material could not be found, the renderer is left untouched and
                // retried on the next check.
                if (ghosts.Length == 0 || ghosts[0] == null)
                    continue;
                _originals[renderer] = originals;
                renderer.sharedMaterials = ghosts;
            }
        }
    }

    private void Restore()
    {
        foreach (KeyValuePair<Renderer, Material[]> entry in _originals)
        {
            // A renderer destroyed since the swap, such as unequipped gear, is skipped.
            if (entry.Key)
                entry.Key.sharedMaterials = entry.Value;
        }

        _originals.Clear();
    }

    private static Material Ghost(Material original)
    {
        if (original == null)
            return null;
        // Ghost materials are cached forever by original material.
        if (Ghosts.TryGetValue(original, out Material ghost))
            return ghost;
        // The ghost material is a copy of the game's cave crystal material
        // (Pickable_MountainCaveCrystal).
        if (!_base)
        {
            GameObject crystal = ZNetScene.instance
                ? ZNetScene.instance.GetPrefab("Pickable_MountainCaveCrystal")
                : null;
            MeshRenderer mesh = crystal ? crystal.GetComponentInChildren<MeshRenderer>(true) : null;
            _base = mesh ? mesh.sharedMaterial : null;
            if (!_base)
                return null;
        }

        ghost = new Material(_base) { name = original.name + " (hidden)" };
        // The original's texture is kept so the ghost still shows its outline and details.
        ghost.mainTexture = original.HasProperty("_MainTex") ? original.mainTexture : null;
        ghost.color = new Color(0.85f, 0.85f, 0.9f, Alpha);
        // Emission is turned off so a glowing base does not light up the ghost.
        if (ghost.HasProperty("_EmissionColor"))
            ghost.SetColor("_EmissionColor", Color.black);

        Ghosts[original] = ghost;
        return ghost;
    }

    private static Material _base;
}
