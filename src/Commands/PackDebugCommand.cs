/*
 * Diagnostic command that dumps the inventory GUI's open container and container grid to both the
 * plugin log and the console. It reports container and inventory identity and size, panel and grid
 * activity, grid dimensions and root layout, the first three grid elements, and every item's stack
 * and grid position.
 */
using System.Linq;
using Jotunn.Entities;

namespace RagnarokJobs.Commands;

public class PackDebugCommand : ConsoleCommand
{
    public override string Name => "ro_packdebug";
    public override string Help => "[dev] Log the open container window's grid (open the Adventurer's Pack first)";

    public override void Run(string[] args)
    {
        // Local helper that sends each line to the console and also to the plugin log, prefixed
        // with the command name there.
        void Out(string s) { Plugin.Log.LogInfo("ro_packdebug: " + s); Console.instance.Print(s); }
        InventoryGui gui = InventoryGui.instance;
        // Without an inventory GUI nothing is printed; with no open container, the first line
        // shows none and null but the grid is still inspected.
        if (!gui) return;
        Container c = gui.m_currentContainer;
        InventoryGrid g = gui.m_containerGrid;
        Inventory inv = c ? c.GetInventory() : null;
        Out($"container {(c ? c.name : "none")} owner {(c ? c.IsOwner() : false)} goActive {(c ? c.gameObject.activeSelf : false)} " +
            "inv " + (inv != null ? inv.GetName() + " " + inv.GetWidth() + "x" + inv.GetHeight() + " items " + inv.NrOfItems() : "null"));
        // "grid inv same" reports whether the container grid shows the same Inventory instance as
        // the open container.
        Out($"vanilla panel active {gui.m_container.gameObject.activeInHierarchy} grid active {g.gameObject.activeInHierarchy} " +
            $"grid inv same {g.GetInventory() == inv} grid {g.m_width}x{g.m_height} elements {g.m_elements.Count} " +
            $"root children {g.m_gridRoot.childCount} root rect {g.m_gridRoot.rect} root pos {g.m_gridRoot.anchoredPosition}");
        // Only the first three grid elements are listed, to keep the output short.
        foreach (var e in g.m_elements.Take(3))
            Out($"  element {e.name} active {e.gameObject.activeInHierarchy} pos {((UnityEngine.RectTransform)e.transform).anchoredPosition} parent {e.transform.parent.name}");
        if (inv != null)
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                Out($"  item {it.m_shared.m_name} x{it.m_stack} at {it.m_gridPos}");
    }
}
