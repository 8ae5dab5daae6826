/*
 * Writes a text outline of every registered world prefab whose name matches a case-insensitive
 * regex, so real mesh, material and particle names can be read off the game's assets. Run checks
 * that a scene is loaded, builds the pattern from the arguments and passes it to Dump. Dump
 * filters and sorts the scene's prefab list by name, then calls the recursive Write on each root
 * transform. Write appends one indented line per transform and one per non-Transform component to
 * a shared StringBuilder. The whole buffer then goes to one file under the BepInEx root,
 * overwriting the last dump.
 */
using System.Linq;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs.Commands;

/// <summary>
/// Dev aid: write the hierarchies of every world prefab matching a pattern to a file, so the mesh and
/// material names can replace guessed ones in the asset builder: ro_dumpprefabs [pattern]
/// </summary>
public class DumpPrefabsCommand : ConsoleCommand
{
    public override string Name => "ro_dumpprefabs";
    public override string Help => "ro_dumpprefabs <regex>: write matching prefab hierarchies to BepInEx/RagnarokJobs_prefabs.txt";

    public override void Run(string[] args)
    {
        // Dump reads ZNetScene.instance's prefab list, so without a loaded scene there is nothing
        // to read.
        if (ZNetScene.instance == null)
        {
            Console.instance.Print("Load into a world first.");
            return;
        }

        // The arguments are rejoined with single spaces, so a pattern the console split on spaces
        // comes back whole; with no arguments a default alternation is used.
        string pattern = args.Length > 0 ? string.Join(" ", args) : "ice|frost|crystal|freez";
        string path = Dump(pattern);
        Console.instance.Print($"Wrote prefabs matching '{pattern}' to {path}");
    }

    public static string Dump(string pattern)
    {
        // An invalid pattern makes the Regex constructor throw before any file is written.
        var regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var sb = new StringBuilder();

        // The p check uses Unity's bool conversion to skip missing or destroyed entries; sorting
        // by name keeps the output order the same between runs.
        foreach (var prefab in ZNetScene.instance.m_prefabs.Where(p => p && regex.IsMatch(p.name)).OrderBy(p => p.name))
        {
            sb.AppendLine($"== {prefab.name}");
            Write(sb, prefab.transform, 1);
        }

        string path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "RagnarokJobs_prefabs.txt");
        System.IO.File.WriteAllText(path, sb.ToString());
        return path;
    }

    private static void Write(StringBuilder sb, Transform t, int depth)
    {
        // The root enters at depth 1, so at most six levels are written (the root plus five below
        // it); anything deeper is cut off without a marker.
        if (depth > 6)
        {
            return;
        }
        string pad = new string(' ', depth * 2);
        sb.Append(pad).Append(t.name).Append(" scale ").Append(t.localScale).Append(t.gameObject.activeSelf ? "" : " (inactive)").AppendLine();
        foreach (var component in t.GetComponents<Component>())
        {
            if (!component || component is Transform)
            {
                continue;
            }
            sb.Append(pad).Append("  - ").Append(component.GetType().Name);
            switch (component)
            {
                // The when guard sends a MeshFilter with no mesh to the end of the switch, so its
                // line holds only the type name.
                case MeshFilter mf when mf.sharedMesh:
                    sb.Append(' ').Append(mf.sharedMesh.name).Append(" v").Append(mf.sharedMesh.vertexCount).Append(" b").Append(mf.sharedMesh.bounds.size);
                    break;
                // Any Renderer subclass lands here; each non-null shared material adds a bracket
                // with material and shader names, plus its colour only when the shader declares
                // _Color.
                case Renderer r:
                    foreach (var m in r.sharedMaterials.Where(m => m))
                    {
                        sb.Append(" [").Append(m.name).Append(" / ").Append(m.shader ? m.shader.name : "?");
                        if (m.HasProperty("_Color"))
                        {
                            sb.Append(" col ").Append(m.color);
                        }
                        sb.Append(']');
                    }
                    break;
                case ParticleSystem ps:
                    // Only constantMax of the start lifetime is printed: the value itself for a
                    // constant, the upper bound for a two-constant range.
                    sb.Append(" max ").Append(ps.main.maxParticles).Append(" life ").Append(ps.main.startLifetime.constantMax);
                    break;
            }
            sb.AppendLine();
        }
        // Enumerating a Transform yields its direct children, so this walks the subtree depth
        // first, each child listed after its parent's components.
        foreach (Transform child in t)
        {
            Write(sb, child, depth + 1);
        }
    }
}
