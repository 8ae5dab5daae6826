/*
 * Darkens the creature's look once, after the base setup. Each renderer's shared materials are
 * swapped for tinted copies. The skinned renderer named "body" gets the skin tone and every other
 * non-particle renderer gets the gear tone. The copies are cached per source material in a static
 * map, so all instances share one dark copy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    public class DarkValkyrieBody : RandgrisBody
    {
        static readonly Color Gear = new Color(0.22f, 0.16f, 0.26f);
        static readonly Color Skin = new Color(0.62f, 0.58f, 0.64f);

        /// <summary>
        /// Maps each source material to its dark copy. Static and never cleared.
        /// </summary>
        readonly static Dictionary<Material, Material> Dark = new Dictionary<Material, Material>();
        protected override void Awake()
        {
            base.Awake();

            foreach (var r in gameObject.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                var materials = r.sharedMaterials;
                var skin = r is SkinnedMeshRenderer && r.name == "body";
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i])
                        materials[i] = Darken(materials[i], skin ? Skin : Gear);
                r.sharedMaterials = materials;
            }
        }

        static Material Darken(Material m, Color tint)
        {
            if (Dark.ContainsValue(m))
                return m; // a later instance of one already dark

            // The `&& d` test rebuilds a cached copy that has since been destroyed.
            if (Dark.TryGetValue(m, out var d) && d)
                return d;

            d = new Material(m) { name = m.name + "_Dark" };
            if (d.HasProperty("_Color"))
                d.color = m.color * tint;
            if (d.HasProperty("_EmissionColor"))
                d.SetColor("_EmissionColor", Color.black);
            return Dark[m] = d;
        }
    }
}
