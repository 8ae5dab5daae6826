using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.Ui;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RagnarokJobs.Items;

/// <summary>
/// Raincoat: a long hooded coat dyed dandelion yellow, built on the Deer Hide Cape. While it is worn, its status effect keeps
/// the wearer from getting Wet.
/// </summary>
public static class Raincoat
{
    public const string Prefab = "RO_Raincoat";
    public const string EffectName = "RO_Raincoat";

    private const string Template = "CapeDeerHide";
    private const string RobeTemplate = "ArmorMageChest";
    private const string HoodTemplate = "HelmetMage";
    private const string HoodName = "RO_RaincoatHood";

    private static readonly int PrefabHash = Prefab.GetStableHashCode();
    private static readonly int EffectHash = EffectName.GetStableHashCode();
    private static readonly int ChestTex = Shader.PropertyToID("_ChestTex");
    private static readonly int ChestBump = Shader.PropertyToID("_ChestBumpMap");
    private static readonly int ChestMetal = Shader.PropertyToID("_ChestMetal");

    private static Texture2D _bodyTex;
    private static Texture _bodyBump;
    private static Material _coatMaterial;
    private static readonly Dictionary<Material, Material> Yellow = new();

    // The cape's own material, and the coat's copy of it with the coat texture.
    private static Material _capeMaterial;
    private const string CoatName = "RO_RaincoatCoat";

    public static void Register() => VanillaPrefabs.WhenReady(AddItem);

