using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
  // The shared part of the bulked boss bodies. The body mesh gets a
  // bone-weighted up-scale, cached per source mesh and per boss. The boss's
  // armour pieces go on their bones, placed in the skeleton's own frame. The
  // key namespaces the cache and the piece names.
  public abstract class RoBulkBody : MonoBehaviour
  {
    // The cache key; also the piece-name stem.
    protected abstract string Key { get; }

    // Bone -> (width factor, tapered) for the body mesh; a tapered segment
    // eases from the full factor in its middle toward its ends.
    protected abstract Dictionary<string, (float factor, bool tapered)> Bulk { get; }

    // The armour pieces: model, bone, position, forward and up in the body
    // frame, and scale.
    protected abstract (string model, string bone, float x, float y, float z,
      float fx, float fy, (float fz, float ux, float uy, float uz, float s) tail)[] Parts { get; }

    // Bone -> (bone whose segment is measured, spread) for a sideways spread
    // along the body's right axis; none by default.
    protected virtual Dictionary<string, (string child, float spread)> Side => null;

    private string Piece => "RO_" + Key + "Piece";

    // The cloned bulked meshes, per source mesh and per boss, so a root reused
    // with another variant bulks again and no other user's meshes are
    // touched.
    private static readonly Dictionary<(Mesh, string), Mesh> Bulked = new();

    private static readonly Dictionary<string, string> Child = new()
    {
      { "Hips", "Spine" }, { "Spine", "Spine1" }, { "Spine1", "Spine2" },
      { "Spine2", "Neck" }, { "Neck", "Head" },
      { "LeftShoulder", "LeftArm" }, { "LeftArm", "LeftForeArm" },
      { "LeftForeArm", "LeftHand" }, { "LeftHand", "LeftHandMiddle1" },
      { "RightShoulder", "RightArm" }, { "RightArm", "RightForeArm" },
      { "RightForeArm", "RightHand" }, { "RightHand", "RightHandMiddle1" },
      { "LeftUpLeg", "LeftLeg" }, { "LeftLeg", "LeftFoot" },
      { "RightUpLeg", "RightLeg" }, { "RightLeg", "RightFoot" }
    };

    protected virtual void Awake()
    {
      SkinnedMeshRenderer body = GetComponent<VisEquipment>()?.m_bodyModel
                                 ?? GetComponentsInChildren<SkinnedMeshRenderer>(true)
                                     .FirstOrDefault(r => r.name == "body");
      if (!body || !body.sharedMesh) return;
      // When the renderer already holds one of the cached clones, the clone's source is recovered
      // so a second boss variant bulks the original mesh, not an already bulked one.
      Mesh source = Bulked.ContainsValue(body.sharedMesh)
                      ? Bulked.First(p => p.Value == (Object)body.sharedMesh).Key.Item1
                      : body.sharedMesh;
      Transform[] bones = body.bones;
      Matrix4x4[] bind = source.bindposes;
      // Bind poses and bones must pair one to one; otherwise the indices below would point at the
      // wrong bone.
      if (bind.Length != bones.Length) return;
      Dictionary<string, int> index = new Dictionary<string, int>();
      // The first bone of a given name wins, so a duplicate name never replaces an earlier index.
      for (int i = 0; i < bones.Length; i++)
        if (bones[i] && !index.ContainsKey(bones[i].name)) index[bones[i].name] = i;

      // The skeleton's own frame - bone rest positions taken from the bind
      // poses - and the frame-to-mesh matrix for placing the armour pieces.
      bool ok = ToBody(index, i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero),
                       out Matrix4x4 fromBody);

      // The right axis is the frame's first column normalised; with no frame it is zero, which
      // turns the side spread off while the bulk still runs.
      body.sharedMesh = BulkMesh(source, index, i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero),
                                 ok ? ((Vector3)fromBody.GetColumn(0)).normalized : Vector3.zero);
      // Without a frame the pieces could not be placed, but the body keeps its bulk.
      if (!ok) return;
      PlacePieces(bones, bind, index, fromBody, Parts, Piece);
    }

    // The armour pieces, modelled in the body frame, each on its bone; a
    // piece already present is skipped.
    internal static List<GameObject> PlacePieces(Transform[] bones, Matrix4x4[] bind,
      Dictionary<string, int> index, Matrix4x4 fromBody,
      (string model, string bone, float x, float y, float z, float fx, float fy, (float fz,
      float ux, float uy, float uz, float s) tail)[] parts, string piece)
    {
      List<GameObject> placed = new List<GameObject>();
      foreach (var p in parts)
      {
        // The piece name carries the model and its x offset, so a second Awake on the same
        // skeleton finds the existing piece and skips it.
        if (!index.TryGetValue(p.bone, out int b) || !bones[b]
            || bones[b].Find(piece + p.model + p.x)) continue;
        var (mesh, materials) = RoMobs.Model(p.model);
        if (!mesh) continue;
        Matrix4x4 frame = Matrix4x4.TRS(new Vector3(p.x, p.y, p.z),
          Quaternion.LookRotation(new Vector3(p.fx, p.fy, p.tail.fz), new Vector3(p.tail.ux, p.tail.uy, p.tail.uz)),
          Vector3.one * p.tail.s);
        // Body frame to mesh space through fromBody, then into the bone's local space through its
        // bind pose.
        Matrix4x4 world = bind[b] * fromBody * frame;
        GameObject m = new GameObject(piece + p.model + p.x);
        m.transform.SetParent(bones[b], false);
        m.transform.localPosition = world.GetColumn(3);
        // The rotation is rebuilt from the forward and up columns and the scale from the length of
        // the first column, so the result assumes uniform scale.
        m.transform.localRotation = Quaternion.LookRotation(world.GetColumn(2), world.GetColumn(1));
        m.transform.localScale = Vector3.one * ((Vector3)world.GetColumn(0)).magnitude;
        m.AddComponent<MeshFilter>().sharedMesh = mesh;
        m.AddComponent<MeshRenderer>().sharedMaterials = materials;
        placed.Add(m);
      }
      return placed;
    }

    // The frame of a skinned body: bone indices by name and the body-to-mesh
    // matrix. False when the body lacks the bones the frame is measured from.
    internal static bool Frame(SkinnedMeshRenderer body, out Dictionary<string, int> index,
      out Matrix4x4 fromBody)
    {
      index = new Dictionary<string, int>();
      fromBody = Matrix4x4.identity;
      if (!body || !body.sharedMesh) return false;
      Transform[] bones = body.bones;
      Matrix4x4[] bind = body.sharedMesh.bindposes;
      if (bind.Length != bones.Length) return false;
      for (int i = 0; i < bones.Length; i++)
        if (bones[i] && !index.ContainsKey(bones[i].name)) index[bones[i].name] = i;
      return ToBody(index, i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero), out fromBody);
    }

    // Up runs from the hips to the neck, left from the right thigh to the
    // left, front from the left ankle to the toes; the neck-to-hips length
    // sets the scale.
    private static bool ToBody(Dictionary<string, int> index,
      System.Func<int, Vector3> rest, out Matrix4x4 fromBody)
    {
      fromBody = Matrix4x4.identity;
      // All six bones are needed to measure the frame; any missing one leaves fromBody as identity
      // and returns false.
      if (new[] { "Hips", "Neck", "LeftUpLeg", "RightUpLeg", "LeftFoot", "LeftToeBase" }
          .Any(n => !index.ContainsKey(n))) return false;
      Vector3 At(string n) => rest(index[n]);
      Vector3 up = (At("Neck") - At("Hips")).normalized;
      // Left and front are projected off up and off each other, so the three axes come out
      // orthogonal even on a crooked rest pose.
      Vector3 left = Vector3.ProjectOnPlane(At("LeftUpLeg") - At("RightUpLeg"), up)
        .normalized;
      Vector3 front = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(
        At("LeftToeBase") - At("LeftFoot"), up), left).normalized;
      // The body frame takes a neck-to-hips distance of 0.66 as its unit. For example, a 1.32 gap
      // gives scale 2 and puts the origin 1.734 below the hips.
      float scale = (At("Neck") - At("Hips")).magnitude / 0.66f;
      Vector3 origin = At("Hips") - up * (0.867f * scale);
      // The first column is the negated left, so body x runs to the right.
      fromBody.SetColumn(0, -left * scale);
      fromBody.SetColumn(1, up * scale);
      fromBody.SetColumn(2, front * scale);
      fromBody.SetColumn(3, new Vector4(origin.x, origin.y, origin.z, 1f));
      return true;
    }

    // The bulk: each vertex is pushed away from its bones' segments by the
    // weighted factor, plus an optional sideways spread along the body's
    // right axis.
    private Mesh BulkMesh(Mesh mesh, Dictionary<string, int> index,
      System.Func<int, Vector3> rest, Vector3 right)
    {
      // The cache is keyed by source mesh and boss key; a destroyed clone fails the truth test and
      // is built again.
      if (Bulked.TryGetValue((mesh, Key), out var done) && done) return done;
      // A mesh that isn't readable has no vertex data to read, so the renderer keeps the source
      // mesh.
      if (!mesh.isReadable)
      {
        Plugin.Log.LogWarning(Key + ": " + mesh.name + " isn't readable, the body stays the player's build");
        return mesh;
      }

      // Each bone's segment - its rest position and its child's - and the
      // factor; a tapered segment peaks at the full factor in its middle and
      // keeps 0.55 of it at the ends (0.55 + 0.45*sin).
      var segs = new (Vector3 bottom, Vector3 top, float factor, bool tapered)?[mesh.bindposes.Length];
      // A bone counts only if it is in the bulk table and its child in the fixed chain is on the
      // skeleton. Child is indexed without a check, so every bulk key must be one of its keys.
      foreach (var pair in index)
        if (Bulk.TryGetValue(pair.Key, out var entry) && index.TryGetValue(Child[pair.Key], out int childIndex))
          segs[pair.Value] = (rest(pair.Value), rest(childIndex), entry.factor, entry.tapered);

      // The side spreads: the segment each is measured along, and whether it
      // follows that bone's own taper.
      var side = Side;
      // A spread with no child of its own is measured along its own bone and follows that bone's
      // taper; a named child is measured untapered.
      var sides = new (Vector3 bottom, Vector3 top, float factor, bool chained)?[mesh.bindposes.Length];
      if (side != null && right != Vector3.zero)
        foreach (var pair in index)
          if (side.TryGetValue(pair.Key, out var cfg))
          {
            string child = cfg.child ?? pair.Key;
            if (index.TryGetValue(child, out int bone) && Child.TryGetValue(child, out string tip)
                && index.TryGetValue(tip, out int end))
              sides[pair.Value] = (rest(bone), rest(end), cfg.spread, cfg.child == null);
          }

      Vector3[] start = mesh.vertices;
      BoneWeight[] weights = mesh.boneWeights;
      Vector3[] bulked = new Vector3[start.Length];
      for (int i = 0; i < start.Length; i++)
      {
        BoneWeight w = weights[i];
        Vector3 v = start[i];
        Vector3 move = Vector3.zero;
        void Push(int bone, float weight)
        {
          // Indices past the bind-pose count and bones with no segment add nothing, and neither do
          // zero weights.
          if (weight <= 0 || bone < 0 || bone >= segs.Length || segs[bone] == null) return;
          var seg = segs[bone].Value;
          Vector3 axis = seg.top - seg.bottom;
          // t is the vertex's projection onto the segment; clamping it pins vertices past either
          // end to that end point.
          float t = Vector3.Dot(v - seg.bottom, axis) / axis.sqrMagnitude;
          Vector3 point = seg.bottom + axis * Mathf.Clamp01(t);
          // Worked example: factor 1.5 tapered gives 1.275 at the ends and 1.5 at the middle.
          float factor = seg.tapered ? 1 + (seg.factor - 1) * (0.55f + 0.45f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t))) : seg.factor;
          // The offset from the segment grows by factor minus one, scaled by the weight, so a
          // factor of 1 leaves the vertex in place.
          move += weight * (v - point) * (factor - 1);
        }
        void Squeeze(int bone, float weight)
        {
          if (weight <= 0 || bone < 0 || bone >= sides.Length || sides[bone] == null) return;
          var seg = sides[bone].Value;
          Vector3 axis = seg.top - seg.bottom;
          float along = Vector3.Dot(v - seg.bottom, axis) / axis.sqrMagnitude;
          Vector3 point = seg.bottom + axis * Mathf.Clamp01(along);
          // Only the vertex's distance along the right axis is spread, so vertices on the centre
          // plane stay put.
          float depth = Vector3.Dot(v - point, right);
          float length = 1f;
          if (seg.chained && segs[bone].HasValue)
            length = segs[bone].Value.tapered ? 1 + (segs[bone].Value.factor - 1)
              * (0.55f + 0.45f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(along))) : segs[bone].Value.factor;
          move += right * (weight * depth * length * (seg.factor - 1));
        }
        // Both passes read the original position and weights.
        Push(w.boneIndex0, w.weight0); Push(w.boneIndex1, w.weight1);
        Push(w.boneIndex2, w.weight2); Push(w.boneIndex3, w.weight3);
        Squeeze(w.boneIndex0, w.weight0); Squeeze(w.boneIndex1, w.weight1);
        Squeeze(w.boneIndex2, w.weight2); Squeeze(w.boneIndex3, w.weight3);
        bulked[i] = v + move;
      }

      // The source mesh is cloned, never written, so other users of it keep the original shape.
      Mesh clone = Object.Instantiate(mesh);
      clone.name = mesh.name + "_" + Key;
      clone.vertices = bulked;
      clone.RecalculateBounds();
      return Bulked[(mesh, Key)] = clone;
    }
  }

  // Eddga's bulk and armour pieces.
  public class EddgaBody : RoBulkBody
  {
    protected override string Key => "Eddga";
    /// <summary>
    /// The bulk table's keys must all appear in the base class's Child chain.
    /// </summary>
    protected override Dictionary<string, (float factor, bool tapered)> Bulk => Build;
    protected override (string model, string bone, float x, float y, float z,
      float fx, float fy, (float fz, float ux, float uy, float uz, float s) tail)[] Parts => EddgaPartsData.Parts;

    // Every model the armour pieces use, once each.
    public static readonly string[] Models = EddgaPartsData.Parts.Select(p => p.Item1).Distinct().ToArray();

    private static readonly Dictionary<string, (float factor, bool tapered)> Build = new()
    {
      { "Hips", (1.12f, false) }, { "Spine", (1.12f, false) },
      { "Spine1", (1.30f, false) }, { "Spine2", (1.40f, false) }, { "Neck", (1.5f, false) },
      { "LeftShoulder", (1.45f, false) }, { "RightShoulder", (1.45f, false) },
      { "LeftArm", (1.50f, true) }, { "RightArm", (1.50f, true) },
      { "LeftForeArm", (1.45f, true) }, { "RightForeArm", (1.45f, true) },
      { "LeftHand", (1.15f, false) }, { "RightHand", (1.15f, false) },
      { "LeftUpLeg", (1.35f, true) }, { "RightUpLeg", (1.35f, true) },
      { "LeftLeg", (1.35f, true) }, { "RightLeg", (1.35f, true) }
    };
  }

  // The Orc Lord's bulk and armour pieces.
  public class OrcLordBody : RoBulkBody
  {
    protected override string Key => "OrcLord";

    protected override Dictionary<string, (float factor, bool tapered)> Bulk => Build;
    protected override (string model, string bone, float x, float y, float z,
      float fx, float fy, (float fz, float ux, float uy, float uz, float s) tail)[] Parts => OrcLordPartsData.Parts;

    // Every model the armour pieces use, once each.
    public static readonly string[] Models = OrcLordPartsData.Parts.Select(p => p.Item1).Distinct().ToArray();

    private static readonly Dictionary<string, (float factor, bool tapered)> Build = new()
    {
      { "Hips", (1.30f, false) }, { "Spine", (1.50f, false) },
      { "Spine1", (1.55f, false) }, { "Spine2", (1.55f, false) },
      { "Neck", (1.9f, false) },
      { "LeftShoulder", (1.7f, false) }, { "RightShoulder", (1.7f, false) },
      { "LeftArm", (1.75f, true) }, { "RightArm", (1.75f, true) },
      { "LeftForeArm", (1.70f, true) }, { "RightForeArm", (1.70f, true) },
      { "LeftHand", (1.45f, false) }, { "RightHand", (1.45f, false) },
      { "LeftUpLeg", (1.45f, true) }, { "RightUpLeg", (1.45f, true) },
      { "LeftLeg", (1.5f, true) }, { "RightLeg", (1.5f, true) }
    };
  }
}
