using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RagnarokJobs.Ui;

/// <summary>Runs callbacks when the pointer enters or leaves a filter row.</summary>
public class LootFilterHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Either callback may be left null; the null-conditional invoke makes an unset one a no-op.
    /// </summary>
    public Action? Show;
    public Action? Hide;

    public void OnPointerEnter(PointerEventData e) => Show?.Invoke();

    public void OnPointerExit(PointerEventData e) => Hide?.Invoke();
}
