/*
 * Adds one trophy item per boss and later gives each one the boss's own head as its model.
 * Register waits for VanillaPrefabs, then AddItems clones a vanilla trophy for each entry in All.
 * BuildModels runs Head for every boss. Head asks Cut to take the head-weighted triangles out of
 * each skinned mesh, adds the head parts and any hat, and Mount then combines the pieces into the
 * trophy's attach. BuildModels must come after the trophies are registered and the boss models are
 * built, because Head looks up both and quietly does nothing if either is missing.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using RagnarokJobs.Creatures;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>Each boss's trophy: one item per boss, built on a vanilla trophy, whose model is replaced by the boss's own head once the boss models are built.</summary>
public static class MvpTrophies
{
    /// <summary>
    /// These names serve both as the item prefab names and as the keys Head uses to find the trophy
    /// prefab again.
    /// </summary>
    public const string Eddga = "RO_TrophyEddga";
    public const string Drake = "RO_TrophyDrake";
    public const string Garm = "RO_TrophyGarm";

    /// <summary>The Orc Lord's trophy.</summary>
    public const string OrcLord = "RO_TrophyOrcLord";

    /// <summary>The Golden Thief Bug's trophy.</summary>
    public const string GoldenThiefBug = "RO_TrophyGoldenThiefBug";

    public const string Ifrit = "RO_TrophyIfrit";
    public const string Randgris = "RO_TrophyRandgris";
    public const string Nidhoggr = "RO_TrophyNidhoggr";
    public const string StormyKnight = "RO_TrophyStormyKnight";

    /// <summary>The trophy's drop chance.</summary>
    public const float Chance = 0.6f;

    /// <summary>
    /// This is the largest extent the mounted head may have inside attach. For example, a combined
    /// head 2.48 units across gets a scale of 0.62 / 2.48 = 0.25.
    /// </summary>
    private const float Size = 0.62f;

    /// <summary>
    /// Each entry holds the new item name, the vanilla trophy prefab it is cloned from, the display
    /// name and the description. Drake and Stormy Knight both start from TrophyDraugrElite.
    /// </summary>
    private static readonly (string name, string trophy, string display, string flavor)[] All =
    {
        (Eddga, "TrophyBjorn", "Eddga trophy", "The striped head of the Tiger Lord, still snarling."),
        (Drake, "TrophyDraugrElite", "Captain Drake trophy", "The drowned jarl's head, his hat still on it."),
        (Garm, "TrophyFenring", "Garm trophy", "The frost wolf's head. Its fur is cold to the touch."),
        (OrcLord, "TrophyGoblinBrute", "Orc Lord trophy", "The fuling warlord's tusked head."),
        (GoldenThiefBug, "TrophySeeker", "Golden Thief Bug trophy", "The gilded hoarder's head, its shell bright as coin."),
        (Ifrit, "TrophyCharredMage", "Ifrit trophy", "The flame lord's head. It is still warm."),
        (Randgris, "TrophyFallenValkyrie", "Valkyrie Randgris trophy", "The chooser of the slain's winged helm and pale face."),
        (Nidhoggr, "TrophyDragonQueen", "Nidhoggr trophy", "The shadow dragon's horned head. Its eyes still smoulder."),
        (StormyKnight, "TrophyDraugrElite", "Stormy Knight trophy", "The storm knight's helm, frost still in its seams."),
    };

    public static void Register() => VanillaPrefabs.WhenReady(AddItems);

    private static void AddItems()
    {
        // Each entry is handled on its own, so a missing template skips only that trophy, with a
        // warning.
        foreach (var (name, trophy, display, flavor) in All)
        {
            // A name that VanillaPrefabs.Existing reports is skipped, so the item is not added a
            // second time.
            if (VanillaPrefabs.Existing(name))
            {
                continue;
            }
            if (!Jotunn.Managers.PrefabManager.Instance.GetPrefab(trophy))
            {
                Plugin.Log.LogWarning($"{display}: no {trophy} to make it from");
                continue;
            }

            var cfg = new Jotunn.Configs.ItemConfig
            {
                Name = display,
                Description = flavor,
            };

            // The clone keeps the vanilla trophy's prefab, and with it the attach child that Mount
            // later empties and refills.
            var item = new Jotunn.Entities.CustomItem(name, trophy, cfg);
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
            shared.m_maxStackSize = 20;
            shared.m_teleportable = true;
            JobWeapons.SetIcon(item);
            Jotunn.Managers.ItemManager.Instance.AddItem(item);
        }
    }

    /// <summary>Swaps each trophy's model for the head cut from its boss's built model, with the boss's head parts or hat added.</summary>
    internal static void BuildModels()
    {
        // The bone name must match the Transform name in the boss's rig exactly; Golden Thief
        // Bug's is the lowercase "head". Any parts array is filtered inside Head down to the
        // entries on this bone.
        Head(Eddga, Creatures.Eddga.Def, "Head", EddgaPartsData.Parts);
        Head(Drake, Creatures.Drake.Def, "Head", null, hat: "RO_CaptainShipHat");
        Head(Garm, Creatures.Garm.Def, "Head", null);
        Head(OrcLord, Creatures.OrcLord.Def, "Head", OrcLordPartsData.Parts);
        Head(GoldenThiefBug, Creatures.GoldenThiefBug.Def, "head", null);
        Head(Ifrit, Creatures.Ifrit.Def, "Head", null);
        Head(Randgris, Creatures.Randgris.Def, "Head", RandgrisPartsData.Parts);
        Head(Nidhoggr, Creatures.Nidhoggr.Def, "Head", null);
        Head(StormyKnight, Creatures.StormyKnight.Def, "Head", null, hat: "RO_StormyKnightHelm");
    }

    /// <summary>Cuts the head off the boss's skinned meshes, adds the parts and the hat that ride on the head bone, and mounts the result on the trophy.
    /// Whatever goes wrong leaves the vanilla trophy.</summary>
    private static void Head(string trophy, RoMobDef def, string headBone, (string asset, string bone, float x, float y, float z, float dx, float dy, (float dz, float rx, float ry, float rz, float scale) tail)[] parts, string hat = null)
    {
        // If the trophy prefab or the built boss is missing, Head returns with nothing logged and
        // the vanilla model stays.
        var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(trophy);
        var unit = def.Built;
        if (!prefab || !unit)
        {
            return;
        }
        try
        {
            // Every piece is expressed in the boss root's local space. For a renderer, unitMat
            // times its localToWorldMatrix maps its mesh vertices into that space.
            var unitMat = unit.transform.worldToLocalMatrix;
            var pieces = new List<(Mesh mesh, Matrix4x4 toLocal, Material[] mats)>();
            SkinnedMeshRenderer headSmr = null;
            foreach (var smr in unit.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Empty, disabled and "inside" meshes stay out.
                if (!smr.sharedMesh || !smr.enabled || smr.name == "inside")
                {
                    continue;
                }
                // Cut returns null for meshes that carry no head, so body-only parts drop out
                // here.
                Mesh head = Cut(smr, headBone);
                if (head == null)
                {
                    continue;
                }
                // The first cut mesh frames the head, unless a "body" mesh comes along.
                if (!headSmr || smr.name == "body")
                {
                    headSmr = smr;
                }
                pieces.Add((head, unitMat * smr.transform.localToWorldMatrix, smr.sharedMaterials));
            }
            if (pieces.Count == 0)
            {
                Plugin.Log.LogWarning($"{trophy}: {def.Name}'s head couldn't be read: the vanilla trophy stays");
                return;
            }

            var frame = Matrix4x4.identity;
            // If framing fails or there is no head renderer, toBody stays identity and both the
            // parts and the hat are skipped, since they are placed relative to the framed head.
            bool framed = headSmr && RoBulkBody.Frame(headSmr, out _, out frame);
            var toBody = framed ? unitMat * headSmr.transform.localToWorldMatrix * frame : Matrix4x4.identity;

            if (framed && parts != null)
            {
                // Each part is positioned at (x, y, z), looks along (dx, dy, dz) with (rx, ry, rz)
                // as its up vector, and is scaled uniformly; toBody then carries it into the boss
                // root's space.
                foreach (var p in parts.Where(p => p.bone == headBone))
                {
                    var (pMesh, pMats) = RoMobs.Model(p.asset);
                    if (pMesh)
                    {
                        var rig = Matrix4x4.TRS(new Vector3(p.x, p.y, p.z), Quaternion.LookRotation(new Vector3(p.dx, p.dy, p.tail.dz), new Vector3(p.tail.rx, p.tail.ry, p.tail.rz)), Vector3.one * p.tail.scale);
                        pieces.Add((pMesh, toBody * rig, pMats));
                    }
                }
            }
            // The hat sits above the framed head.
            if (framed && hat != null)
            {
                var helm = Jotunn.Managers.PrefabManager.Instance.GetPrefab(hat);
                // The hat mesh is the first MeshFilter under the helm prefab's "attach" child. It
                // is only used when a MeshRenderer sits on the same object to supply its
                // materials.
                var hatFilter = helm ? helm.transform.Find("attach")?.GetComponentInChildren<MeshFilter>(true) : null;
                var hatRenderer = hatFilter ? hatFilter.GetComponent<MeshRenderer>() : null;
                if (hatFilter && hatRenderer)
                {
                    // A fixed offset, 1.806 up and 0.01 back in the framed head's space, seats the
                    // hat on the head.
                    pieces.Add((hatFilter.sharedMesh, toBody * Matrix4x4.Translate(new Vector3(0f, 1.806f, -0.01f)), hatRenderer.sharedMaterials));
                }
            }
            Mount(prefab, pieces, trophy);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"{trophy}: head not built ({e.Message}): the vanilla trophy stays");
        }
    }

    /// <summary>The part of a skinned mesh that rides on the head bone: a triangle is kept when each of its three vertices is at least
    /// half weighted to the head or a bone under it. Null when the mesh can't be read, has no head bone or no weights, or keeps nothing.</summary>
    private static Mesh Cut(SkinnedMeshRenderer smr, string headBone)
    {
        var mesh = smr.sharedMesh;
        if (!mesh.isReadable)
        {
            return null;
        }
        var bones = smr.bones;
        // Only the first bone with this name is used.
        var head = bones.FirstOrDefault(b => b && b.name == headBone);
        if (!head)
        {
            return null; // this part doesn't carry the head
        }

        // This array runs parallel to bones, and a null bone counts as off the head. Descendants
        // count as on it, so a jaw bone parented under the head keeps its triangles.
        var onHead = bones.Select(b => b && (b == head || b.IsChildOf(head))).ToArray();
        var weights = mesh.boneWeights;
        if (weights.Length != mesh.vertexCount)
        {
            return null; // no weights: a plain part follows the body, not the bone it happens to be named after
        }
        bool Riding(int v)
        {
            var w = weights[v];
            float onHeadWeight = 0f;
            // Each index is checked against the bone count; an index past the end counts as not on
            // the head.
            if (w.boneIndex0 < onHead.Length && onHead[w.boneIndex0]) onHeadWeight += w.weight0;
            if (w.boneIndex1 < onHead.Length && onHead[w.boneIndex1]) onHeadWeight += w.weight1;
            if (w.boneIndex2 < onHead.Length && onHead[w.boneIndex2]) onHeadWeight += w.weight2;
            if (w.boneIndex3 < onHead.Length && onHead[w.boneIndex3]) onHeadWeight += w.weight3;
            // For example, 0.3 on head, 0.3 on a child jaw and 0.4 on the neck gives 0.6, so the
            // vertex is kept. 0.4 on head and 0.6 on the neck gives 0.4, so it is dropped.
            return onHeadWeight >= .5f;
        }

        var vertices = mesh.vertices;
        var normals = mesh.normals;
        var uvs = mesh.uv;
        // The remap spans all submeshes, so a vertex shared by several kept triangles, even across
        // submeshes, is copied only once.
        var remap = new Dictionary<int, int>();
        var outVerts = new List<Vector3>();
        var outNormals = new List<Vector3>();
        var outUvs = new List<Vector2>();
        var outTris = new List<List<int>>();
        for (int sm = 0; sm < mesh.subMeshCount; sm++)
        {
            var tris = mesh.GetTriangles(sm);
            var outTri = new List<int>();
            // The i + 2 bound ignores a trailing incomplete triangle instead of reading past the
            // array.
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                if (!(Riding(tris[i]) && Riding(tris[i + 1]) && Riding(tris[i + 2])))
                {
                    continue;
                }
                for (int k = 0; k < 3; k++)
                {
                    int v = tris[i + k];
                    if (!remap.TryGetValue(v, out int ni))
                    {
                        remap[v] = ni = outVerts.Count;
                        outVerts.Add(vertices[v]);
                        // When normals or UVs don't cover every vertex, each copied vertex gets up
                        // or zero instead.
                        outNormals.Add(normals.Length == vertices.Length ? normals[v] : Vector3.up);
                        outUvs.Add(uvs.Length == vertices.Length ? uvs[v] : Vector2.zero);
                    }
                    outTri.Add(ni);
                }
            }
            // A submesh with no kept triangles is still added, empty, so submesh indices keep
            // lining up with the renderer's materials in Mount.
            outTris.Add(outTri);
        }
        if (outVerts.Count == 0)
        {
            return null;
        }

        var headMesh = new Mesh { name = smr.sharedMesh.name + "_head" };
        // A 16-bit index buffer reaches only 65535, so larger cuts switch to 32-bit indices.
        if (outVerts.Count > 65000)
        {
            headMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }
        headMesh.SetVertices(outVerts);
        headMesh.SetNormals(outNormals);
        headMesh.SetUVs(0, outUvs);
        headMesh.subMeshCount = outTris.Count;
        for (int sm = 0; sm < outTris.Count; sm++)
        {
            headMesh.SetTriangles(outTris[sm], sm);
        }
        headMesh.RecalculateBounds();
        return headMesh;
    }

    /// <summary>Combines the pieces into one mesh and puts it in place of the trophy's attach children, scaled to the trophy's size,
    /// centred and standing on its back face, with a box collider round it.</summary>
    private static void Mount(GameObject prefab, List<(Mesh mesh, Matrix4x4 toLocal, Material[] mats)> pieces, string name)
    {
        var instances = new List<CombineInstance>();
        var combined = new List<Material>();
        foreach (var (mesh, toLocal, mats) in pieces)
        {
            for (int sm = 0; sm < mesh.subMeshCount; sm++)
            {
                instances.Add(new CombineInstance { mesh = mesh, subMeshIndex = sm, transform = toLocal });
                // Materials are matched to submeshes by index, and the last one repeats if there
                // are too few. With 3 submeshes and 2 materials the result is mats[0], mats[1],
                // mats[1].
                combined.Add(mats != null && mats.Length > 0 ? mats[Mathf.Min(sm, mats.Length - 1)] : null);
            }
        }
        // The combined pieces can exceed the 16-bit vertex limit, so 32-bit indices are always
        // used here.
        var mesh1 = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        // Keeping submeshes separate gives one submesh per CombineInstance, in the same order as
        // the combined material list.
        mesh1.CombineMeshes(instances.ToArray(), mergeSubMeshes: false, useMatrices: true);
        mesh1.RecalculateBounds();

        // Without an attach child, the combined mesh is built but never used, and the prefab is
        // left unchanged.
        var attach = prefab.transform.Find("attach");
        if (!attach)
        {
            return;
        }
        // The second argument lets DestroyImmediate remove objects that belong to an asset, as a
        // prefab's children can.
        foreach (var lod in attach.GetComponentsInChildren<LODGroup>(true))
        {
            UnityEngine.Object.DestroyImmediate(lod, true);
        }
        foreach (Transform child in attach.Cast<Transform>().ToArray())
        {
            UnityEngine.Object.DestroyImmediate(child.gameObject, true);
        }

        var b = mesh1.bounds;
        // The 0.01 floor keeps a degenerate, near-zero-size mesh from producing a huge or infinite
        // scale.
        float scale = Size / Mathf.Max(0.01f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
        var trophyMesh = new GameObject(name + "Head");
        trophyMesh.transform.SetParent(attach, false);
        trophyMesh.transform.localScale = Vector3.one * scale;
        // This centres x and y and puts the back face (min z) at z = 0, then shifts 0.05 toward
        // -z. For example, with center (0, 1, 0.2), min z -0.3 and scale 0.5, the position is (0,
        // -0.5, 0.15) + (0, 0, -0.05) = (0, -0.5, 0.1).
        trophyMesh.transform.localPosition = -new Vector3(b.center.x, b.center.y, b.min.z) * scale + new Vector3(0f, 0f, -0.05f);
        trophyMesh.AddComponent<MeshFilter>().sharedMesh = mesh1;
        trophyMesh.AddComponent<MeshRenderer>().sharedMaterials = combined.ToArray();
        var col = trophyMesh.AddComponent<BoxCollider>();
        // The collider uses the unscaled mesh bounds; the object's own scale sizes it to match the
        // visible head.
        col.center = b.center;
        col.size = b.size;
    }
}
