using System.Linq;

namespace RagnarokJobs.Creatures;

/// The Dark Lord's body: his armour pieces plus the skull on the head bone. The clone's is
/// the same frame with its pieces recoloured.
public class DarkLordBody : RoBulkBody
{
    /// <summary>
    /// Key, Bulk and Parts feed the base class. Build is empty here, so no bone is widened or
    /// clamped.
    /// </summary>
    protected override string Key => "DarkLord";
    protected override System.Collections.Generic.Dictionary<string, (float factor, bool tapered)> Bulk => Build;
    protected override (string model, string bone, float x, float y, float z, float fx, float fy, (float fz, float ux, float uy, float uz, float s) tail)[] Parts => AllParts;

    /// <summary>
    /// The skull is appended after the shared armour list, so it is always the last part.
    /// </summary>
    private static readonly (string model, string bone, float x, float y, float z, float fx, float fy, (float fz, float ux, float uy, float uz, float s) tail)[] AllParts =
        DarkLordPartsData.Parts
        .Concat(new[] { ("RO_DarkLordSkull", "Head", 0f, 1.7f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)) })
        .ToArray();

    /// <summary>
    /// Distinct keeps a file that appears on several parts from being listed twice.
    /// </summary>
    public static readonly string[] Models = AllParts.Select(p => p.model).Distinct().ToArray();

    // No bone bulk: the frame keeps its own proportions.
    private static readonly System.Collections.Generic.Dictionary<string, (float factor, bool tapered)> Build = new();
}

/// The clone: the same body, with the materials of its RO_DarkLordPiece renderers recoloured
/// to gold, wine or crimson.
public class DarkIllusionBody : DarkLordBody
{
    private static readonly UnityEngine.Color Gold = new(0.86f, 0.66f, 0.24f);
    private static readonly UnityEngine.Color Wine = new(0.30f, 0.07f, 0.09f);
    private static readonly UnityEngine.Color Crimson = new(0.62f, 0.08f, 0.10f);
    private static readonly System.Collections.Generic.Dictionary<UnityEngine.Material, UnityEngine.Material> Recoloured = new();

    protected override void Awake()
    {
        base.Awake();
        // Passing true includes inactive children, so pieces that are hidden at Awake are
        // recoloured too.
        foreach (var r in GetComponentsInChildren<UnityEngine.MeshRenderer>(true))
            if (r.name.StartsWith("RO_DarkLordPiece"))
                r.sharedMaterials = r.sharedMaterials.Select(Recolour).ToArray();
    }

    /// Sorts each material by its colour family and hands it a cached tinted copy: greens
    /// become wine, purples crimson, everything else gold.
    private static UnityEngine.Material Recolour(UnityEngine.Material from)
    {
        // Materials that are already copies in the cache are returned as they are. Running Awake
        // again, or on a shared renderer, therefore never tints a tint.
        if (!from || Recoloured.ContainsValue(from)) return from;
        // The cache is static and shared by every illusion, so each source material gets one copy.
        // The "&& done" check rebuilds a copy that Unity has destroyed.
        if (Recoloured.TryGetValue(from, out var done) && done) return done;
        var c = from.color;
        float v = UnityEngine.Mathf.Max(c.r, c.g, c.b), m = UnityEngine.Mathf.Min(c.r, c.g, c.b);
        // Saturation relative to the brightest channel. For (0.2, 0.6, 0.3), v is 0.6, m is 0.2,
        // and sat is about 0.67.
        float sat = v > 0f ? (v - m) / v : 0f;
        // Green is tested first, so a colour that passes both tests goes to wine.
        bool greenFamily = c.g >= c.r && c.g >= c.b && sat >= 0.15f;
        bool blueFamily = c.b >= c.g && c.r >= c.g && sat >= 0.12f;
        // Keep the source's brightness: coloured families against 0.45, the rest against 0.8.
        var tint = (greenFamily ? Wine : blueFamily ? Crimson : Gold) * (greenFamily || blueFamily ? v / 0.45f : v / 0.8f);
        // Multiplying the colour also scaled alpha, so the source's alpha is put back.
        tint.a = c.a;
        return Recoloured[from] = new UnityEngine.Material(from) { name = from.name + "_illusion", color = tint };
    }
}
