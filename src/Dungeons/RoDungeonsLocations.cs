using UnityEngine;

namespace RagnarokJobs.Dungeons
{
  /// <summary>
  /// The pocket dungeons. A gate on the surface leads to levels built far above the
  /// world; warps lead from level to level and back out.
  /// </summary>
  public static partial class RoDungeons
  {
    /// <summary>
    /// Each name is the key the location is registered and looked up by; renaming one makes an
    /// existing world's gates unknown to the game.
    /// </summary>
    public const string PayonLocation = "RO_Dungeon_PayonCave";
    public const string GlastHeimLocation = "RO_Dungeon_GlastHeim";
    public const string GeffenLocation = "RO_Dungeon_Geffen";
    public const string PyramidLocation = "RO_Dungeon_Pyramid";
    public const string AbbeyLocation = "RO_Dungeon_Abbey";
    public const string ThorLocation = "RO_Dungeon_Thor";
    public const string OdinLocation = "RO_Dungeon_Odin";
    /// <summary>
    /// Shared group name handed to every dungeon location's config.
    /// </summary>
    internal const string Group = "RO_Dungeon";

    /// <summary>
    /// Inactive holder that keeps template objects alive across scene loads without them running;
    /// it is created on the first build.
    /// </summary>
    static GameObject _holder;
    /// <summary>
    /// Multipliers applied to every chunk light's range and intensity, on top of the dungeon's own
    /// reach and glow.
    /// </summary>
    const float BrazierReach = 2f;
    const float BrazierGlow = 1.4f;
    static GameObject _fire;
  }
}
