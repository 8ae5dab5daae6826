using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Dungeons;

/// <summary>The hover text shown over a dungeon warp.</summary>
public class RoWarpLabel : MonoBehaviour, Hoverable
{
    /// <summary>
    /// The label is lifted this many metres above the warp so it sits clear of the trigger.
    /// </summary>
    private const float HoverOffset = 12f;

    public string m_text;

    public string GetHoverText() => m_text;
    public string GetHoverName() => "";
    public float GetHoverOffset() => HoverOffset;
}

/// <summary>Walk onto it and the local player is moved to its target, with an
/// optional message in the middle of the screen.</summary>
public class RoWarp : MonoBehaviour
{
    public Transform m_target;
    public string m_message;
    /// <summary>Set on a warp that leads out of the dungeon.</summary>
    public bool m_leave;

    private float _used;

    private void OnTriggerEnter(Collider other)
    {
        var player = other.GetComponent<Player>();
        if (player == null || player != Player.m_localPlayer || m_target == null)
        {
            return;
        }

        // Two seconds must pass between uses, and a teleport already under way is left alone, so
        // standing in the trigger cannot chain warps.
        if (Time.time - _used < 2f || player.IsTeleporting())
        {
            return;
        }

        _used = Time.time;
        player.TeleportTo(m_target.position, m_target.rotation, false);
        if (!string.IsNullOrEmpty(m_message))
        {
            player.Message(MessageHud.MessageType.Center, m_message);
        }
    }
}