    private static void AddItem()
    {
        PrepareLook();
        // PrepareLook runs before this check so the coat materials are set up even if the item
        // prefab already exists.
        if (VanillaPrefabs.Existing(Prefab))
        {
            return;
        }

        var effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = EffectName;
        effect.m_name = "Raincoat";
        effect.m_tooltip = "Oilskin keeps the rain out: you don't get Wet.";
        effect.m_icon = ModIcons.Item(EffectName);
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

        var item = new CustomItem(Prefab, Template, new ItemConfig
        {
            Name = "Raincoat",
            Description = "A long hooded coat of hide, stitched tight and waxed with resin, dyed dandelion yellow. Rain and water run off it: you don't get Wet.",
            CraftingStation = "piece_workbench",
            MinStationLevel = 3,
            Amount = 1,
            Requirements = new[]
            {
                new RequirementConfig("DeerHide", 4, 2),
                new RequirementConfig("LeatherScraps", 8, 4),
                new RequirementConfig("Resin", 12),
                new RequirementConfig("Dandelion", 6),
            },
        });
        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_maxQuality = 4;
        shared.m_armor = 1f;
        shared.m_armorPerLevel = 1f;
        shared.m_weight = 1.5f;
        // Clearing the damage modifiers, set status effect and set name keeps anything inherited
        // from the cape template from carrying over.
        shared.m_damageModifiers.Clear();
        shared.m_equipStatusEffect = effect;
        shared.m_setStatusEffect = null;
        shared.m_setName = "";
        JobWeapons.SetIcon(item);
        foreach (var r in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
        {
            Paint(r);
        }

        ItemManager.Instance.AddItem(item);
    }

    private static void PrepareLook()
    {
        // The coat is a copy of the cape's own material with the coat texture, so it keeps the cape's shader.
        var capePrefab = PrefabManager.Cache.GetPrefab<GameObject>(Template);
        var capeMesh = capePrefab ? capePrefab.transform.Find("attach_skin")?.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
        if (capeMesh && capeMesh.sharedMaterial)
        {
            _capeMaterial = capeMesh.sharedMaterial;
            _coatMaterial = MakeCoatMaterial(capeMesh.sharedMaterial);
        }
        else
        {
            Plugin.Log.LogWarning("Raincoat: no CapeDeerHide material, the coat won't show");
        }

        var robe = PrefabManager.Cache.GetPrefab<GameObject>(RobeTemplate);
        var source = robe ? robe.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial : null;
        if (source)
        {
            _bodyTex = Yellowed(source.GetTexture(ChestTex), "RO_RaincoatBody");
            _bodyBump = source.GetTexture(ChestBump);
        }
        else
        {
            Plugin.Log.LogWarning("Raincoat: no ArmorMageChest body texture, the sleeves stay as they are");
        }
    }

    /// <summary>Swaps each material of the renderer for a yellowed copy, made once per material.</summary>
    private static void Paint(Renderer r)
    {
        var mats = r.sharedMaterials;
        for (var i = 0; i < mats.Length; i++)
        {
            if (!mats[i]) continue;
            // Materials already made by this class are skipped, so painting a renderer a second
            // time does nothing.
            if (mats[i].name.StartsWith("RO_Raincoat")) continue;
            // A cached copy that has been destroyed tests false and is rebuilt.
            if (!Yellow.TryGetValue(mats[i], out var yellow) || !yellow)
            {
                Yellow[mats[i]] = yellow = MakeYellow(mats[i]);
            }
            mats[i] = yellow;
        }
        r.sharedMaterials = mats;
    }

    /// <summary>A copy of the cape's material for the coat: the same shading, with the coat texture.</summary>
    private static Material MakeCoatMaterial(Material template)
    {
        var m = new Material(template) { name = CoatName };
        if (m.HasProperty("_MainTex"))
        {
            m.SetTexture("_MainTex", RaincoatCoat.Texture());
        }
        if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.72f);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        // A cull value of 2 draws front faces only; the lining mesh covers the inside of the coat.
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 2f);
        return m;
    }

    private static Material MakeYellow(Material template)
    {
        var m = new Material(template) { name = "RO_RaincoatYellow" };
        var tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
        if (tex)
        {
            m.SetTexture("_MainTex", Yellowed(tex, "RO_RaincoatYellow"));
        }
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.55f);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        // No style recolouring and no self-lighting.
        if (m.HasProperty("_UseStyles")) m.SetFloat("_UseStyles", 0f);
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        m.DisableKeyword("_EMISSION");
        return m;
    }

    /// <summary>The texture redrawn in dandelion yellows, keeping its own shading depth.</summary>
    private static Texture2D Yellowed(Texture src, string name)
    {
        if (!src) return null;
        // Blitting into a readable sRGB render texture lets textures that cannot be read directly
        // be copied back into a Texture2D.
        var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;
        var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true)
        {
            name = name,
            wrapMode = src.wrapMode,
        };
        tex.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
        // The previously active render texture is restored before the temporary one is released.
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        var pixels = tex.GetPixels32();
        var min = 1f;
        var max = 0f;
        foreach (var p in pixels)
        {
            // Pixels under half alpha (below 128) are left out, so transparent areas do not
            // stretch the light range.
            if (p.a < 128) continue;
            var light = (0.3f * p.r + 0.59f * p.g + 0.11f * p.b) / 255f;
            min = Mathf.Min(min, light);
            max = Mathf.Max(max, light);
        }
        // The range is kept at 0.05 or more, so a flat texture does not divide by near zero. For
        // example, lights from 0.2 to 0.6 give a range of 0.4, and light 0.4 maps to t = 0.5.
        var range = Mathf.Max(0.05f, max - min);
        var dark = new Color(0.80f, 0.50f, 0.010f);
        var bright = new Color(1.00f, 0.82f, 0.10f);
        for (var i = 0; i < pixels.Length; i++)
        {
            var p = pixels[i];
            var light = (0.3f * p.r + 0.59f * p.g + 0.11f * p.b) / 255f;
            var t = Mathf.Clamp01((light - min) / range);
            // Raising t to the power 0.7 pushes mid tones toward the bright yellow; t = 0.5
            // becomes about 0.62.
            var c = Color.Lerp(dark, bright, Mathf.Pow(t, 0.7f));
            // Alpha is kept, so cut-outs in the source texture stay cut out.
            pixels[i] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), p.a);
        }
        tex.SetPixels32(pixels);
        // Passing true to Apply also rebuilds the mipmaps from the recoloured pixels.
        tex.Apply(true);
        return tex;
    }

    /// <summary>Shows the coat and hood on a player wearing the raincoat, and hides the items it covers.</summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
    public static class LookPatch
    {
        private static void Postfix(VisEquipment __instance)
        {
            if (!__instance.m_isPlayer || !__instance.m_bodyModel)
            {
                return;
            }
            // The raincoat is equipped in the shoulder slot, so the shoulder hash alone decides
            // whether the coat look is on.
            var on = __instance.m_currentShoulderItemHash == PrefabHash;
            var state = State.GetOrCreateValue(__instance);
            // The state lives in a ConditionalWeakTable, so it goes away with its VisEquipment and
            // the first pass runs once per instance.
            if (!state.Seen)
            {
                // Leftovers from an earlier coat or hood are removed once, never reused.
                state.Seen = true;
                // The coat sits beside the body model, under the body's parent, and the hood on
                // the helmet joint, which is where these lookups and the later Finds expect them.
                var holder = __instance.m_bodyModel.transform.parent;
                foreach (var name in new[] { CoatName, HoodName })
                {
                    var leftover = (name == HoodName ? __instance.m_helmet : holder).Find(name);
                    if (leftover)
                    {
                        // DestroyImmediate removes them at once, so the Find calls later in this
                        // postfix cannot pick up a stale object.
                        Object.DestroyImmediate(leftover.gameObject);
                    }
                }
            }
            Body(__instance, state, on);
            Coat(__instance, on);
            Hood(__instance, on);
        }

        /// <summary>The yellow body paint under the coat, put back to the empty body when the coat comes off.</summary>
        private static void Body(VisEquipment vis, Worn state, bool coat)
        {
            var body = vis.m_bodyModel.material;
            if (coat && _bodyTex)
            {
                // The body material is only rewritten when the texture differs, so repeated
                // updates while worn leave it alone.
                if (body.GetTexture(ChestTex) != _bodyTex)
                {
                    body.SetTexture(ChestTex, _bodyTex);
                    body.SetTexture(ChestBump, _bodyBump);
                    body.SetTexture(ChestMetal, null);
                }
                // Chest items are hidden under the coat.
                if (vis.m_chestItemInstances != null)
                {
                    foreach (var inst in vis.m_chestItemInstances)
                    {
                        if (inst && inst.activeSelf) inst.SetActive(false);
                    }
                }
                state.Coat = true;
            }
            else if (state.Coat)
            {
                // The flag ensures the body is reset only once after the coat comes off, not on
                // every update without it.
                state.Coat = false;
                body.SetTexture(ChestTex, vis.m_emptyBodyTexture);
                body.SetTexture(ChestBump, vis.m_emptyBodyBumpTexture);
                body.SetTexture(ChestMetal, null);
                // Resetting the chest hash makes the game treat the chest as changed and attach
                // the real chest item again on its next update.
                vis.m_currentChestItemHash = int.MinValue;
            }
        }

        /// <summary>The coat itself: a custom wear model when one exists, else the coat mesh skinned to the body with the coat's paint on.</summary>
        private static void Coat(VisEquipment vis, bool want)
        {
            var holder = vis.m_bodyModel.transform.parent;
            var coat = holder.Find(CoatName);
            // A custom wear model takes priority; the built coat mesh is used only when no wear
            // model exists or the cape material is missing.
            if (want && !coat && WearModels.Has(Prefab) && _capeMaterial)
            {
                if (WearModels.Attach(vis, Prefab, _capeMaterial, CoatName, false))
                {
                    vis.UpdateLodgroup();
                }
            }
            else if (want && !coat && _coatMaterial)
            {
                // Outer coat and inner lining, bound to the body's own skeleton so they move with the wearer.
                var parts = RaincoatCoat.For(vis.m_bodyModel);
                if (parts != null)
                {
                    var outer = Skinned(vis, holder, CoatName, parts.Outer);
                    // The lining is a child of the outer coat, so destroying the coat also removes
                    // the lining.
                    var lining = Skinned(vis, outer.transform, "inside", parts.Inner);
                    // The lining never throws a shadow.
                    lining.GetComponent<SkinnedMeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    vis.UpdateLodgroup();
                }
            }
            else if (!want && coat)
            {
                Object.Destroy(coat.gameObject);
                vis.UpdateLodgroup();
            }
            // Shoulder items stay hidden while the coat is worn.
            if (want && vis.m_shoulderItemInstances != null)
            {
                foreach (var inst in vis.m_shoulderItemInstances)
                {
                    if (inst && inst.activeSelf) inst.SetActive(false);
                }
            }
        }

        private static GameObject Skinned(VisEquipment vis, Transform parent, string name, Mesh mesh)
        {
            var body = vis.m_bodyModel;
            var go = new GameObject(name) { layer = body.gameObject.layer };
            go.transform.SetParent(parent, false);
            // Only an object placed beside the body copies the body's transform; the lining
            // inherits it through the outer coat.
            if (parent == body.transform.parent)
            {
                // Beside the body: the body model's own transform.
                go.transform.localPosition = body.transform.localPosition;
                go.transform.localRotation = body.transform.localRotation;
                go.transform.localScale = body.transform.localScale;
            }
            var skin = go.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            // Sharing the body's bones and root bone lets the coat deform with the character's
            // animation.
            skin.bones = body.bones;
            skin.rootBone = body.rootBone;
            skin.sharedMaterial = _coatMaterial;
            // Updating off screen keeps the skinned bounds right when the body's own bounds would
            // cull the coat.
            skin.updateWhenOffscreen = true;
            return go;
        }

        /// <summary>
        /// The hood: a yellowed mage hood, unless a custom wear model already covers the head. Hair and helmet are hidden
        /// while the coat is worn.
        /// </summary>
        private static void Hood(VisEquipment vis, bool want)
        {
            // The hood is skipped when the wear model reports that it already covers the head.
            var headgear = want && !(WearModels.Has(Prefab) && WearModels.Load(Prefab)?.OnHead == true);
            var holder = vis.m_helmet;
            var hood = holder.Find(HoodName);
            if (headgear && !hood)
            {
                // The hood is attached to the helmet joint as a copy of the mage hood prefab, then
                // renamed so Find can locate it later.
                var attached = vis.AttachItem(HoodTemplate.GetStableHashCode(), 0, vis.m_helmet, false, false, 0);
                if (attached)
                {
                    attached.name = HoodName;
                    foreach (var r in attached.GetComponentsInChildren<Renderer>(true)) Paint(r);
                    vis.UpdateLodgroup();
                }
            }
            else if (!headgear && hood)
            {
                Object.Destroy(hood.gameObject);
                vis.UpdateLodgroup();
            }
            var hair = vis.m_hairItemInstance;
            // Hair and helmet are toggled only when their state differs from what is wanted, and
            // they are shown again when the coat comes off.
            if (hair && hair.activeSelf == want) hair.SetActive(!want);
            var helmet = vis.m_helmetItemInstance;
            if (helmet && helmet.activeSelf == want) helmet.SetActive(!want);
        }
    }

    private sealed class Worn
    {
        public bool Coat;
        public bool Seen;
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisEquipment, Worn> State = new();

    /// <summary>Wet is never added while the raincoat's effect is on.</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short))]
    public static class NoWetPatch
    {
        private static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
        {
            // Only the Wet effect is intercepted, and only while the raincoat's effect is on;
            // every other status effect goes through untouched.
            if (nameHash != SEMan.s_statusEffectWet || !__instance.HaveStatusEffect(EffectHash))
            {
                return true;
            }
            // Skipping the original leaves __result as null, so callers see that no Wet was added.
            __result = null;
            return false;
        }
    }

    /// <summary>A wetness already on while the raincoat's effect is on is removed.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
    public static class DryPatch
    {
        private static void Postfix(Player __instance)
        {
            var sem = __instance.GetSEMan();
            if (sem.HaveStatusEffect(EffectHash) && sem.HaveStatusEffect(SEMan.s_statusEffectWet))
            {
                // Wet that started before the coat was put on is removed on each environment
                // update, which the add-blocking prefix cannot do.
                sem.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            }
        }
    }
}
