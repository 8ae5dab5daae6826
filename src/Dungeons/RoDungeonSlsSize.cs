/*
 * Harmony prefix on a size-modification type looked up by name, patched only when
 * RoDungeonMobs.Sls holds and its setter exists. The prefix takes the first GameObject or
 * Component argument and skips the original call for objects whose network record has
 * RO_DungeonMob set.
 */
using HarmonyLib;
using RagnarokJobs.Creatures;
using UnityEngine;

namespace RagnarokJobs.Dungeons;

/// <summary>
/// Skips Star Level System's size changes for monsters flagged as dungeon mobs.
/// </summary>
[HarmonyPatch]
internal static class RoDungeonSlsSize
{
	private static bool Prepare() =>
		RoDungeonMobs.Sls
		&& Target("SetSizeModification") != null;

	private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase>
		TargetMethods()
	{
		System.Reflection.MethodBase setter = Target("SetSizeModification");
		if (setter != null)
		{
			yield return setter;
		}
		// The second target is optional; when it is missing only the setter is patched.
		System.Reflection.MethodBase stored = Target("ApplyStoredSize");
		if (stored != null)
		{
			yield return stored;
		}
	}

	private static System.Reflection.MethodBase Target(string name) =>
		AccessTools.Method(
			AccessTools.TypeByName("StarLevelSystem.modules.Sizes.SizeModifications"),
			name);

	/// <summary>
	/// Returning false skips the original, so any call without such an argument, or without a valid
	/// view, runs unchanged.
	/// </summary>
	private static bool Prefix(object[] __args)
	{
		GameObject go = null;
		foreach (object arg in __args)
		{
			if (arg is GameObject g)
			{
				go = g;
				break;
			}
			if (arg is Component c)
			{
				go = c.gameObject;
				break;
			}
		}
		ZNetView view = go ? go.GetComponent<ZNetView>() : null;
		return !view || !view.IsValid()
			|| !view.GetZDO().GetBool("RO_DungeonMob", false);
	}
}
