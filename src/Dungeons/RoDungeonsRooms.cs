using UnityEngine;

namespace RagnarokJobs.Dungeons
{
  public static partial class RoDungeons
  {
    /// <summary>
    /// Filled by Location during Build and read by GiveInterior.
    /// </summary>
    static readonly System.Collections.Generic.List<Location> _locations = new System.Collections.Generic.List<Location>();

    // vanilla trees and their scale
    static readonly (string Name, float Size)[] TreeKinds =
    {
      ("Beech1", 0.30f), ("Birch1", 0.36f),
    };

    // stripped copies of the vanilla plants, by prefab name
    static readonly System.Collections.Generic.Dictionary<string, GameObject> TreeLooks =
      new System.Collections.Generic.Dictionary<string, GameObject>();

    /// <summary>
    /// The size scales each bush; the hash in Bushes picks one of these two entries.
    /// </summary>
    static readonly (string Name, float Size)[] BushKinds =
    {
      ("Bush01", 0.80f), ("shrub_2", 0.90f),
    };

    // the brazier flames' textures
    static readonly (string Name, string Texture)[] FireTextures =
    {
      ("FlameA", "fire_a.bmp"), ("FlameB", "fire_b.bmp"),
    };
  }
}
