using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using RagnarokJobs.Creatures;
using UnityEngine;

namespace RagnarokJobs.Commands
{
    /// <summary>
    /// Dev aid: write the body of a prefab, or of the creature in front of the player, to
    /// &lt;BepInEx&gt;/RagnarokJobs_body.txt: each skinned renderer with its bones' rest positions
    /// and the body frame the bulked bosses measure, then the whole transform and renderer tree.
    /// </summary>
    public class DumpBodyCommand : ConsoleCommand
    {
        public override string Name => "ro_dumpbody";
        public override string Help => "ro_dumpbody [prefab]: write a prefab's (or the creature in front's) bones and renderers to BepInEx/RagnarokJobs_body.txt";

        /// <summary>How far ahead, and how far off the look direction, a creature is taken.</summary>
        private const float Reach = 15f;
        private const float Cone = 45f;

        public override void Run(string[] args)
        {
            if (ZNetScene.instance == null)
            {
                Console.instance.Print("Load into a world first.");
                return;
            }

            GameObject target = args.Length > 0 ? ZNetScene.instance.GetPrefab(args[0]) : InFront();
            if (!target)
            {
                Console.instance.Print(args.Length > 0 ? $"No prefab named {args[0]}." : "No creature in front of you.");
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"== {target.name}");
            int bones = 0;
            SkinnedMeshRenderer[] skins = target.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer skin in skins)
                bones += Skin(sb, skin);
            sb.AppendLine("-- tree");
            Tree(sb, target.transform, 1);

            // The file is overwritten on every run.
            string path = Path.Combine(Paths.BepInExRootPath, "RagnarokJobs_body.txt");
            File.WriteAllText(path, sb.ToString());
            int renderers = target.GetComponentsInChildren<Renderer>(true).Length;
            Console.instance.Print($"Wrote the body of {target.name} ({skins.Length} skinned meshes, {bones} bones, {renderers} renderers) to {path}");
        }

        /// <summary>The nearest non-player creature within reach and inside the cone ahead of the look direction.</summary>
        private static GameObject InFront()
        {
            Player player = Player.m_localPlayer;
            if (!player) return null;
            Vector3 look = player.GetLookDir();
            look.y = 0f;
            Character best = null;
            float nearest = Reach;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c == player || c.IsPlayer()) continue;
                Vector3 to = c.transform.position - player.transform.position;
                float distance = to.magnitude;
                to.y = 0f;
                if (distance > nearest || Vector3.Angle(look, to) > Cone) continue;
                best = c;
                nearest = distance;
            }
            return best ? best.gameObject : null;
        }

        /// <summary>
        /// One skinned renderer: its mesh, and each bone with the rest position its bind pose gives
        /// (the point RoBulkBody measures), then the body frame when the bones for it are there.
        /// Returns the bone count.
        /// </summary>
        private static int Skin(StringBuilder sb, SkinnedMeshRenderer skin)
        {
            Mesh mesh = skin.sharedMesh;
            Transform[] bones = skin.bones ?? new Transform[0];
            Matrix4x4[] bind = mesh ? mesh.bindposes : new Matrix4x4[0];
            sb.Append("skin ").Append(skin.name).Append(" mesh ").Append(mesh ? mesh.name : "-");
            if (mesh)
                sb.Append(" v").Append(mesh.vertexCount).Append(mesh.isReadable ? " readable" : " unreadable").Append(" bind").Append(bind.Length);
            sb.Append(" root ").Append(skin.rootBone ? skin.rootBone.name : "-").Append(" bones").Append(bones.Length).AppendLine();
            for (int i = 0; i < bones.Length; i++)
            {
                sb.Append("  ").Append(i).Append(' ').Append(bones[i] ? bones[i].name : "(missing)");
                if (i < bind.Length)
                    sb.Append(" rest ").Append(V(bind[i].inverse.MultiplyPoint3x4(Vector3.zero)));
                sb.AppendLine();
            }
            if (RoBulkBody.Frame(skin, out _, out Matrix4x4 frame))
                sb.Append("  frame right ").Append(V((Vector3)frame.GetColumn(0))).Append(" up ").Append(V((Vector3)frame.GetColumn(1)))
                    .Append(" front ").Append(V((Vector3)frame.GetColumn(2))).Append(" origin ").Append(V((Vector3)frame.GetColumn(3))).AppendLine();
            else
                sb.AppendLine("  frame: not measurable (needs Hips, Neck, LeftUpLeg, RightUpLeg, LeftFoot, LeftToeBase)");
            return bones.Length;
        }

        /// <summary>Every transform with its local pose, and the renderers on it with their meshes and materials.</summary>
        private static void Tree(StringBuilder sb, Transform t, int depth)
        {
            string pad = new string(' ', depth * 2);
            sb.Append(pad).Append(t.name).Append(" pos ").Append(V(t.localPosition)).Append(" rot ").Append(V(t.localRotation.eulerAngles))
                .Append(" scale ").Append(V(t.localScale)).Append(t.gameObject.activeSelf ? "" : " (inactive)").AppendLine();
            foreach (Renderer r in t.GetComponents<Renderer>())
            {
                sb.Append(pad).Append("  - ").Append(r.GetType().Name).Append(r.enabled ? "" : " (off)");
                MeshFilter filter = t.GetComponent<MeshFilter>();
                Mesh mesh = r is SkinnedMeshRenderer skin ? skin.sharedMesh : filter ? filter.sharedMesh : null;
                if (mesh)
                    sb.Append(' ').Append(mesh.name).Append(" v").Append(mesh.vertexCount);
                foreach (Material m in r.sharedMaterials.Where(m => m))
                    sb.Append(" [").Append(m.name).Append(']');
                sb.AppendLine();
            }
            foreach (Transform child in t)
                Tree(sb, child, depth + 1);
        }

        private static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", v.x, v.y, v.z);
    }
}
