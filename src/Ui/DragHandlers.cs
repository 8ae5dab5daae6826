/*
 * Three components turn EventSystem pointer callbacks into plain delegates, so code-built UI can
 * wire behavior without subclassing. Drag and drop forward only the left button, while clicks
 * forward any button.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace RagnarokJobs.Ui;

/// <summary>Forwards clicks with their button; a click that ends a drag
/// is ignored.</summary>
public class ClickHandler : MonoBehaviour, IPointerClickHandler
{
	public System.Action<PointerEventData.InputButton>? OnClick;

	public void OnPointerClick(PointerEventData eventData)
	{
		// A release that ends a drag can still arrive as a click with dragging set, so it is
		// dropped rather than also firing OnClick.
		if (eventData.dragging) return;
		OnClick?.Invoke(eventData.button);
	}
}

/// <summary>Forwards left-button drag events.</summary>
public class DragHandler : MonoBehaviour,
	IBeginDragHandler, IDragHandler, IEndDragHandler
{
	/// <summary>
	/// Each phase has its own delegate, and an unset one is skipped.
	/// </summary>
	public System.Action<PointerEventData>? OnBegin, OnMove, OnEnd;

	public void OnBeginDrag(PointerEventData eventData)
	{
		if (eventData.button == PointerEventData.InputButton.Left) OnBegin?.Invoke(eventData);
	}

	public void OnDrag(PointerEventData eventData)
	{
		if (eventData.button == PointerEventData.InputButton.Left) OnMove?.Invoke(eventData);
	}

	public void OnEndDrag(PointerEventData eventData)
	{
		if (eventData.button == PointerEventData.InputButton.Left) OnEnd?.Invoke(eventData);
	}
}

/// <summary>Forwards left-button drops onto this object.</summary>
public class DropHandler : MonoBehaviour, IDropHandler
{
	public System.Action? OnDropped;

	public void OnDrop(PointerEventData eventData)
	{
		// No event data is passed, so the listener gets no details of the drop from this call.
		if (eventData.button == PointerEventData.InputButton.Left) OnDropped?.Invoke();
	}
}
