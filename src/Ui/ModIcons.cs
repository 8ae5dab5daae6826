using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui;

/// <summary>
/// The mod's own icons, embedded as Icons/{skills,items}/&lt;name&gt;.png.
/// </summary>
public static class ModIcons
{
	/// <summary>
	/// Keyed by the full resource path, so a skill and an item with the same name don't collide.
	/// </summary>
	private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

	/// <summary>A skill's own icon - its id is the file name.</summary>
	public static Sprite? Skill(string id) => Get("skills", id);

	/// <summary>An item's own icon, by item name.</summary>
	public static Sprite? Item(string name) => Get("items", name);

	/// <summary>A job's emblem, by the job's lowercase name; null when there
	/// is none.</summary>
	public static Sprite? Job(Jobs.Job job) => Get("items",
		"job_" + job.ToString().ToLowerInvariant());

	/// <summary>An image whose SHAPE is the icon's own, never stretched over
	/// the cell. Hidden until a sprite is shown on it.</summary>
	public static Image Emblem(RectTransform rt)
	{
		Image image = rt.gameObject.AddComponent<Image>();
		image.preserveAspect = true;
		image.raycastTarget = false;
		image.enabled = false;
		return image;
	}

	/// <summary>Sets the sprite of an <see cref="Emblem(RectTransform)"/> - null hides it.</summary>
	public static void Show(Image image, Sprite? sprite)
	{
		image.sprite = sprite;
		image.enabled = sprite != null;
	}

	/// <summary>Loads an embedded PNG once and caches it; a missing one is
	/// cached as null.</summary>
	public static Sprite? Get(string group, string name)
	{
		string resource = $"Icons/{group}/{name}.png";
		// A cached null counts as a hit, so a missing resource is looked up only once.
		if (Cache.TryGetValue(resource, out Sprite? sprite)) return sprite;
		sprite = null;
		using (Stream? fs = typeof(ModIcons).Assembly.GetManifestResourceStream(resource))
		if (fs != null)
		{
			byte[] png = new byte[fs.Length];
			// A single Read call is assumed to fill the whole buffer.
			fs.Read(png, 0, png.Length);
			// The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's real size.
			Texture2D tex = new(2, 2, TextureFormat.RGBA32, false)
			{
				name = "RO_" + name,
				// No bilinear smear - these are pixel icons.
				filterMode = FilterMode.Point,
			};
			// When decoding fails the texture is dropped and null is cached for this name.
			if (tex.LoadImage(png))
				sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
					new Vector2(0.5f, 0.5f), 100f);
		}
		Cache[resource] = sprite;
		return sprite;
	}
}
