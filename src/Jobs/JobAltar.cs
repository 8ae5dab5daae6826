using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Jobs;

/// Job Altar: a piece built with the hammer where the player chooses or advances his job. It is
/// a clone of the Freya statue (`StatueFreya`), keeping its model, collider and damage.
public static class JobAltar
{
    public const string PrefabName = "RO_JobAltar";

    public static void Register()
    {
        VanillaPrefabs.WhenReady(AddPiece);
    }

    /// <summary>
    /// Waits for the game's prefabs, since the clone needs StatueFreya to exist.
    /// </summary>
    private static void AddPiece()
    {
        // A prefab of this name already exists, so a second call adds nothing.
        if (VanillaPrefabs.Existing(PrefabName)) return;

        var source = PrefabManager.Instance.GetPrefab("StatueFreya");
        if (!source)
        {
            Plugin.Log.LogWarning("StatueFreya not found: no Job Altar");
            return;
        }

        var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
        // The cloned statue gets a new Piece component; its clone carries the statue's model and
        // collider.
        var piece = prefab.AddComponent<Piece>();
        piece.m_name = "Job Altar";
        piece.m_description = "The Valkyrie grants a job to those who have proven themselves: Swordman, Archer, Mage or Thief.";
        piece.m_groundOnly = true; // The altar can only stand on the ground.

        prefab.AddComponent<JobAltarInteract>();

        // The mod's own icon, else the Hard antler's.
        var antler = PrefabManager.Instance.GetPrefab("HardAntler")?.GetComponent<ItemDrop>()?.m_itemData;
        // With neither icon the piece is never added to the hammer, though the prefab has been
        // cloned.
        var icon = ModIcons.Item(PrefabName) ??
                   (antler != null && antler.m_shared.m_icons.Length != 0 ? antler.m_shared.m_icons[0] : null);
        if (icon == null)
        {
            Plugin.Log.LogWarning("Hard antler icon not found: the Job Altar can't be added to the hammer");
            return;
        }

        var pieceConfig = new PieceConfig
        {
            Name = piece.m_name,
            Description = piece.m_description,
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Misc,
            CraftingStation = CraftingStations.Workbench,
            Icon = icon,
            Requirements = new[]
            {
                new RequirementConfig("Stone", 20),
                new RequirementConfig("HardAntler", 1),
                new RequirementConfig("Resin", 5),
            },
        };
        // CustomPiece with fix-references off: the prefab already holds the game's real objects.
        PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, pieceConfig));
    }
}

/// The interaction with the Job Altar: opens the job window, to change or to advance the job.
public class JobAltarInteract : MonoBehaviour, Hoverable, Interactable
{
    public string Title = "Job Altar";

    /// The altar advances the job instead of changing it.
    public bool Valkyrie;

    public string GetHoverName()
    {
        return Title;
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public string GetHoverText()
    {
        var user = Player.m_localPlayer;
        var job = user ? JobData.GetJob(user) : Job.Novice;
        return Localization.instance.Localize($"{Title}\n<size=80%>You are a {job}</size>\n[<color=yellow><b>$KEY_Use</b></color>] " +
               (Valkyrie ? "Advance job" : "Change job"));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key does not reopen the window, and only the local player opens it.
        if (hold || user != Player.m_localPlayer) return false;
        JobAltarWindow.Open(Valkyrie);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
