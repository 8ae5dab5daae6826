using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.SkillSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RagnarokJobs.Creatures {
  /// A humanoid mob built on the player's body, re-skinned per mob by a decal (field Skin) and wearing
  /// meshes with CapeDeerHide's material.
  public static class RoHumanoid {
    /// Whether the mob gets the player's body: it has a skin and doesn't keep the template's body.
    public static bool Has(RoMobDef def) => !string.IsNullOrEmpty(def.Skin) && !def.TemplateBody;

    /// The re-skinned body materials, one per skin.
    static readonly Dictionary<string, Material> Bodies = new Dictionary<string, Material>();
    static Texture2D _clear;

    /// The body of a player instead of the template's visual (the equipment's attach points are taken over
    /// by the matching ones of the copy).
    public static bool Rebody(GameObject prefab, RoMobDef def) {
      // Nothing is touched until the player prefab, its Visual and both VisEquipment components
      // are found, so a false return leaves the prefab's template body intact.
      var player = PrefabManager.Instance.GetPrefab("Player");
      var src = player ? player.transform.Find("Visual") : null;
      var srcVis = player ? player.GetComponent<VisEquipment>() : null;
      var vis = prefab.GetComponent<VisEquipment>();
      if (!src || !srcVis || !vis) return false;

      var old = prefab.transform.Find("Visual");
      // The old Visual is renamed before it goes so that a Find("Visual") can never pick it up
      // instead of the copy.
      if (old) { old.name = "Visual_template"; UnityEngine.Object.DestroyImmediate(old.gameObject, true); }
      // Instantiated with worldPositionStays false, the copy keeps the player's local pose under
      // the mob's root.
      var visual = UnityEngine.Object.Instantiate(src.gameObject, prefab.transform, false);
      visual.name = "Visual";
      var dev = visual.transform.Find("DevEffects");
      if (dev) UnityEngine.Object.DestroyImmediate(dev.gameObject, true);
      // LOD switching is turned off so the re-skinned body stays shown at every distance.
      foreach (var lod in visual.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;

      // re-attach the humanoid to his own equipment's attach points
      foreach (var f in typeof(VisEquipment).GetFields(BindingFlags.Public | BindingFlags.Instance)) {
        // Only Transform fields are attach points; each is matched in the copy by the name it has
        // on the player, and one the player lacks becomes null.
        if (f.FieldType != typeof(Transform)) continue;
        var theirs = f.GetValue(srcVis) as Transform;
        f.SetValue(vis, theirs ? Utils.FindChild(visual.transform, theirs.name) : null);
      }
      // With the player flag off and no models, VisEquipment no longer swaps in the player's own
      // body meshes or hair.
      vis.m_isPlayer = false;
      vis.m_models = new VisEquipment.PlayerModel[0];
      vis.m_hairPrefabPrefix = null;

      var body = visual.transform.Find("body")?.GetComponent<SkinnedMeshRenderer>();
      // Without a "body" renderer there is nothing to skin, so the prefab is reported as not
      // rebodied.
      if (!body) return false;
      vis.m_bodyModel = body;
      // The female mesh goes on before the skin, and the skin sets only the material, so both
      // survive.
      if (def.Female) Female(body, srcVis);
      Skin(body, def);
      foreach (var part in def.Wear ?? new string[0])
        Items.WearModels.Attach(vis, part, ClothMaterial(), part);

      // the body's own extra component, taken by the prefab itself
      if (def.BodyExtra != null && !prefab.GetComponent(def.BodyExtra))
        prefab.AddComponent(def.BodyExtra);

      // the footsteps on the player's feet
      var footstep = prefab.GetComponent<FootStep>();
      // FootStep would otherwise point at the template's feet, which were destroyed with the old
      // visual.
      if (footstep) footstep.m_feet = new[] {
        Utils.FindChild(visual.transform, "LeftFoot"),
        Utils.FindChild(visual.transform, "RightFoot")
      };
      return true;
    }

    /// CapeDeerHide's material, for what the humanoid wears.
    static Material ClothMaterial() {
      var cape = PrefabManager.Cache.GetPrefab<GameObject>("CapeDeerHide");
      var cloth = cape ? cape.transform.Find("attach_skin")?.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
      // A missing cape is logged, not fatal: the wear is attached with a null material.
      if (!cloth) Plugin.Log.LogWarning("CapeDeerHide's material not found: humanoid wear won't show");
      return cloth ? cloth.sharedMaterial : null;
    }

    static void Female(SkinnedMeshRenderer body, VisEquipment playerVis) {
      var models = playerVis ? playerVis.m_models : null;
      // Index 1 of the player's models is taken as the female body; with fewer than two models the
      // male mesh stays.
      if (models != null && models.Length > 1 && models[1].m_mesh) body.sharedMesh = models[1].m_mesh;
      else Plugin.Log.LogWarning("The player's female body not found: a female humanoid keeps the male one");
    }

    /// The mob's decal, through the player's shader: the extra layers are handed a clear texture, the bump
    /// maps go and the skin colour is white.
    static void Skin(SkinnedMeshRenderer body, RoMobDef def) {
      // One material per skin name is shared by every mob and ragdoll with that skin; a destroyed
      // cached material is rebuilt.
      if (!Bodies.TryGetValue(def.Skin, out var mat) || !mat) {
        // Copied from the body's material so the player's shader and its other settings carry
        // over.
        mat = new Material(body.sharedMaterial) { name = def.Skin };
        var skin = Texture(def.Skin);
        if (skin) mat.SetTexture("_MainTex", skin);
        // the extra layers are handed an all-transparent texture
        if (!_clear) {
          // Built once and shared by all skins; its four pixels are fully transparent, so the
          // chest and legs layers paint nothing.
          _clear = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "RO_Clear" };
          _clear.SetPixels(Enumerable.Repeat(new Color(0f, 0f, 0f, 0f), 4).ToArray());
          _clear.Apply();
        }
        foreach (var extra in new[] { "_ChestTex", "_LegsTex" })
          if (mat.HasProperty(extra)) mat.SetTexture(extra, _clear);
        foreach (var bump in new[] { "_SkinBumpMap", "_ChestBumpMap", "_LegsBumpMap" })
          if (mat.HasProperty(bump)) mat.SetTexture(bump, null);
        // White leaves the decal's own colours untinted.
        if (mat.HasProperty("_SkinColor")) mat.SetColor("_SkinColor", Color.white);
        Bodies[def.Skin] = mat;
      }
      body.sharedMaterial = mat;
    }

    internal static Texture2D Texture(string name) {
      // The resource name must be exactly "Humanoids/<name>.png" as embedded in this assembly.
      using var stream = typeof(RoHumanoid).Assembly.GetManifestResourceStream($"Humanoids/{name}.png");
      if (stream == null) { Plugin.Log.LogWarning($"Humanoids/{name}.png not embedded: {name} keeps the player's skin"); return null; }
      var png = new byte[stream.Length];
      // A single Read is trusted to fill the whole buffer.
      stream.Read(png, 0, png.Length);
      var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp };
      // LoadImage replaces the 2x2 placeholder with the PNG's real size.
      tex.LoadImage(png);
      return tex;
    }

    /// The humanoid's ragdoll: the player's, scaled and re-skinned like the mob, gone after 8 seconds
    /// without dropping items.
    public static GameObject BuildRagdoll(RoMobDef def) {
      var name = $"{def.Prefab}_ragdoll";
      // A ragdoll already built under this name is reused, so every mob def yields one ragdoll
      // prefab.
      var existing = VanillaPrefabs.Existing(name);
      if (existing) return existing;
      var playerRagdoll = PrefabManager.Instance.GetPrefab("Player_ragdoll");
      if (!playerRagdoll) return null;
      var ragdoll = PrefabManager.Instance.CreateClonedPrefab(name, playerRagdoll);
      // Scaled like the mob: with Scale 1.5 and a player scale of 1, the ragdoll is 1.5.
      ragdoll.transform.localScale = playerRagdoll.transform.localScale * def.Scale;
      var vis = ragdoll.GetComponent<VisEquipment>();
      var body = vis ? vis.m_bodyModel : ragdoll.GetComponentInChildren<SkinnedMeshRenderer>(true);
      if (body) {
        // Female and skin are applied as on the living mob, so the corpse matches it.
        if (def.Female) Female(body, PrefabManager.Instance.GetPrefab("Player")?.GetComponent<VisEquipment>());
        Skin(body, def);
        if (vis) {
          vis.m_isPlayer = false;
          vis.m_models = new VisEquipment.PlayerModel[0];
          foreach (var part in def.Wear ?? new string[0])
            Items.WearModels.Attach(vis, part, ClothMaterial(), part);
        }
      }
      if (def.BodyExtra != null && !ragdoll.GetComponent(def.BodyExtra))
        ragdoll.AddComponent(def.BodyExtra);
      var rag = ragdoll.GetComponent<Ragdoll>();
      // An 8 second lifetime, and no items dropped from the corpse.
      if (rag) { rag.m_ttl = 8f; rag.m_dropItems = false; }
      ragdoll.AddComponent<RoHumanoidDeath>();
      PrefabManager.Instance.AddPrefab(new CustomPrefab(ragdoll, false));
      return ragdoll;
    }
  }

  /// Plays the mob's dying sound when its ragdoll appears.
  public class RoHumanoidDeath : MonoBehaviour {
    void Start() {
      // The def is found by name prefix, because a spawned clone carries Unity's "(Clone)" suffix
      // after "_ragdoll".
      var def = RoMobs.All.FirstOrDefault(d => name.StartsWith(d.Prefab + "_ragdoll"));
      if (def != null) RoMobVisual.PlaySound(def, "die", transform.position, 1f);
    }
  }
}
