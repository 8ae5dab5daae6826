using System.Linq;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

// A creature caught in Freeze is built into a crystal cage out of prefabs
// every Valheim world already ships -- no foreign asset. The rocks use the
// mesh and material of Pickable_MountainCaveCrystal; the mist is vfx_Frost
// and the cracks are vfx_icecube_destroyed.
public static class FreezeVisuals
{
    static bool _loaded;
    static Mesh _crystal;
    static Material _ice;
    static GameObject _mist, _shatter, _startSound, _breakSound;

    static bool Load()
    {
        // After the first call this returns whether the crystal mesh was found, never rescanning.
        if (_loaded) return _crystal;
        // Without a scene nothing is marked loaded, so a later call can still try.
        if (!ZNetScene.instance) return false;
        // Loaded once: a prefab the scene lacks is a build change, not a
        // condition to retry against after every creature the player meets.
        _loaded = true;
        GameObject crystal = ZNetScene.instance.GetPrefab("Pickable_MountainCaveCrystal");
        MeshFilter rock = crystal ? crystal.GetComponentsInChildren<MeshFilter>(true)
            .FirstOrDefault(f => f.sharedMesh && f.GetComponent<MeshRenderer>()) : null;
        if (!rock)
        {
            RagnarokJobs.Plugin.Log.LogWarning("Pickable_MountainCaveCrystal not found: frozen creatures get no ice crystals");
            return false;
        }
        _crystal = rock.sharedMesh;
        // The material is copied so the tint does not recolor the crystal pickables in the world.
        _ice = new Material(rock.GetComponent<MeshRenderer>().sharedMaterial) { name = "RO_FrozenIce" };
        _ice.color = new Color(0.62f, 0.86f, 1f, 0.42f); // a light, translucent ice blue
        if (_ice.HasProperty("_EmissionColor"))
        {
            _ice.EnableKeyword("_EMISSION");
            _ice.SetColor("_EmissionColor", new Color(0.08f, 0.22f, 0.35f));
        }
        _mist = ZNetScene.instance.GetPrefab("vfx_Frost");
        _shatter = ZNetScene.instance.GetPrefab("vfx_icecube_destroyed");
        _startSound = ZNetScene.instance.GetPrefab("sfx_Frost_Start");
        _breakSound = ZNetScene.instance.GetPrefab("sfx_ice_destroyed");
        return true;
    }

    // The crystal mesh and the ice material, for other skills sharing the
    // crystal look. False when the prefab scan missed.
    internal static bool TryIce(out Mesh crystal, out Material ice)
    {
        bool loaded = Load();
        crystal = _crystal;
        ice = _ice;
        return loaded && crystal && ice;
    }

    // The shatter sound and vfx at an arbitrary world position, sized by
    // `scale`.
    internal static void ShatterAt(Vector3 center, float scale)
    {
        if (!Load()) return;
        Puff(_shatter, center, scale, 5f);
        Puff(_breakSound, center, 1f, 3f);
    }

    // Puffs the frost mist and sound, then builds the crystal cage around the
    // creature. Null when the assets are missing.
    public static FrozenShell Show(Character c)
    {
        if (!Load()) return null;
        Vector3 size = Size(c);
        Vector3 center = c.transform.position + Vector3.up * size.y * 0.5f;
        Puff(_mist, center, Mathf.Max(size.x, size.z) * 2f, 3f);
        Puff(_startSound, center, 1f, 3f);
        GameObject go = new GameObject("RO_FrozenShell");
        go.transform.SetParent(c.transform, false); // the cage follows the creature
        Vector3 w = c.transform.lossyScale; // shell children keep world scale even on scaled creatures
        // The inverse of the creature's world scale cancels it, so a creature scaled 2x still gets
        // rocks at their built size.
        go.transform.localScale = new Vector3(1f / w.x, 1f / w.y, 1f / w.z);
        FrozenShell shell = go.AddComponent<FrozenShell>();
        shell.Build(size, _crystal, _ice);
        return shell;
    }

    // Break the ice: the shatter vfx and sound, then the rocks let go.
    public static void Shatter(FrozenShell shell)
    {
        if (!shell) return;
        Vector3 center = shell.Center;
        // The burst is sized to the cage, held between 0.4 and 3 so tiny or huge creatures still
        // get a visible but bounded puff.
        float r = Mathf.Clamp(shell.Width * 1.2f, 0.4f, 3f);
        Puff(_shatter, center, r, 5f);
        Puff(_breakSound, center, 1f, 3f);
        shell.Burst();
    }

    // Half extents in x and z, full height in y, from the creature's capsule.
    static UnityEngine.Vector3 Size(Character c)
    {
        CapsuleCollider cap = c.GetCollider();
        if (!cap) return new Vector3(0.5f, 1.8f, 0.5f); // no collider: a soldier's footprint
        float r = cap.radius;
        float len = Mathf.Max(cap.height, 2f * r); // the capsule height includes both caps
        // Each axis of the size takes its own radius or half length, then the
        // creature's scale on that axis.
        Vector3 local = cap.direction == 0 ? new Vector3(len / 2f, r, r)
            : cap.direction == 2 ? new Vector3(r, r, len / 2f) : new Vector3(r, len / 2f, r);
        local = Vector3.Scale(local, c.transform.lossyScale);
        // Height from the feet: the capsule's scaled center height plus its half length reaches
        // the top.
        float centerY = cap.center.y * c.transform.lossyScale.y + local.y;
        // The height covers the collider's top.
        return new Vector3(local.x, Mathf.Max(centerY, 2f * local.y), local.z);
    }

    static void Puff(GameObject prefab, Vector3 pos, float scale, float lifetime)
    {
        if (!prefab) return;
        // The fx prefabs carry inert ZNetViews only their owner copy arms: a
        // client puff without a net id logs "invalid netview" on the host.
        ZNetView.m_forceDisableInit = true;
        GameObject o;
        // The flag is reset in finally so a failed instantiate cannot leave every later ZNetView
        // disabled.
        try { o = Object.Instantiate(prefab, pos, Quaternion.identity); }
        finally { ZNetView.m_forceDisableInit = false; }
        o.transform.localScale *= scale;
        foreach (ParticleSystem ps in o.GetComponentsInChildren<ParticleSystem>())
        {
            var main = ps.main;
            main.loop = false; // a one-shot: the crack does not keep hissing
        }
        // The lifetime also destroys looping children the loop flag did not reach.
        Object.Destroy(o, lifetime);
    }
}
